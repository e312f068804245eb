/*
 * EF Core context for gallery images and category trees, with helpers that give new content a UUID
 * and then store it.
 */
using System;
using Elvavex.WebModules.Models;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents
{
    public class RepositoryDbContext(DbContextOptions options, Repository repository) : DbContext(options)
    {
        public DbSet<GalleryImage> GalleryImages { get; set; }
        public DbSet<Tree> Trees { get; set; }

        public Repository GetRepository() => repository;

        public T CreateContent<T>() where T : ContentBase, new() => new T() { UUID = Guid.NewGuid().ToString() };

        /// <summary>
        /// Only detached content is added, with a null UUID filled in first. Tracked content is
        /// simply saved along with its pending changes.
        /// </summary>
        public void Save(ContentBase content)
        {
            if (Entry(content).State == EntityState.Detached)
            {
                content.UUID ??= Guid.NewGuid().ToString();
                Add(content);
            }
            SaveChanges();
        }
    }
}
