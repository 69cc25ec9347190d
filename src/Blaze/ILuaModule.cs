/*
 * Contract for a named Lua environment that is initialized, runs code, loads modules, reloads, and
 * announces its disposal.
 */
using System;
using XLua;

namespace Blaze
{
    /// <summary>
    /// Lua 模块
    /// </summary>
    public interface ILuaModule : IDisposable
    {
        event EventHandler Disposed;
        event Action Reloading;

        LuaEnv Env { get; }

        string Name { get; }

        object[] DoString(string script);

        void Initialize();

        void Reload();

        LuaTable Require(string path);
    }
}
