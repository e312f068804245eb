/*
 * Runs a generic import. It loads an XML feed into Model, pairs feed items with existing database
 * rows, and passes each item to a converter resolved from Environment for the model, item and
 * content types. LoadDB gives each item an ImportType, and Update then calls the matching
 * converter method with this instance, so converters can use the image and category helpers.
 * Images go through an on-disk cache under /tmp and become GalleryImage rows. The keyed cache and
 * the image and tree dictionaries last for the instance's lifetime, so each table is read only
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

 
using System.IO;
using Elvavex.Helpers;
using Elvavex.Import.Models;
using Elvavex.WebModules.Models;
using Microsoft.Extensions.Logging;
using Elvavex.Contents;
using System.Security.Cryptography;
using System.Text; 
using Elvavex.Web.Services;

namespace Elvavex.Import.Services
{
    public class ImportBase<M>(ILogger<ImportBase<M>> logger, ImageService imageService) where M : class
    {        

        protected ImageService imageService = imageService; 
        protected ILogger<ImportBase<M>> logger { get; set; } = logger;
        /// <summary>
        /// Gallery images keyed by parent UUID, underscore and trimmed URL. It stays null until
        /// ImportImage first fills it.
        /// </summary>
        protected Dictionary<string, GalleryImage> imagesCache;
        protected bool debug = false;
        /// <summary>
        /// If neither SaveData nor UseImageCache is true, ImportImage neither downloads nor saves
        /// new images. UseImageCache also turns the getImage disk cache on or off.
        /// </summary>
        public bool SaveData = false;
        public bool SaveEveryChange = false;
        public bool UseImageCache = true;
        /// <summary>
        /// Backs GetCache. Each key is filled once and kept for this instance.
        /// </summary>
        Dictionary<string, object> cache = new();

        protected string categoryFolder = "Trees~Catalog";
        /// <summary>
        /// Maps a source URL to the last change time already handled, so that updateImage can skip
        /// checking it again.
        /// </summary>
        protected Dictionary<string, DateTime> checkedImages = new();
        protected Dictionary<string, (string ParentUUID, string Title)> treeCache = null;

        public M Model { get; set; }
        public string RootCategoryId { get; set; }

        /// <summary>
        /// Downloads the feed to a local file and deserializes it into Model. For a url ending in
        /// /feed/items.xml with no fileName, the file is /tmp/items.xml, mapped through
        /// MapVirtualPath.
        /// </summary>
        public virtual M LoadXmlFromUrl(string url,  TimeSpan cacheDuration, string fileName = null)
        {
            XmlSerializer s = new XmlSerializer(typeof(M));                        
            fileName = String.IsNullOrEmpty(fileName)? url.Substring(url.LastIndexOf('/') + 1) : fileName;                        
            string this_path = "/tmp/" + fileName;
            this_path = Environment.Current.MapVirtualPath(this_path);
            FileInfo tmp_loc = new FileInfo(this_path);

            // The file is fetched again if it is missing or, when cacheDuration is positive, older
            // than that duration. A zero or negative duration keeps any existing file. Example: a
            // file written 90 minutes ago with a 60-minute duration is downloaded again.
            if ((!tmp_loc.Exists)||(cacheDuration>TimeSpan.Zero && tmp_loc.LastWriteTime.Add(cacheDuration) < DateTime.Now))
            {
                if (!tmp_loc.Directory.Exists) tmp_loc.Directory.Create();
                using(var web = Elvavex.Helpers.WebHelper.RecieveStream(url))
                using (var file = tmp_loc.Create())
                {
                    web.CopyTo(file);
                    file.Flush();
                    file.Close();
                }
            }
            try
            {
                using (FileStream fs = tmp_loc.OpenRead())
                {
                    Model = (M)s.Deserialize(fs);
                    return Model;
                }
            }
            catch (Exception e) { e.ToString(); throw; }
        }

        public virtual void InitSource<S, T>(List<S> import)
            where T : ContentBase
            where S : class, IImportItem<T>
        {
            var classConverter = Environment.GetService<IImportConverter<M,S, T>>();
            foreach (var it in import)
            {
                classConverter.InitSource(it, this);
            }
        }

        public virtual void InitTargets<S, T>(List<S> import)
            where T : ContentBase
            where S : class, IImportItem<T>
        {
            var classConverter = Environment.GetService<IImportConverter<M, S,T>>();
            foreach (var it in import)
            {                
                classConverter.InitTarget(it,this);
            }
        }

        /// <summary>
        /// Attaches existing rows to feed items and decides each item's action. Each row from
        /// customizeSet is matched with the first item for which CompareId is true. A matched item
        /// gets the row as Target and becomes Update unless it already has another type. A row with
        /// no match is appended as a new Delete item.
        /// </summary>
        public virtual void LoadDB<S, T>(List<S> import, RepositoryDbContext ctx)
         where T : ContentBase where S : class, IImportItem<T>, new()
        {
            var classConverter = Environment.GetService<IImportConverter<M, S, T>>();
            var dbet = customizeSet<T>(ctx);
            foreach (var it in dbet)
            {
                var imported_it = import.FirstOrDefault(imp => classConverter.CompareId(imp, it));
                if (imported_it != null)
                {
                    imported_it.Target = it;
                    if (imported_it.ImportType == ImportType.Unknown)
                        imported_it.ImportType = ImportType.Update;
                }
                else
                {
                    import.Add(new S() { Target = it, ImportType = ImportType.Delete });
                }
            }

            // Example: feed items A and B with rows A and C give A Update, C Delete and B Create.
            foreach (var it in import.Where(it => it.ImportType == ImportType.Unknown))
                it.ImportType = ImportType.Create;

        }

        /// <summary>
        /// Ignore items are filtered out. Unknown items match no case, so they are left untouched.
        /// </summary>
        public virtual void Update<S, T>(List<S> import, RepositoryDbContext ctx)
            where T : ContentBase where S : class, IImportItem<T>
        {    
            var classConverter = Environment.GetService<IImportConverter<M,S,T>>();
            var processList = import.Where(it => it.ImportType != ImportType.Ignore);
            foreach (var it in processList)
            {
                switch (it.ImportType)
                {
                    case ImportType.Update: classConverter.Update(it, ctx, this); break;
                    case ImportType.Delete: classConverter.Delete(it, ctx, this); break;
                    case ImportType.Create: classConverter.Create(it, ctx, this); break;
                    case ImportType.Convert: classConverter.Convert(it, ctx, this); break;
                }
            }
        }

        /// <summary>
        /// Override this to narrow the rows LoadDB compares. Rows left out are neither attached nor
        /// marked Delete.
        /// </summary>
        protected virtual IEnumerable<T> customizeSet<T>(RepositoryDbContext ctx) where T : ContentBase => ctx.Set<T>();
        
        /// <summary>
        /// String.Format runs only when parameters are given. A braced message with no parameters
        /// passes through unchanged, and LogError never formats.
        /// </summary>
        public void Log(LogLevel level, string msg, params object[] parameters)
        {
            if (level == LogLevel.Debug && !debug) return;
            if (parameters != null && parameters.Any()) msg = String.Format(msg, parameters);
            logger.Log(level, msg);
        }

        public void Debug(string msg, params object[] parameters) => Log(LogLevel.Debug, msg, parameters);
                                                                
        public void LogError(string msg) => Log(LogLevel.Error, msg);

        protected virtual string GetImagesFolder(ContentBase content) => content.FolderName + "~Images";

        /// <summary>
        /// Example: .../red_big-box.JPG becomes "red big box.JPG". Because it is longer than two
        /// characters it is capitalized to "Red big box.jpg", and dropping the last extension
        /// leaves "Red big box".
        /// </summary>
        protected virtual string getImageTitleFromUrl(ContentBase content, string imgUrl, int sequence)
        {            
            string ret = imgUrl.Substring(imgUrl.LastIndexOf("/")+1).Replace("_"," ").Replace("-"," ");
            if (ret.Length > 2) ret = ret.Substring(0, 1).ToUpper() + ret.Substring(1).ToLower();
            if (ret.Contains(".")) ret = ret.Substring(0, ret.LastIndexOf("."));
            return ret;
        }

        /// <summary>
        /// onSave receives the stream and file name, stores them, and returns the virtual path. If
        /// lastChangeTime is given, that path's write time is set to it and the URL is recorded in
        /// checkedImages, so updateImage skips it later.
        /// </summary>
        protected void setImage(string imgUrl, DateTime? lastChangeTime,  Func<Stream, string, string> onSave)
        {
            string filename;
            string filepath;
            using(var st = this.getImage(imgUrl, out filename))
            {                
                filepath = onSave(st, filename); 
            }

            Debug("image saved: " + filepath);

            var fi = new FileInfo(Environment.Current.MapVirtualPath(filepath));
            if (lastChangeTime != null)
            {
                Debug("setting time for image: " + filepath);
                File.SetLastWriteTime(fi.FullName, lastChangeTime.Value);
                checkedImages.SetValue(imgUrl, lastChangeTime.Value);
            }
        }

        protected virtual DateTime? getLastWriteTimeUTC(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                return File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns at once if the URL is already recorded with a time at or after lastChangeTime.
        /// Otherwise the file is downloaded again when it is missing or its UTC write time differs
        /// from lastChangeTime. With no lastChangeTime, only a missing file is fetched.
        /// </summary>
        protected virtual void updateImage(string imgUrl, DateTime? lastChangeTime, string imagePath)
        {
            if (lastChangeTime.HasValue && checkedImages.ContainsKey(imgUrl))
            {
                if (checkedImages[imgUrl] >= lastChangeTime.Value)
                {
                    Debug($"Image {imgUrl} already checked and up to date {checkedImages[imgUrl]} in path {imagePath}");
                    return;
                }
            }
            Debug("existing image " + imgUrl.ToLower() + " -> " + imagePath);

            string imageFilename;
            var lPath = Environment.Current.MapVirtualPath(imagePath);
            var dtLocalLastChange = getLastWriteTimeUTC(lPath);

            if ((!dtLocalLastChange.HasValue) || 
                (lastChangeTime.HasValue && dtLocalLastChange != lastChangeTime.Value))
            {
                Debug("Image not exist or mtime changed {0} <> {1}", (dtLocalLastChange==null?"-":dtLocalLastChange.ToString()), (lastChangeTime==null?"-":lastChangeTime.ToString()));

                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lPath));
                using (var st = getImage(imgUrl, out imageFilename))
                using (var fs = System.IO.File.Create(lPath))
                {
                    st.Seek(0, System.IO.SeekOrigin.Begin);
                    st.CopyTo(fs);
                    fs.Flush();
                    fs.Close();
                }

                // Stamping the change time makes the next comparison find the times equal and skip
                // the download.
                if (lastChangeTime != null) System.IO.File.SetLastWriteTimeUtc(lPath, lastChangeTime.Value);
                imageService.ClearCache(imagePath);
            }
            // A null change time is recorded as DateTime.MinValue. The early check ignores it,
            // because that check needs lastChangeTime.
            checkedImages.SetValue(imgUrl, lastChangeTime ?? DateTime.MinValue);
          
        }
      
        /// <summary>
        /// Returns a stream that the caller disposes. The stream comes from the per-class cache
        /// when UseImageCache is on and the file exists; otherwise it is downloaded. The out
        /// filename is the cache file name or else the last URL segment without its query, so
        /// .../x.jpg?w=1 gives x.jpg.
        /// </summary>
        protected virtual Stream getImage(string url, out string filename)
        {
            FileInfo imgCacheFile = null;
            filename = null;
            var uri = new Uri(url);

            if (UseImageCache)
            {

                string imgCacheRoot = Path.GetFullPath(Environment.Current.MapVirtualPath("/tmp/" + StringHelper.FormatAsClassname(this.GetType().Name)));
                string imgCachePath = Path.GetFullPath(Path.Combine(imgCacheRoot, uri.LocalPath.Replace("/", "\\").TrimStart('\\')));
                string imgCacheRootPrefix = Path.TrimEndingDirectorySeparator(imgCacheRoot) + Path.DirectorySeparatorChar;

                // A path that resolves outside the root leaves imgCacheFile null, so the image is
                // downloaded but nothing is cached.
                if (imgCachePath.StartsWith(imgCacheRootPrefix, StringComparison.Ordinal))
                {
                    imgCacheFile = new FileInfo(imgCachePath);
                    filename = imgCacheFile.Name;

                    if (imgCacheFile.Exists)
                    {
                        Debug("image from cache: " + imgCachePath);
                        return imgCacheFile.OpenRead();
                    }
                }
            }
            Debug("download image: " + url);

            if (string.IsNullOrWhiteSpace(filename))
            { 
                filename = url.Substring(url.LastIndexOf("/") + 1).Trim();
                if (filename.Contains("?")) filename = filename.Substring(0, filename.IndexOf("?"));
            }

            try
            { 
                var webstream = Elvavex.Helpers.WebHelper.RecieveStream(url);
                // The download is written to the cache file and then rewound, so the caller reads
                // it from the start.
                if (UseImageCache && imgCacheFile != null)
                {
                    imgCacheFile.Directory?.Create(); 
                    using (var file = imgCacheFile.Create())
                    {
                        webstream.CopyTo(file);
                        file.Flush();
                        file.Close();
                    }
                    webstream.Position = 0;
                }
                
                return webstream;

            }
            catch (Exception ex)
            {                
                throw new Exception("Chyba obrázku '" + url + "': " + ex.Message, ex); 
            }
        }

        /// <summary>
        /// Returns null if imgUrl is empty or its lowercased form is already in images. images maps
        /// URLs to stored paths across the calls that share it. A negative seq marks the image
        /// unpublished.
        /// </summary>
        public virtual GalleryImage ImportImage(string imgUrl, ref int seq, ContentBase content, Dictionary<string, string> images, RepositoryDbContext ctx, DateTime? lastChangeTime = null)
        {
            if (!string.IsNullOrEmpty(imgUrl)) if (!images.ContainsKey(imgUrl.ToLower()))
                {
                    if (imagesCache == null)
                    {
                        // The gallery table is read once through GetCache. DistinctBy keeps the
                        // first row for a repeated key.
                        imagesCache = GetCache(nameof(GalleryImage),()=> ctx.Set<GalleryImage>().ToList())
                        .Select(it => new { key = it.ParentUUID + "_" + it.Text, it }).DistinctBy(it=>it.key).ToDictionary(it => it.key, it=>it.it);
                    }

                    var img = imagesCache.GetValueOrDefault(content.UUID + "_" + imgUrl.Trim());
                    bool published = seq >= 0;

                    if (img == null)
                    {                     
                         
                        Debug($"create new GalleryImage from: {imgUrl} Savedata: {SaveData} UseImageCache: {UseImageCache}");
                        img = new GalleryImage() {
                            FolderName = GetImagesFolder(content),
                            ParentFolder = content.FolderName,
                            ParentUUID = content.UUID,
                            Title = getImageTitleFromUrl(content,imgUrl, seq),
                            Text = imgUrl.Trim(),
                            Sequence = seq
                        };
                        // Only new images advance seq. seq 3 yields Sequence 3 and leaves 4, while
                        // reused images keep their stored sequence.
                        seq++;


                        if (SaveData || UseImageCache)
                        {
                            Debug("setImage "+imgUrl);
                            // The callback sets the publish flag, attaches the stream as the Image
                            // file, saves the row, and returns the stored path that setImage then
                            // timestamps.
                            setImage(imgUrl, lastChangeTime, (st, fn) => { 
                               img.Published = published;
                               img.SetFile<GalleryImage>(m => m.Image, st, fn);
                                ctx.Save(img); 
                                
                                return img.Image; });
                        }

                        Debug("new image " + imgUrl.ToLower() + " -> " + img.Image);
                        imagesCache.Add(img.ParentUUID + "_" + img.Text, img);

                    }
                    else
                    {
                        Debug("updating image " + imgUrl.ToLower() + " -> " + img.Image);
                        updateImage(imgUrl, lastChangeTime, img.Image);
                    }

                    // A negative seq unpublishes an existing published image. A non-negative seq
                    // never republishes one here.
                    if (!published && img.Published) {
                        img.Published = false;
                        ctx.Save(img);
                    }

                    images.Add(imgUrl.ToLower(), img.Image);                                          

                    return img;
                }
            return null;
        }

        protected void initTreeCache(RepositoryDbContext ctx)
        {
            if (treeCache == null)
            {                
                treeCache = ctx.Set<WebModules.Models.Tree>().Where(it => it.FolderName == this.categoryFolder)
                    .ToDictionary(it => it.UUID, it => (it.ParentUUID, it.Title));
            }
        }

        /// <summary>
        /// Walks or builds a category path below RootCategoryId and returns the last UUID. For
        /// Garden then Tools, it finds the root's child titled Garden, then that node's child
        /// titled Tools. Each missing level is saved at once so its UUID can parent the next one.
        /// An empty list returns RootCategoryId, and titles are trimmed and compared exactly.
        /// </summary>
        public virtual string GetCategoryId(RepositoryDbContext ctx, IEnumerable<string> _categories)
        {
            initTreeCache(ctx);
            var topId = this.RootCategoryId;
            var categories = _categories.ToList();
            while (categories.Count>0)
            {
                var id = (from it in treeCache
                          where it.Value.ParentUUID == topId && it.Value.Title == categories[0].Trim()
                          select new { it.Key, it.Value.ParentUUID }).FirstOrDefault();

                if (id != null)
                    topId = id.Key;
                else
                {
                    var tr = ctx.CreateContent<WebModules.Models.Tree>();
                    tr.Repository = ctx.GetRepository().Name;
                    tr.FolderName = this.categoryFolder;
                    tr.ParentUUID = topId;
                    tr.Title = categories[0].Trim();
                    ctx.Save(tr);
                    topId = tr.UUID;
                    treeCache.Add(tr.UUID, (tr.ParentUUID, tr.Title));
                    Debug("new category: {0}", tr.Title);
                }

                categories.RemoveAt(0);
            }
            return topId;
        }

        /// <summary>
        /// getEmpty runs only on the first request for a key, inside the lock, so concurrent first
        /// requests fill the key once. Reusing a key with a different T fails the cast.
        /// </summary>
        public T GetCache<T>(string key, Func<T> getEmpty)
        {
            lock (cache)
            {
                if (!cache.ContainsKey(key)) cache.Add(key, getEmpty());
                return (T)cache[key];
            }
        }
    }
}
