using System;
using System.Collections.Generic;
using System.IO;
using BrivoZo.Sprockets;
using FreeImageAPI;
using OpenTK.Graphics.OpenGL;

/// <summary>
/// What the tests run in the program's window, with its GL context, sandboxes and apps.
/// </summary>
public static partial class Scenarios {
    private static string pixel(int x, int y, int height = 64) {
        uint value = 0;
        GL.ReadPixels(x, height - 1 - y, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, ref value);
        return Color.Cast(value);
    }

    // Ortho draws into a framebuffer: a linked, filled rectangle's pixels and its depth link.
    public static IEnumerable<string> OrthoDrawing() {
        var framebuffer = new Graphics.GLFramebuffer(64, 64, false);
        Graphics.Bind(framebuffer);
        Graphics.ClearColor(0xFF000000);
        Graphics.Clear();
        Graphics.Ortho.ClearDepthLinks();
        Graphics.Ink = 0xFF0000FF;
        Graphics.Ortho.DepthLink(77, 3);
        Graphics.Ortho.RectangleFill(8, 8, 23, 23);
        yield return pixel(8, 8) + " " + pixel(23, 23) + " " + pixel(24, 24);
        Graphics.Ortho.ReadPixel(15, 15);
        var link = Graphics.Ortho.DepthLinks[Input.MouseZ];
        yield return link.Id + " " + link.Region;
        Graphics.Ortho.ReadPixel(40, 40);
        yield return Input.MouseZ.ToString();
        Graphics.Bind(null);
        framebuffer.Free();
    }

    // An image saved as PNG and loaded back, and a font's glyphs.
    public static IEnumerable<string> ImagesAndFonts() {
        string path = Path.Combine(Path.GetTempPath(), "liquid-" + Guid.NewGuid().ToString("N") + ".png");
        bool saved = Graphics.ResourceManager.SaveImage(FREE_IMAGE_FORMAT.FIF_PNG, FREE_IMAGE_SAVE_FLAGS.DEFAULT, path, 2, 2,
            new uint[] { 0xFF0000FF, 0xFF00FF00, 0x80FF0000, 0xFFFFFFFF });
        var image = Graphics.ResourceManager.LoadImage(path);
        File.Delete(path);
        yield return saved + " " + image.Width + "x" + image.Height + " " + string.Join(" ", Array.ConvertAll(image.Data, c => Color.Cast(c)));

        var font = Graphics.ResourceManager.LoadFont(Path.Combine(BrivoZo.Program.AssetsPath, "Fonts", "SourceSansPro-Regular.otf"), 32, 32, 126);
        var w = font.Characters['W'];
        var i = font.Characters['i'];
        var g = font.Characters['g'];
        yield return (w.Advance > i.Advance) + " " + (w.Size.Y > 16 && w.Size.Y <= 32) + " " + (g.Size.Y > g.Bearing.Y) + " " + (font.Characters.ContainsKey('~') && !font.Characters.ContainsKey(127));
        font.Free();
    }

    // Ctrl held on the X display (xdotool) stays held until it is released.
    public static IEnumerable<string> ControlHeld() {
        foreach(string command in new[] { "mousemove 400 400", "keydown ctrl", null, "keyup ctrl", null }) {
            if(command == null) {
                yield return Input.ControlKey.ToString();
                continue;
            }
            System.Diagnostics.Process.Start("xdotool", command).WaitForExit();
            for(int frame = 0; frame < 20; frame++) {
                yield return null;
            }
        }
    }
}
