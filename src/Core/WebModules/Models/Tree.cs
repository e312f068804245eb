/*
 * A category node whose ParentUUID points at its parent node.
 */
using Elvavex.Contents;

namespace Elvavex.WebModules.Models
{
    public class Tree : ContentBase
    {
        public string ParentUUID { get; set; }
        public string Title { get; set; }
        public string Repository { get; set; }
    }
}
