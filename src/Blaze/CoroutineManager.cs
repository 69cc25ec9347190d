/*
 * Runs coroutines for callers without a MonoBehaviour of their own, on one host GameObject created
 * lazily on first use and kept across scene loads.
 */
using System.Collections;
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// 协程管理：在自己的常驻 GameObject 上运行协程，首次使用时创建，切换场景不销毁。
    /// </summary>
    public class CoroutineManager : MonoBehaviour
    {
        private static CoroutineManager mInstance;

        private static CoroutineManager instance
        {
            get
            {
                // Unity's == treats a destroyed host as null, so a destroyed manager is recreated
                // on the next call.
                if (mInstance == null)
                {
                    var host = new GameObject("CoroutineManager");
                    Object.DontDestroyOnLoad(host);
                    mInstance = host.AddComponent<CoroutineManager>();
                }
                return mInstance;
            }
        }

        public static Coroutine StartNew(IEnumerator routine)
        {
            return instance.StartCoroutine(routine);
        }

        public static void Stop(Coroutine coroutine)
        {
            instance.StopCoroutine(coroutine);
        }
    }
}
