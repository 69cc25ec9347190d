/*
 * Locates and checks resources stored locally by content hash. An index name resolves through
 * indexes/<name> to a hash, the hash resolves to objects/<first two characters>/<hash>, and that
 * object's text parses into an IndexFile. Check confirms that an entry's object exists with the
 * listed size and, when strict, that its MD5 matches.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace Blaze.FileSystems
{
    /// <summary>
    /// 本地资源文件系统：Root 下 indexes/&lt;索引名&gt; 存索引对象的哈希，objects/&lt;哈希路径&gt; 存对象。
    /// </summary>
    public class FileSystem
    {
        public FileSystem(string root)
        {
            Root = root;
        }

        public static FileSystem Default { get; } = new FileSystem(Application.persistentDataPath + "/bfs");

        public string Root { get; private set; }

        /// <summary>
        /// HTTP读取超时时间（毫秒），0为不限
        /// </summary>
        public int HttpReadTimeOut { get; set; }

        public string GetTempPath(string name)
        {
            return Root + "/temp/" + name;
        }

        public Worker GetWorker(string relativePath)
        {
            return new Worker(this, relativePath);
        }

        /// <summary>
        /// Null when the index or its object is not under Root.
        /// </summary>
        public IndexFile ReadIndex(string name)
        {
            string indexPath = Root + "/indexes/" + name;
            if (!File.Exists(indexPath))
            {
                return null;
            }
            string objectPath = Root + "/objects/" + IndexFile.GetHashedPath(File.ReadAllBytes(indexPath));
            if (!File.Exists(objectPath))
            {
                return null;
            }
            return new IndexFile(File.ReadAllText(objectPath));
        }

        /// <summary>
        /// The object is there; strict: and its MD5 is the hash.
        /// </summary>
        public bool CheckObject(string hash, bool strict)
        {
            string path = Root + "/objects/" + IndexFile.GetHashedPath(hash);
            // Strict mode reads and hashes the whole file, then compares it case-sensitively with
            // lowercase hex.
            return File.Exists(path) && (!strict || computeHash(path) == hash);
        }

        public bool Check(IndexEntry entry, bool strict)
        {
            string path = Root + "/objects/" + entry.HashedPath;
            // The size test runs before CheckObject, so a file of the wrong length is rejected
            // without hashing.
            return File.Exists(path) && new FileInfo(path).Length == entry.Size && CheckObject(entry.Hash, strict);
        }

        private static string computeHash(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // Gives lowercase hex without dashes, e.g. bytes 0xAB 0x01 become "ab01".
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
