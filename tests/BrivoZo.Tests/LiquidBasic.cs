using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The program is run as its user starts it: LiquidBasic.exe with a .bas path, in a window on the
// display the tests run under (xvfb-run), with the user's Liquid folders under the tests' HOME.
[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<LiquidBasic> { }

public class LiquidBasic {
    public static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../../BrivoZo/bin/Debug/net48/LiquidBasic.exe"));

    public readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    public readonly string Folder;

    public LiquidBasic() {
        Directory.CreateDirectory(Path.Combine(Home, "Liquid", "BASIC"));
        Directory.CreateDirectory(Path.Combine(Home, "Liquid", "Studio 3", "Temp"));
        Directory.CreateDirectory(Path.Combine(Home, "Liquid", "Studio 3", "User", "Includes"));
        Folder = Path.Combine(Path.GetTempPath(), "liquid-basic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    /// <summary>
    /// Runs the BASIC program, whose last act is to write "END" as the last line of the file
    /// named out, and gives that file's lines (the interpreter ends them with a CR).
    /// </summary>
    public string[] Run(string name, string program, string output = "out.txt", int seconds = 60) {
        string source = Path.Combine(Folder, name + ".bas");
        string result = Path.Combine(Folder, name + "-" + output);
        File.WriteAllText(source, program.Replace("{out}", result).Replace("{folder}", Folder));
        var start = new ProcessStartInfo("mono", "\"" + Exe + "\" \"" + source + "\"") { UseShellExecute = false };
        using(var process = Process.Start(start)) {
            try {
                for(int i = 0; i < seconds * 10; i++) {
                    Thread.Sleep(100);
                    if(File.Exists(result)) {
                        string[] lines = File.ReadAllText(result).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        if(lines.Length > 0 && lines[lines.Length - 1] == "END") {
                            return lines;
                        }
                    }
                    Assert.False(process.HasExited, "the program ended before its BASIC program did");
                }
                throw new TimeoutException(name + " did not finish");
            } finally {
                if(!process.HasExited) {
                    process.Kill();
                }
            }
        }
    }
}
