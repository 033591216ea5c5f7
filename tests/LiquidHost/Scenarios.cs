using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BrivoZo.Sprockets;
using FreeImageAPI;
using OpenTK.Graphics.OpenGL;

/// <summary>
/// What the tests run in the program's window, with its GL context, sandboxes and apps.
/// </summary>
public static partial class Scenarios {
    // A field of an object or of one of its bases, whatever its access.
    internal static T field<T>(object o, string name) {
        for(var type = o.GetType(); type != null; type = type.BaseType) {
            var info = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if(info != null) {
                return (T)info.GetValue(o);
            }
        }
        throw new MissingFieldException(o.GetType().Name, name);
    }

    // A key pressed and let go in the program's window, as Program's KeyDown/KeyUp pass it on.
    internal static void key(int code, int times = 1) {
        for(int i = 0; i < times; i++) {
            BrivoZo.Program.Exec.KeyDown(code);
            BrivoZo.Program.Exec.KeyUp(code);
        }
    }

    internal static void type(string text) {
        foreach(char c in text) {
            key(c == '\n' ? (int)BrivoZo.LiquidKey.Enter : c);
        }
    }

    // Ctrl held down: the window's modifier state that Input.ControlKey reads.
    internal static void control(bool down) {
        typeof(Input).GetField("controlLeft", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, down);
    }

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
