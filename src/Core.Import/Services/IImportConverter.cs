/*
 * Per-type conversion callbacks that ImportBase resolves from Environment, used to match items to
 * rows, prepare source and target, and apply each ImportType action.
 */
using Elvavex.Contents;
using System;

namespace Elvavex.Import.Services
{
    public interface IImportConverter<M,S,  T>
        where T : ContentBase
        where S:class
        where M:class
    {
        /// <summary>
        /// LoadDB uses this to attach existing rows to feed items.
        /// </summary>
        bool CompareId(S it, T t);
        void InitSource(S s, ImportBase<M> importBase);
        void InitTarget(S s, ImportBase<M> importBase);
        void Update(S item, RepositoryDbContext ctx, ImportBase<M> importBase);
        void Delete(S item, RepositoryDbContext ctx, ImportBase<M> importBase);
        void Create(S item, RepositoryDbContext ctx, ImportBase<M> importBase);
        void Convert(S item, RepositoryDbContext ctx, ImportBase<M> importBase);
    }

}
