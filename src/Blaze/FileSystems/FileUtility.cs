/*
 * Creates the folder that will hold a file path, with any missing ancestors.
 */
using System.IO;

namespace Blaze.FileSystems
{
    public static class FileUtility
    {
        public static void EnsureParentDirectory(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }
    }
}
