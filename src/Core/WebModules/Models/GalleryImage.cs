/*
 * An image attached to the content whose UUID is ParentUUID, ordered by Sequence; Image holds the
 * stored file's virtual path.
 */
using Elvavex.Contents;

namespace Elvavex.WebModules.Models
{
    public class GalleryImage : ContentBase
    {
        public string ParentFolder { get; set; }
        public string ParentUUID { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public int Sequence { get; set; }
        public string Image { get; set; }
    }
}
