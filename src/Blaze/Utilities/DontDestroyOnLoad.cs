/*
 * Keeps its GameObject alive across scene loads once Awake has run.
 */
using UnityEngine;

namespace Blaze.Utilities
{
    public class DontDestroyOnLoad : MonoBehaviour
    {
        void Awake()
        {
            //脚本在场景切换时不会被销毁 用于在场景切换使数据不发生改变
            Object.DontDestroyOnLoad(this.gameObject);
        }
    }
}
