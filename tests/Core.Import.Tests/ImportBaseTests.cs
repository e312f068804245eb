/*
 * Tests ImportBase against a local HTTP server and a temporary SQLite database. Each test instance
 * gets its own root folder, which is set as the current environment. A listener serves bodies from
 * the files map, answers 404 otherwise and counts requests, and the tests use that count to tell
 * fetches from cache hits. The tests cover feed caching, the create, update, ignore and delete
 * pipeline, image import, category paths and log formatting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using Elvavex.Contents;
using Elvavex.Import.Models;
using Elvavex.Import.Services;
using Elvavex.Web.Services;
using Elvavex.WebModules.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Elvavex.Import.Tests
{
    public class Feed
    {
        [XmlElement]
        public List<string> Code { get; set; }
    }

    public class Item : IImportItem<Tree>
    {
        public string Code { get; set; }
        public Tree Target { get; set; }
        public ImportType ImportType { get; set; }
    }

    public class Converter : IImportConverter<Feed, Item, Tree>
    {
        /// <summary>
        /// Items match stored trees by title.
        /// </summary>
        public bool CompareId(Item it, Tree t) => it.Code == t.Title;
        /// <summary>
        /// Code "X" is marked Ignore to exercise skipped sources.
        /// </summary>
        public void InitSource(Item s, ImportBase<Feed> importBase) { if (s.Code == "X") s.ImportType = ImportType.Ignore; }
        public void InitTarget(Item s, ImportBase<Feed> importBase) { }
        /// <summary>
        /// Marks updated trees so that they can be told apart from created ones.
        /// </summary>
        public void Update(Item item, RepositoryDbContext ctx, ImportBase<Feed> importBase) { item.Target.Repository = "updated"; ctx.Save(item.Target); }
        public void Delete(Item item, RepositoryDbContext ctx, ImportBase<Feed> importBase) { ctx.Remove(item.Target); ctx.SaveChanges(); }
        /// <summary>
        /// Repository stays null on created trees.
        /// </summary>
        public void Create(Item item, RepositoryDbContext ctx, ImportBase<Feed> importBase) => ctx.Save(new Tree() { Title = item.Code });
        public void Convert(Item item, RepositoryDbContext ctx, ImportBase<Feed> importBase) => throw new NotSupportedException();
    }

    public class TestLogger : ILogger<ImportBase<Feed>>
    {
        public List<(LogLevel, string)> Entries = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Entries.Add((logLevel, formatter(state, exception)));
    }

    public class TestImport(TestLogger logger) : ImportBase<Feed>(logger, new ImageService())
    {
        /// <summary>
        /// Sets the base class's debug field, which gates Debug messages.
        /// </summary>
        public bool DebugOn { set => debug = value; }
    }

    public class ImportBaseTests : IDisposable
    {
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly HttpListener server = new();
        /// <summary>
        /// Maps request paths such as /feed.xml to response bodies; tests change a body to see
        /// whether it is fetched again.
        /// </summary>
        readonly Dictionary<string, string> files = new();
        readonly RepositoryDbContext ctx;
        readonly string url;
        int requests;

        public ImportBaseTests()
        {
            // Port 0 lets the OS pick a free port, and the socket is stopped so that HttpListener
            // can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
            socket.Stop();
            server.Prefixes.Add(url);
            server.Start();
            server.BeginGetContext(Serve, null);
            // Registers Converter with the current environment's services, since the import calls
            // take no converter argument.
            Environment.Current = new Environment(root, new ServiceCollection().AddSingleton<IImportConverter<Feed, Item, Tree>, Converter>().BuildServiceProvider());
            // Pooling=false lets disposing the context release the database file, so Dispose can
            // delete the folder.
            ctx = new RepositoryDbContext(new DbContextOptionsBuilder().UseSqlite($"Data Source={root}/db.sqlite;Pooling=false").Options, new Repository() { Name = "Shop" });
            ctx.Database.EnsureCreated();
        }

        void Serve(IAsyncResult result)
        {
            // Closing the listener completes the pending accept, so the callback stops here
            // instead of ending it on a closed listener.
            if (!server.IsListening) return;
            var context = server.EndGetContext(result);
            // Re-arms before handling, so the next request can be accepted.
            server.BeginGetContext(Serve, null);
            requests++;
            if (files.TryGetValue(context.Request.Url.AbsolutePath, out var body)) context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }

        public void Dispose()
        {
            // The listener and the database are closed before the folder holding the database is
            // deleted.
            server.Close();
            ctx.Dispose();
            Directory.Delete(root, true);
        }

        [Fact]
        public void LoadXmlFromUrlFetchesAndCachesTheFeed()
        {
            var import = new TestImport(new TestLogger());
            files["/feed.xml"] = "<Feed><Code>A</Code><Code>B</Code></Feed>";
            Assert.Equal(["A", "B"], import.LoadXmlFromUrl(url + "feed.xml", TimeSpan.FromMinutes(1)).Code);
            files["/feed.xml"] = "<Feed><Code>C</Code></Feed>";
            import.LoadXmlFromUrl(url + "feed.xml", TimeSpan.FromMinutes(1));
            // Within the one-minute age, the second load makes no request and Model keeps A B,
            // even though the served body is now C.
            Assert.Equal((1, "A B"), (requests, string.Join(" ", import.Model.Code)));
            // Back-dating the cached copy by two minutes makes it older than the age, so the next
            // load fetches again.
            File.SetLastWriteTime(Path.Combine(root, "tmp/feed.xml"), DateTime.Now.AddMinutes(-2));
            import.LoadXmlFromUrl(url + "feed.xml", TimeSpan.FromMinutes(1));
            Assert.Equal((2, "C"), (requests, string.Join(" ", import.Model.Code)));
        }

        [Fact]
        public void UpdateCreatesUpdatesAndDeletesThroughTheConverter()
        {
            ctx.Save(new Tree() { Title = "A" });
            ctx.Save(new Tree() { Title = "B" });
            var items = new[] { "B", "C", "X" }.Select(c => new Item() { Code = c }).ToList();
            var import = new TestImport(new TestLogger());
            import.InitSource<Item, Tree>(items);
            import.LoadDB<Item, Tree>(items, ctx);
            import.InitTargets<Item, Tree>(items);
            import.Update<Item, Tree>(items, ctx);
            // B matches a stored tree and is updated, C is new, and X is ignored. Stored A, absent
            // from the feed, gets an appended item marked Delete.
            Assert.Equal([ImportType.Update, ImportType.Create, ImportType.Ignore, ImportType.Delete], items.Select(it => it.ImportType));
            // A is gone, and C's null Repository prints as "C ".
            Assert.Equal(["B updated", "C "], ctx.Trees.OrderBy(t => t.Title).Select(t => t.Title + " " + t.Repository).ToList());
        }

        [Fact]
        public void ImportImageStoresTheFileAndFetchesItAgainWhenNewer()
        {
            var content = ctx.CreateContent<Tree>();
            content.FolderName = "Products";
            ctx.Save(content);
            files["/img/red_Spade-1.png"] = "old";
            string imgUrl = url + "img/red_Spade-1.png";
            var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var import = new TestImport(new TestLogger()) { SaveData = true, UseImageCache = false };
            int seq = 0;
            var images = new Dictionary<string, string>();
            var img = import.ImportImage(imgUrl, ref seq, content, images, ctx, time);
            string file = Environment.Current.MapVirtualPath(img.Image);
            // The title is derived from "red_Spade-1". The image takes sequence 0 and advances seq
            // to 1, is published, sits in Products~Images and points at the content.
            Assert.Equal(("Red spade 1", 0, 1, true, "Products~Images", content.UUID), (img.Title, img.Sequence, seq, img.Published, img.FolderName, ctx.GalleryImages.Single().ParentUUID));
            Assert.Equal(("old", time), (File.ReadAllText(file), File.GetLastWriteTimeUtc(file)));
            // The same URL with the same dictionary returns null without a request.
            Assert.Null(import.ImportImage(imgUrl, ref seq, content, images, ctx, time));
            // With seq at -1 the imported image is not published.
            seq = -1;
            files["/img/other.png"] = "other";
            Assert.False(import.ImportImage(url + "img/other.png", ref seq, content, images, ctx, time).Published);

            // A new import and dictionary with the same time neither fetch nor rewrite the file.
            // requests stays 2, counting only the two earlier images.
            files["/img/red_Spade-1.png"] = "new";
            import = new TestImport(new TestLogger()) { SaveData = true, UseImageCache = false };
            import.ImportImage(imgUrl, ref seq, content, new Dictionary<string, string>(), ctx, time);
            Assert.Equal((2, "old"), (requests, File.ReadAllText(file)));
            // Fakes a resized copy under /tmp/images/<image path>, the folder that
            // ImageService.ClearCache deletes.
            string copy = Environment.Current.MapVirtualPath("/tmp/images" + img.Image + "/100x100.png");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.WriteAllBytes(copy, [0]);
            import.ImportImage(imgUrl, ref seq, content, new Dictionary<string, string>(), ctx, time.AddDays(1));
            Assert.Equal((3, "new", time.AddDays(1), false), (requests, File.ReadAllText(file), File.GetLastWriteTimeUtc(file), File.Exists(copy)));

            import = new TestImport(new TestLogger()) { UseImageCache = true };
            import.ImportImage(url + "img/other.png", ref seq, ctx.CreateContent<Tree>(), new Dictionary<string, string>(), ctx);
            // With the image cache on, the second import of the same URL makes no request.
            var cached = import.ImportImage(url + "img/other.png", ref seq, ctx.CreateContent<Tree>(), new Dictionary<string, string>(), ctx);
            Assert.Equal((4, "other"), (requests, File.ReadAllText(Environment.Current.MapVirtualPath(cached.Image))));
        }

        [Fact]
        public void GetCategoryIdBuildsAndReusesTheTreePath()
        {
            var import = new TestImport(new TestLogger()) { RootCategoryId = "root" };
            // Trailing spaces are trimmed, so "Tools " and "Tools" give one id.
            string tools = import.GetCategoryId(ctx, ["Garden", "Tools "]);
            Assert.Equal(tools, import.GetCategoryId(ctx, ["Garden", "Tools"]));
            var garden = ctx.Trees.Single(t => t.Title == "Garden");
            // Garden hangs under root and Tools under Garden; both carry Trees~Catalog and the
            // context's repository name.
            Assert.Equal(("root", garden.UUID, "Trees~Catalog", "Shop"), (garden.ParentUUID, ctx.Trees.Find(tools).ParentUUID, garden.FolderName, garden.Repository));
            import = new TestImport(new TestLogger()) { RootCategoryId = "root" };
            string seeds = import.GetCategoryId(ctx, ["Garden", "Seeds"]);
            // A new import reuses the stored Garden for Seeds, while a top-level Tools becomes a
            // new node, making four trees.
            Assert.NotEqual(tools, import.GetCategoryId(ctx, ["Tools"]));
            Assert.Equal((4, garden.UUID), (ctx.Trees.Count(), ctx.Trees.Find(seeds).ParentUUID));
        }

        [Fact]
        public void LogFormatsAndFiltersDebug()
        {
            var logger = new TestLogger();
            var import = new TestImport(logger);
            import.Debug("hidden {0}", 1);
            import.DebugOn = true;
            import.Debug("shown {0}", 1);
            import.Log(LogLevel.Information, "{0} of {1}", 2, "3");
            import.LogError("failed {0}");
            Assert.Equal([(LogLevel.Debug, "shown 1"), (LogLevel.Information, "2 of 3"), (LogLevel.Error, "failed {0}")], logger.Entries);
        }
    }
}
