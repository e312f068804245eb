/*
 * Deletes the cached derived images kept under /tmp/images/ for one image path, if that folder
 * exists.
 */
using System.IO;

namespace Elvavex.Web.Services
{
    public class ImageService
    {
        public void ClearCache(string imagePath)
        {
            string dir = Environment.Current.MapVirtualPath("/tmp/images/" + imagePath.TrimStart('~', '/'));
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
