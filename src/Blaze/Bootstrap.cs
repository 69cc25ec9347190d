/*
 * On Awake it publishes itself as Instance and creates and initializes a Lua module named
 * Bootstrap, which OnDestroy disposes; the last instance to wake owns Instance.
 */
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// 启动入口：醒来时创建并初始化共享的 Lua 模块，销毁时释放。
    /// </summary>
    public class Bootstrap : MonoBehaviour
    {
        public static Bootstrap Instance { get; private set; }

        public ILuaModule LuaModule { get; private set; }

        private void Awake()
        {
            Instance = this;
            LuaModule = new DynamicLuaModule("Bootstrap");
            LuaModule.Initialize();
        }

        private void OnDestroy()
        {
            LuaModule.Dispose();
        }
    }
}
