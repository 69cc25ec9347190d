// Stand-in for XLua's LuaEnv and LuaTable, handing on to the MoonSharp interpreter.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

namespace XLua
{
    public class LuaEnv : IDisposable
    {
        private Script mScript;

        static LuaEnv()
        {
            // MoonSharp takes the Unity stand-in for Unity and prints that Unity's asset loader
            // fails; this stand-in loads from files instead.
            TextWriter output = Console.Out;
            Console.SetOut(TextWriter.Null);
            try
            {
                RuntimeHelpers.RunClassConstructor(typeof(Script).TypeHandle);
            }
            finally
            {
                Console.SetOut(output);
            }
        }

        public LuaEnv()
        {
            mScript = new Script();
            // As Lua's own file searcher: a.b is ./a/b.lua from the working directory.
            mScript.Options.ScriptLoader = new FileSystemScriptLoader { ModulePaths = new[] { "./?.lua" } };
        }

        /// <summary>
        /// The chunk's results: nil as null, numbers, strings, booleans, tables as LuaTable.
        /// </summary>
        public object[] DoString(string chunk)
        {
            DynValue result = mScript.DoString(chunk);
            DynValue[] values = result.Type == DataType.Tuple ? result.Tuple : result.Type == DataType.Void ? new DynValue[0] : new[] { result };
            return values.Select(toObject).ToArray();
        }

        public void Dispose()
        {
            mScript = null;
        }

        private static object toObject(DynValue value)
        {
            return value.Type == DataType.Table ? new LuaTable(value.Table) : value.ToObject();
        }
    }

    public class LuaTable
    {
        internal LuaTable(Table table)
        {
            Table = table;
        }

        internal Table Table { get; private set; }
    }
}
