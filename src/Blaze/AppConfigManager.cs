using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// Reads the settings of type T once from &lt;T's name&gt;.json under StreamingAssets and keeps them.
    /// </summary>
    public static class AppConfigManager
    {
        private static readonly Dictionary<Type, object> mConfigs = new Dictionary<Type, object>();

        public static T Get<T>()
        {
            lock (mConfigs)
            {
                object config;
                if (!mConfigs.TryGetValue(typeof(T), out config))
                {
                    string path = Path.Combine(Application.streamingAssetsPath, typeof(T).Name + ".json");
                    config = JsonUtility.FromJson<T>(File.ReadAllText(path));
                    mConfigs.Add(typeof(T), config);
                }
                return (T)config;
            }
        }
    }
}
