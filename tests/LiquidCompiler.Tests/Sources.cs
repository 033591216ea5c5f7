using System;
using System.IO;
using System.Reflection;
using LiquidCompiler;
using LiquidCompiler.Echoes;
using Xunit;

// The compiler works in the user's Documents folders and changes the current directory, so every
// compiler test runs in one collection, one at a time.
[CollectionDefinition("compiler")]
public class CompilerCollection : ICollectionFixture<Sources> { }

public class Sources {
    public readonly string Folder;

    public Sources() {
        // no message box may wait for a click during a test run
        Environment.SetEnvironmentVariable("DISPLAY", null);
        // the test runner's application base has no closing separator, which a program's has
        typeof(LiquidCompiler.Program).GetField("assetsPath", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/Assets/");
        string studio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Liquid", "Studio 3");
        Directory.CreateDirectory(Path.Combine(studio, "Temp"));
        Directory.CreateDirectory(Path.Combine(studio, "User", "Includes"));
        Folder = Path.Combine(Path.GetTempPath(), "liquid-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
    }

    public string Write(string name, string text, string folder = null) {
        string path = Path.Combine(folder ?? Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public CompilerResults Compile(string name, string text) {
        return LiquidCompiler.Program.Compile(Write(name, text), true, false, false);
    }

    // a console program whose main holds the given statements
    public CompilerResults CompileMain(string name, string statements, string header = "console \"Test\"") {
        return Compile(name, header + "\n\nmain\n{\n" + statements + "\n}\n");
    }

    public static string TempFile(string name) {
        return Path.Combine(LiquidCompiler.Program.LiquidTempPath.Replace('\\', '/'), name);
    }
}
