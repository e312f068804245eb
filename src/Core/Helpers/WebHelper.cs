/*
 * Downloads a URL fully into a memory stream, blocking on one shared HttpClient.
 */
using System.IO;
using System.Net.Http;

namespace Elvavex.Helpers
{
    public static class WebHelper
    {
        static readonly HttpClient client = new();

        public static Stream RecieveStream(string url) => new MemoryStream(client.GetByteArrayAsync(url).GetAwaiter().GetResult());
    }
}
