/*
 * Imports a product feed, whose URL is the first argument, into a SQLite file in the working
 * directory and then prints the result. It registers logging and the product converter, installs
 * them as the current environment, and runs the import steps in a fixed order. It then lists each
 * item's action, followed by every product with its category path and its images.
 */
using System;
using System.IO;
using System.Linq;
using Elvavex.Contents;
using Elvavex.Import.Services;
using Elvavex.Web.Services;
using Elvavex.WebModules.Models;
using FeedImport;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

string root = Directory.GetCurrentDirectory();
using var services = new ServiceCollection()
    .AddLogging(b => b.AddConsole())
    .AddSingleton<IImportConverter<Feed, ProductItem, Product>>(new ProductConverter(new Uri(args[0])))
    .BuildServiceProvider();
// Must be set before the import runs, since file paths are mapped through Environment.Current.
Elvavex.Environment.Current = new Elvavex.Environment(root, services);

using var ctx = new ShopContext(new DbContextOptionsBuilder().UseSqlite("Data Source=" + Path.Combine(root, "shop.db")).Options, new Repository() { Name = "Shop" });
ctx.Database.EnsureCreated();

var import = new ImportBase<Feed>(services.GetRequiredService<ILogger<ImportBase<Feed>>>(), new ImageService()) { SaveData = true, UseImageCache = false };
// Reuses a cached copy of the feed if it was fetched within the last five seconds.
var items = import.LoadXmlFromUrl(args[0], TimeSpan.FromSeconds(5)).Products.Select(p => new ProductItem() { Source = p }).ToList();
import.InitSource<ProductItem, Product>(items);
import.LoadDB<ProductItem, Product>(items, ctx);
import.InitTargets<ProductItem, Product>(items);
import.Update<ProductItem, Product>(items, ctx);

// Source can be null, so the code falls back to the stored Target.
foreach (var it in items) Console.WriteLine($"{it.ImportType,-7} {it.Source?.Code ?? it.Target.Code}");
var trees = ctx.Trees.ToDictionary(t => t.UUID);
foreach (var p in ctx.Products.OrderBy(p => p.Code))
{
    string path = "";
    // Walks up from the category to build the path root first, so Tools under Garden gives
    // "/Garden/Tools". It stops at a null id or at one that is not stored as a tree.
    for (var id = p.CategoryId; id != null && trees.ContainsKey(id); id = trees[id].ParentUUID) path = "/" + trees[id].Title + path;
    Console.WriteLine($"{p.Code} {p.Name} {path}");
    foreach (var img in ctx.GalleryImages.Where(i => i.ParentUUID == p.UUID).OrderBy(i => i.Sequence))
        Console.WriteLine($"  {img.Image} {new FileInfo(Elvavex.Environment.Current.MapVirtualPath(img.Image)).LastWriteTimeUtc:u}");
}
