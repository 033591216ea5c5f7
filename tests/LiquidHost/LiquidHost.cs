using System;
using System.Threading;

// usage: LiquidHost program.ldx — the program is launched once the window runs its frames.
public static class LiquidHost {
    public static void Main(string[] args) {
        new Thread(() => {
            while(BrivoZo.Program.GameWindow == null || BrivoZo.Program.Exec?.Home == null) {
                Thread.Sleep(100);
            }
            bool launched = false;
            BrivoZo.Program.GameWindow.UpdateFrame += (sender, e) => {
                if(!launched) {
                    launched = true;
                    var root = BrivoZo.Program.Exec.Home.Root;
                    if(root.LoadAndRun(args[0], "") == null) {
                        Console.Error.WriteLine("not launched: " + root.LoadError);
                    }
                }
            };
        }) { IsBackground = true }.Start();
        BrivoZo.Program.Main(new string[0]);
    }
}
