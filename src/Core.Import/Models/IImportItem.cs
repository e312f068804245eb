/*
 * Pairs an import item with its target content and the action planned for it.
 */
using Elvavex.Contents;

namespace Elvavex.Import.Models
{
    public interface IImportItem<T> where T : ContentBase
    {
        T Target { get; set; }
        ImportType ImportType { get; set; }
    }

    public enum ImportType
    {
        Unknown, Create, Update, Delete, Ignore, Convert
    }
}
