/*
 * Counts a file's lines by opening it read-only and decoding it as Windows-1252, a code page that
 * must be registered before GetEncoding can find it.
 */
using System.IO;
using System.Text;

namespace Utilities.File
{
    public class LineCounterReader : ILineCounterReader
    {
        public long ReadLineCount(string filePath)
        {
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return fs.CountLines(Encoding.GetEncoding(1252));
            }
        }
    }
}
