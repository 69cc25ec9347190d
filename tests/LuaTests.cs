/*
 * Tests GameLuaModule, a named Lua module that runs code in an environment it shares with
 * Bootstrap.Instance.LuaModule: results come back converted, a global set through one is read
 * through the other, require loads a module file once, and Dispose raises Disposed without
 * stopping the environment. xUnit builds a new LuaTests for each test, so each test first gets a
 * Bootstrap on a new GameObject.
 */
using System;
using System.IO;
using Blaze;
using Fenralia.Hall;
using UnityEngine;
using XLua;
using Xunit;

public class LuaTests
{
    private readonly GameLuaModule mHall = new GameLuaModule("Hall");

    public LuaTests()
    {
        new GameObject("Bootstrap").AddComponent<Bootstrap>();
    }

    [Fact]
    public void DoStringReturnsTheResultsFromTheSharedEnvironment()
    {
        Assert.Equal("Hall", mHall.Name);
        object[] results = mHall.DoString("shared = 'set'; return 1 + 2, 'a', true, nil, {}");
        // Lua numbers come back as double, so 1 + 2 is 3.0; nil becomes null and the empty table a
        // LuaTable.
        Assert.Equal(new object[] { 3.0, "a", true, null }, new[] { results[0], results[1], results[2], results[3] });
        Assert.IsType<LuaTable>(results[4]);
        Assert.Equal("set", Bootstrap.Instance.LuaModule.DoString("return shared")[0]);
    }

    [Fact]
    public void RequireLoadsAModuleOnceIntoTheSharedEnvironment()
    {
        string working = Environment.CurrentDirectory;
        // The loader looks up a.b as ./a/b.lua from the working directory, so the test moves into
        // a temp folder and restores the directory in finally.
        Environment.CurrentDirectory = UpdaterTests.TempFolder();
        try
        {
            Directory.CreateDirectory("hall");
            File.WriteAllText("hall/main.lua", "loads = (loads or 0) + 1\nreturn { value = 42 }");
            Assert.NotNull(mHall.Require("hall.main"));
            mHall.Require("hall.main");
            // loads counts how often the file ran, so 1.0 after two Require calls shows the second
            // took the module from package.loaded.
            Assert.Equal(new object[] { 1.0, 42.0 }, mHall.DoString("return loads, package.loaded['hall.main'].value"));
        }
        finally
        {
            Environment.CurrentDirectory = working;
        }
    }

    [Fact]
    public void DisposeRaisesDisposedAndLeavesTheSharedEnvironmentRunning()
    {
        object sender = null;
        mHall.Disposed += (s, e) => sender = s;
        mHall.Dispose();
        Assert.Same(mHall, sender);
        // Code still runs after Dispose.
        Assert.Equal(2.0, mHall.DoString("return 2")[0]);
    }

    [Fact]
    public void ALuaErrorReachesTheCaller()
    {
        Assert.ThrowsAny<Exception>(() => mHall.DoString("error('broken')"));
    }
}
