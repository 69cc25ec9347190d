/*
 * Tests the CPU StackBlur and the ScreenBlurStaticEffect component, which captures the screen into
 * a texture and blurs it. StackBlur is applied to 60-pixel arrays that the test lays out as 3 rows
 * of 20. The checks show it keeps uniform colour and alpha, mixes pixels across an edge within the
 * radius, and caps the radius. The effect test advances frames through PlayerLoop.RunFrame while
 * two cameras paint the left and right screen halves, and reads the middle row of the captured
 * texture through at.
 */
using System;
using System.Linq;
using Blaze.FX;
using UnityEngine;
using Xunit;

public class ScreenBlurTests
{
    [Fact]
    public void StackBlurSmoothsWithinTheRadiusAndKeepsTheRest()
    {
        // 20 by 3 matches the 60-pixel arrays; radius 10 gives the same result as radius 4 below,
        // so 4 acts as the cap.
        var blur = new StackBlur(20, 3, 4);
        Color32[] uniform = Enumerable.Repeat(new Color32(100, 150, 200, 77), 60).ToArray();
        blur.Apply(uniform, 3);
        Assert.All(uniform, p => Assert.Equal(new Color32(100, 150, 200, 77), p));

        // Black on the left half, white on the right.
        Func<Color32[]> edge = () => Enumerable.Range(0, 60).Select(i => i % 20 < 10 ? new Color32(0, 0, 0, 9) : new Color32(255, 255, 255, 9)).ToArray();
        Color32[] pixels = edge();
        blur.Apply(pixels, 3);
        for (int d = 0; d < 3; d++)
        {
            // Pairs taken symmetrically about the edge between columns 9 and 10 of the middle row
            // still sum to about 255, allowing 1 for rounding, and each side is mixed.
            Assert.InRange(pixels[20 + 9 - d].r + pixels[20 + 10 + d].r, 254, 256);
            Assert.InRange(pixels[20 + 9 - d].g, 1, 254);
        }
        // With radius 3, column 6 reaches only column 9 and column 13 only column 10, so both keep
        // pure black and white.
        Assert.Equal(0, pixels[20 + 6].b);
        Assert.Equal(255, pixels[20 + 13].b);
        Assert.All(pixels, p => Assert.Equal(9, p.a));

        Color32[] unchanged = edge();
        blur.Apply(unchanged, 0);
        // Radius 0 leaves the array as it was.
        Assert.Equal(edge(), unchanged);

        Color32[] capped = edge();
        Color32[] atMax = edge();
        blur.Apply(capped, 10);
        blur.Apply(atMax, 4);
        Assert.Equal(atMax, capped);
        // The capped result also differs from radius 3, so a larger radius does change the output.
        Assert.NotEqual(pixels, atMax);
    }

    [Fact]
    public void EffectCapturesTheScreenAndBlursItWhenStrengthChanges()
    {
        // Red fills the left half of the screen and blue the right.
        Camera left = camera(new Rect(0, 0, 0.5f, 1), new Color(1, 0, 0), 1);
        camera(new Rect(0.5f, 0, 0.5f, 1), new Color(0, 0, 1), 0);
        var host = new GameObject("Blur");
        var renderer = host.AddComponent<MeshRenderer>();
        var effect = host.AddComponent<ScreenBlurStaticEffect>();
        effect.Material = new Material(Shader.Find("Unlit/Texture"));
        // The renderer stays off until a capture exists.
        Assert.False(renderer.enabled);

        PlayerLoop.RunFrame();
        var texture = (Texture2D)effect.Material.mainTexture;
        // 240x135 is 1920x1080 divided by 8 each way, and the portrait check at the end gives
        // 135x240 in the same way.
        Assert.Equal(new[] { 240, 135 }, new[] { texture.width, texture.height });
        Assert.True(renderer.enabled);
        Assert.Equal(0, effect.Strength);
        // Columns 119 and 120 are the last left and first right pixels, so at Strength 0 the edge
        // is sharp.
        Assert.Equal(new Color32(255, 0, 0, 255), at(texture, 119));
        Assert.Equal(new Color32(0, 0, 255, 255), at(texture, 120));

        effect.Strength = 5;
        PlayerLoop.RunFrame();
        // Strength 5 mixes the edge, while pixels at the far ends keep their colour.
        Assert.InRange(at(texture, 119).b, 1, 254);
        Assert.Equal(new Color32(255, 0, 0, 255), at(texture, 0));
        Assert.Equal(new Color32(0, 0, 255, 255), at(texture, 239));

        // Made again only when Strength changes.
        texture.SetPixels32(new Color32[240 * 135]);
        // The texture was blanked by hand; an unchanged Strength leaves it black.
        PlayerLoop.RunFrame();
        Assert.Equal(0, at(texture, 0).r);
        // A new Strength rebuilds the texture from the kept capture, so red returns.
        effect.Strength = 6;
        PlayerLoop.RunFrame();
        Assert.Equal(255, at(texture, 0).r);

        // Off and on in one frame keeps the capture and the strength.
        left.backgroundColor = new Color(0, 1, 0);
        effect.enabled = false;
        effect.enabled = true;
        // The left camera is now green, but a disable and enable in one frame keeps the old red
        // capture.
        PlayerLoop.RunFrame();
        Assert.Equal(6, effect.Strength);
        Assert.True(renderer.enabled);
        Assert.Equal(255, at(texture, 0).r);

        // On again in a later frame captures again.
        effect.enabled = false;
        PlayerLoop.RunFrame();
        effect.enabled = true;
        // Enabled again in a later frame, the renderer stays off until that frame's capture, which
        // shows green.
        Assert.False(renderer.enabled);
        PlayerLoop.RunFrame();
        Assert.Equal(new Color32(0, 255, 0, 255), at(texture, 0));

        // A capture after the screen turns takes its new size.
        effect.enabled = false;
        Screen.SetResolution(1080, 1920, true);
        PlayerLoop.RunFrame();
        effect.enabled = true;
        PlayerLoop.RunFrame();
        Screen.SetResolution(1920, 1080, true);
        // Read again because the new capture comes as a texture of the portrait size; column 134
        // is the last in its row and shows the right camera's blue.
        texture = (Texture2D)effect.Material.mainTexture;
        Assert.Equal(new[] { 135, 240 }, new[] { texture.width, texture.height });
        Assert.Equal(new Color32(0, 0, 255, 255), at(texture, 134));
        Application.Quit();
    }

    private static Camera camera(Rect rect, Color color, float depth)
    {
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.rect = rect;
        camera.backgroundColor = color;
        camera.depth = depth;
        return camera;
    }

    // The pixel in the middle row.
    private static Color32 at(Texture2D texture, int x)
    {
        // Row 67 is the middle of 135 rows; GetPixels32 is row-major.
        return texture.GetPixels32()[67 * texture.width + x];
    }
}
