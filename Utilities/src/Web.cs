/*
 * Fetches a URI through WebRequest and returns the whole body as a string, accepting gzip or
 * deflate responses, which are decompressed automatically.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Utilities
{
    public class Web
    {
        public static async Task<string> GetAsync(string uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            using (var response = (HttpWebResponse)await request.GetResponseAsync())
            {
                using (var stream = response.GetResponseStream())
                {
                    // A null response stream is turned into an InvalidOperationException before
                    // the reader is created.
                    using (var reader = new StreamReader(stream ?? throw new System.InvalidOperationException("Response stream was null")))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }
        }
    }
}
