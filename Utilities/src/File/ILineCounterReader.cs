/*
 * Abstraction for counting the lines of a file given its path.
 */
using System.IO;

namespace Utilities.File
{
    public interface ILineCounterReader
    {
        long ReadLineCount(string filePath);
    }
}
