using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Blaze.FileSystems
{
    /// <summary>
    /// 索引：每行一项 "&lt;哈希&gt; &lt;字节数&gt;"
    /// </summary>
    public class IndexFile : IEnumerable<IndexEntry>
    {
        private readonly List<IndexEntry> mEntries = new List<IndexEntry>();

        public IndexFile(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                string[] fields = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 2)
                {
                    mEntries.Add(new IndexEntry(fields[0], long.Parse(fields[1])));
                }
            }
        }

        /// <summary>
        /// The bytes of indexes/&lt;name&gt; hold the index object's hash.
        /// </summary>
        public static string GetHashedPath(byte[] indexBytes)
        {
            return GetHashedPath(Encoding.UTF8.GetString(indexBytes).Trim());
        }

        /// <summary>
        /// The hash's first two hex digits, a slash, and the hash.
        /// </summary>
        internal static string GetHashedPath(string hash)
        {
            return hash.Substring(0, 2) + "/" + hash;
        }

        public IEnumerator<IndexEntry> GetEnumerator()
        {
            return mEntries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
