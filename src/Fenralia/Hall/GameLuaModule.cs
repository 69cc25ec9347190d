/*
 * Wraps the Lua environment of the bootstrap's shared module, which is cast to DynamicLuaModule,
 * under its own name, forwarding script runs and requires to it. Dispose only logs and raises
 * Disposed, and Initialize and Reload have empty bodies.
 */
using Blaze;
using Blaze.Logging;
using System;
using XLua;

namespace Fenralia.Hall
{
    public class GameLuaModule : ILuaModule
    {
        private static readonly Log mLogger = LogManager.GetLogger(typeof(GameLuaModule));

        public event EventHandler Disposed;
        public event Action Reloading;

        public LuaEnv Env
        {
            // This is looked up on every access, so it follows whatever module Bootstrap.Instance
            // currently holds, and the cast throws if that module is not a DynamicLuaModule.
            get { return ((DynamicLuaModule)Bootstrap.Instance.LuaModule).Env; }
        }

        public string Name
        {
            get;
            private set;
        }

        public void Dispose()
        {
            mLogger.Debug("[GameEnv]Dispose");

            // With no subscribers the event is null, and invoking it directly would throw.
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
        }

        public void Reload()
        {
        }

        public LuaTable Require(string path)
        {
            return ((DynamicLuaModule)Bootstrap.Instance.LuaModule).Require(path);
        }

        public GameLuaModule(string name)
        {
            Name = name;

        }
    }
}
