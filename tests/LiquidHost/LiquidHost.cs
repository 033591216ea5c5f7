using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using OpenTK.Graphics.OpenGL;

// usage: LiquidHost program.ldx|.ldw [screen.txt] — the program is launched once the window runs its frames,
//          as the SandBar's Launch does; with a second path, the window's pixels 90 frames later go there.
//        LiquidHost Scenario out.txt — a scenario of Scenarios runs in the program's window, a step a
//          frame (after the frame is shown), and its lines go to out.txt.
public static class LiquidHost {
    public static void Main(string[] args) {
        new Thread(() => {
            while(BrivoZo.Program.GameWindow == null || BrivoZo.Program.Exec?.Home == null) {
                Thread.Sleep(100);
            }
            IEnumerator<string> steps = (args[0].EndsWith(".ldx") || args[0].EndsWith(".ldw") ? Launch(args[0], args.Length > 1) :
                (IEnumerable<string>)typeof(Scenarios).GetMethod(args[0]).Invoke(null, null)).GetEnumerator();
            var lines = new List<string>();
            bool done = false;
            BrivoZo.Program.GameWindow.RenderFrame += (sender, e) => {
                if(done) {
                    return;
                }
                try {
                    while(steps.MoveNext()) {
                        if(steps.Current == null) {
                            return;
                        }
                        lines.Add(steps.Current);
                    }
                } catch(Exception exception) {
                    lines.Add(exception.ToString());
                }
                done = true;
                if(args.Length > 1) {
                    File.WriteAllLines(args[1] + ".part", lines);
                    File.Move(args[1] + ".part", args[1]);
                }
            };
        }) { IsBackground = true }.Start();
        BrivoZo.Program.Main(new string[0]);
    }

    private static IEnumerable<string> Launch(string program, bool screen) {
        var root = BrivoZo.Program.Exec.Home.Root;
        if(root.LoadAndRun(program, "") == null) {
            Console.Error.WriteLine("not launched: " + root.LoadError);
        }
        if(screen) {
            for(int i = 0; i < 90; i++) {
                yield return null;
            }
            yield return Screen();
        }
    }

    /// <summary>
    /// The window's pixels as they were shown, top row first, as hex RGB triples a row per line.
    /// </summary>
    public static string Screen() {
        int width = BrivoZo.Program.GameWindow.Width, height = BrivoZo.Program.GameWindow.Height;
        var pixels = new byte[width * height * 3];
        BrivoZo.Sprockets.Graphics.Bind(null);
        // under Xvfb (Mesa) the front buffer reads back black; the back buffer still holds the
        // frame just swapped
        GL.ReadBuffer(ReadBufferMode.Back);
        GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
        GL.ReadPixels(0, 0, width, height, PixelFormat.Rgb, PixelType.UnsignedByte, pixels);
        var rows = new string[height];
        for(int y = 0; y < height; y++) {
            rows[height - 1 - y] = BitConverter.ToString(pixels, y * width * 3, width * 3).Replace("-", "");
        }
        return string.Join("\n", rows);
    }
}
