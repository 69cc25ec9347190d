/*
 * Owns one XLua LuaEnv, which Initialize creates; DoString, Require, Reload and Dispose all use
 * Env, so Initialize must come first. Reload raises Reloading while the old environment still
 * exists, then disposes it and builds a new one. Dispose frees the environment first and raises
 * Disposed after.
 */
using System;
using XLua;

namespace Blaze
{
    /// <summary>
    /// 拥有自己 LuaEnv 的 Lua 模块
    /// </summary>
    public class DynamicLuaModule : ILuaModule
    {
        public DynamicLuaModule(string name)
        {
            Name = name;
        }

        public event EventHandler Disposed;
        public event Action Reloading;

        public LuaEnv Env { get; private set; }

        public string Name { get; private set; }

        public void Dispose()
        {
            Env.Dispose();
            if (Disposed != null)
            {
                Disposed(this, EventArgs.Empty);
            }
        }

        public object[] DoString(string script)
        {
            return Env.DoString(script);
        }

        public void Initialize()
        {
            Env = new LuaEnv();
        }

        public void Reload()
        {
            if (Reloading != null)
            {
                Reloading();
            }
            Env.Dispose();
            Initialize();
        }

        public LuaTable Require(string path)
        {
            // A module whose require result is not a table makes this cast throw.
            return (LuaTable)Env.DoString("return require '" + path + "'")[0];
        }
    }
}
