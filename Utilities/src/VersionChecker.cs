/*
 * Downloads text from a URL and parses it, trimmed, as a Version.
 */
using System.Threading.Tasks;

namespace Utilities
{
    public class VersionChecker
    {
        public static async Task<System.Version> GetOnlineVersion(string url)
        {
            var versionText = await Web.GetAsync(url);
            return new System.Version(versionText.Trim());
        }
    }
}
