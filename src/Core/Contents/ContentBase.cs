/*
 * Base for stored content: a string key, a folder name, a publish flag, and a helper that writes a
 * file into the content's own folder.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvavex.Contents
{
    public abstract class ContentBase
    {
        [Key]
        public string UUID { get; set; }
        public string FolderName { get; set; }
        public bool Published { get; set; }

        /// <summary>
        /// Writes to /Files/&lt;FolderName&gt;/&lt;UUID&gt;/&lt;fileName&gt;, for example
        /// /Files/Products/u1/a.png. A UUID is assigned first if there is none, so the path stays
        /// fixed. The property must be a plain property access such as x =&gt; x.Image, or the
        /// casts fail.
        /// </summary>
        public void SetFile<T>(Expression<Func<T, string>> property, Stream stream, string fileName) where T : ContentBase
        {
            UUID ??= Guid.NewGuid().ToString();
            string path = "/Files/" + FolderName + "/" + UUID + "/" + fileName;
            string file = Environment.Current.MapVirtualPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var fs = File.Create(file)) stream.CopyTo(fs);
            ((PropertyInfo)((MemberExpression)property.Body).Member).SetValue(this, path);
        }
    }
}
