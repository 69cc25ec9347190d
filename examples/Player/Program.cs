/*
 * Drives the project's scripts outside the engine: it builds a root object with Bootstrap, two
 * cameras and a blur screen, and steps frames until the screen's renderer turns on. It then sets
 * the blur strength, steps once more and saves the effect's texture as a JPEG. An optional third
 * argument names a Lua file run in a GameLuaModule named Hall, whose results are printed with nil
 * for nulls. Application.Quit then tears down every live behaviour.
 */
using System;
using System.Globalization;
using System.IO;
using Blaze;
using Blaze.FX;
using Blaze.Utilities;
using Fenralia.Hall;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Plays the Unity player's part for the scripts: builds the scene in code, runs frames through
    /// the stand-in's loop, and quits.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Player <blur strength> <output.jpg> [script.lua]");
                return 2;
            }
            var root = new GameObject("Root");
            root.AddComponent<DontDestroyOnLoad>();
            root.AddComponent<Bootstrap>();
            // The two viewports split the target into left and right halves, with depths 0 and 1.
            addCamera(new Rect(0, 0, 0.5f, 1), new Color(0.9f, 0.4f, 0.1f), 0);
            addCamera(new Rect(0.5f, 0, 0.5f, 1), new Color(0.1f, 0.3f, 0.8f), 1);
            var screen = new GameObject("BlurScreen");
            MeshRenderer renderer = screen.AddComponent<MeshRenderer>();
            var effect = screen.AddComponent<ScreenBlurStaticEffect>();
            effect.Material = new Material(Shader.Find("Unlit/Texture"));

            // The capture shows at the end of the first frame; the blur is made in the next.
            while (!renderer.enabled)
            {
                PlayerLoop.RunFrame();
            }
            // The invariant culture makes "0.5" parse the same under any locale; text that is not
            // a number throws before the blur frame runs.
            effect.Strength = float.Parse(args[0], CultureInfo.InvariantCulture);
            PlayerLoop.RunFrame();
            File.WriteAllBytes(args[1], ((Texture2D)effect.Material.mainTexture).EncodeToJPG());
            Console.WriteLine("Blurred screen written to " + args[1]);

            if (args.Length > 2)
            {
                object[] results = new GameLuaModule("Hall").DoString(File.ReadAllText(args[2]));
                Console.WriteLine("Hall returned: " + string.Join(", ", Array.ConvertAll(results, r => r ?? "nil")));
            }
            Application.Quit();
            return 0;
        }

        private static void addCamera(Rect rect, Color background, float depth)
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.rect = rect;
            camera.backgroundColor = background;
            camera.depth = depth;
        }
    }
}
