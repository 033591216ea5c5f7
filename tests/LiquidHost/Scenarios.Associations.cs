using System.Collections.Generic;
using System.Linq;
using System.IO;
using BrivoZo.Liquid;

public static partial class Scenarios {
    // A .txt file launched through its association opens in the Notepad tool, compiled from the
    // program's Assets/Tools and put in Studio 3's Tools as the README deploys it.
    public static IEnumerable<string> TextFileOpensInNotepad() {
        string tools = BrivoZo.Program.LiquidPath + "Tools", source = Path.Combine(tools, "Notepad.ldc");
        string file = Path.Combine(BrivoZo.Program.LiquidPath, "User", "hello.txt");
        Directory.CreateDirectory(tools);
        File.Copy(Path.Combine(BrivoZo.Program.AssetsPath, "Tools", "Notepad.ldc"), source, true);
        yield return LiquidCompiler.Program.Compile(source, true, false, false).Success.ToString();
        File.WriteAllText(file, "first line\nsecond line");

        var home = BrivoZo.Program.Exec.Home;
        home.Root.Launch(file, "");
        for(int frame = 0; frame < 60; frame++) {
            yield return null;
        }
        for(int id = 1; id < home.ObjectPool.Capacity; id++) {
            if(home.ObjectPool[id] is TextEditor editor) {
                yield return string.Join("|", editor.Text.ToStream());
            }
        }
    }

    // Notepad saves an edit typed in its editor when its window's close button is clicked.
    public static IEnumerable<string> NotepadSavesAnEdit() {
        foreach(var s in TextFileOpensInNotepad()) yield return s;
        var editor = all<TextEditor>(BrivoZo.Program.Exec.Home).Single();
        click(editor);
        foreach(var s in frames(2)) yield return s;
        type("new ");
        click(editor.Window, 2);
        string file = Path.Combine(BrivoZo.Program.LiquidPath, "User", "hello.txt");
        foreach(var s in waitFor(() => File.ReadAllText(file).StartsWith("new"))) yield return s;
        yield return File.ReadAllText(file).Replace("\n", "|");
    }
    // A click in Notepad's window puts the cursor on the character under the pointer: Q typed
    // after a click on the third character of "first line" goes before it.
    public static IEnumerable<string> NotepadClickPlacesTheCursor() {
        foreach(var s in TextFileOpensInNotepad()) yield return s;
        var editor = all<TextEditor>(BrivoZo.Program.Exec.Home).Single();
        var window = editor.Window;
        int left = window.GetAttribute("x-position").CastToInt() - window.WindowWidth / 2;
        int top = window.GetAttribute("y-position").CastToInt() - window.WindowHeight / 2 + Window.HEADER;
        int cell = editor.Text.GetCellWidth(0);
        foreach(var s in click(left + cell * 2 + cell / 2, top + 8)) yield return s;
        type("Q");
        foreach(var s in waitFor(() => editor.Text.GetContents().Contains("Q"))) yield return s;
        yield return string.Join("|", editor.Text.ToStream());
    }
}
