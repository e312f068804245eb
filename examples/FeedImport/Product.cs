/*
 * Defines the stored product content and a context that adds a product set beside the base
 * context's gallery and tree sets.
 */
using Elvavex.Contents;
using Microsoft.EntityFrameworkCore;

namespace FeedImport
{
    public class Product : ContentBase
    {
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds the UUID of a category tree node, which Program walks up to print the category
        /// path.
        /// </summary>
        public string CategoryId { get; set; }
    }

    public class ShopContext(DbContextOptions options, Repository repository) : RepositoryDbContext(options, repository)
    {
        public DbSet<Product> Products { get; set; }
    }
}
