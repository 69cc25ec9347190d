/*
 * One index line: an object's hash and byte size, with its path under objects derived from the
 * hash on each read.
 */
namespace Blaze.FileSystems
{
    public class IndexEntry
    {
        public IndexEntry(string hash, long size)
        {
            Hash = hash;
            Size = size;
        }

        public string Hash { get; private set; }

        public string HashedPath
        {
            get { return IndexFile.GetHashedPath(Hash); }
        }

        public long Size { get; private set; }
    }
}
