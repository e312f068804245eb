/*
 * Tells the generic import how feed products become stored Product rows. CompareId pairs feed
 * entries with stored products by code, and InitSource drops entries without a code. Create seeds
 * a new published product in the Products folder and then runs the same Update path, which copies
 * the fields, resolves the category path and imports the images. Delete removes the stored row,
 * and Convert is not supported.
 */
using System;
using System.Collections.Generic;
using Elvavex.Contents;
using Elvavex.Import.Models;
using Elvavex.Import.Services;

namespace FeedImport
{
    public class ProductItem : IImportItem<Product>
    {
        public FeedProduct Source { get; set; }
        public Product Target { get; set; }
        public ImportType ImportType { get; set; }
    }

    public class ProductConverter(Uri feedUrl) : IImportConverter<Feed, ProductItem, Product>
    {
        /// <summary>
        /// Source can be null, so an item with no source never matches by code.
        /// </summary>
        public bool CompareId(ProductItem it, Product t) => it.Source?.Code == t.Code;

        public void InitSource(ProductItem s, ImportBase<Feed> importBase)
        {
            if (string.IsNullOrEmpty(s.Source.Code)) s.ImportType = ImportType.Ignore;
        }

        public void InitTarget(ProductItem s, ImportBase<Feed> importBase) { }

        public void Create(ProductItem item, RepositoryDbContext ctx, ImportBase<Feed> importBase)
        {
            item.Target = ctx.CreateContent<Product>();
            item.Target.FolderName = "Products";
            item.Target.Published = true;
            Update(item, ctx, importBase);
        }

        public void Update(ProductItem item, RepositoryDbContext ctx, ImportBase<Feed> importBase)
        {
            var p = item.Target;
            p.Code = item.Source.Code;
            p.Name = item.Source.Name;
            // A category such as "Garden/Tools" becomes ["Garden", "Tools"]; a missing category
            // passes an empty path.
            p.CategoryId = importBase.GetCategoryId(ctx, item.Source.Category?.Split('/') ?? []);
            ctx.Save(p);
            // seq and images are new for each product, so image sequences restart at zero and a
            // URL repeated within one product is imported once.
            int seq = 0;
            var images = new Dictionary<string, string>();
            foreach (var url in item.Source.Images)
                if (!string.IsNullOrWhiteSpace(url))
                    importBase.ImportImage(new Uri(feedUrl, url).ToString(), ref seq, p, images, ctx, item.Source.Changed);
        }

        public void Delete(ProductItem item, RepositoryDbContext ctx, ImportBase<Feed> importBase)
        {
            ctx.Remove(item.Target);
            ctx.SaveChanges();
        }

        public void Convert(ProductItem item, RepositoryDbContext ctx, ImportBase<Feed> importBase) => throw new NotSupportedException();
    }
}
