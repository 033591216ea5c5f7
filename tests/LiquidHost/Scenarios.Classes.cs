using System;
using System.Collections.Generic;
using System.Linq;
using BrivoZo;
using BrivoZo.Liquid;

/// <summary>
/// The BASIC interpreter the program boots, driven by the keys its window passes on
/// (Exec.KeyDown/KeyUp): its LIST highlighting, its EDIT editor's undo and redo, its debugger and
/// its SCAN, BLITZ and ! commands.
/// </summary>
public static partial class Scenarios {
    private static BasicView classesBasicView() {
        return field<BasicView>(Program.Exec.BasicInterpreter, "basicView");
    }

    internal static string classesRow(TextMap map, int y) {
        var row = new char[map.Columns];
        for(int x = 0; x < map.Columns; x++) {
            row[x] = (char)map.ScreenData[y * map.Columns + x];
        }
        return new string(row).TrimEnd();
    }

    // Every row of a BASIC screen, top to bottom.
    internal static IEnumerable<string> classesRows(TextMap map) {
        return Enumerable.Range(0, map.Rows).Select(y => classesRow(map, y));
    }

    // Waits (a frame at a time) until count rows of the BASIC screen start with text; gives the
    // lowest of them, or -1.
    private static IEnumerable<string> classesUntilRows(string text, int count, int[] found, int frames = 900) {
        for(int i = 0; i < frames; i++) {
            var map = classesBasicView().TextMap;
            int matches = 0;
            for(int y = map.Rows - 1; y >= 0; y--) {
                if(classesRow(map, y).StartsWith(text) && matches++ == 0) {
                    found[0] = y;
                }
            }
            if(matches >= count) {
                yield break;
            }
            yield return null;
        }
        found[0] = -1;
        yield return "no row " + text;
    }

    // A numbered line typed at the prompt and LISTed: its characters and the colour of each.
    public static IEnumerable<string> BasicLineHighlighted() {
        var row = new int[1];
        foreach(var step in classesUntilRows("Ready.", 1, row)) yield return step;
        // the line typed is shown again highlighted where it was typed, and LIST shows it below
        type("10 print \"hi\"; abs(42) ' note\n");
        foreach(var step in classesUntilRows("00010", 1, row)) yield return step;
        type("list\n");
        foreach(var step in classesUntilRows("00010", 2, row)) yield return step;
        var map = classesBasicView().TextMap;
        yield return classesRow(map, row[0]);
        var colours = new List<string>();
        for(int x = 0; x < classesRow(map, row[0]).Length; x++) {
            colours.Add(map.ColorData[row[0] * map.Columns + x].ToString("X8"));
        }
        yield return string.Join(" ", colours);
    }

    private static string classesEditorText() {
        return string.Join("|", classesBasicView().CodeEditor.Text.GetLines());
    }

    // Keys for the editor (with Ctrl held while they are handled), then the editor's text once it
    // changed: the interpreter handles its messages on its next turn.
    private static IEnumerable<string> classesEdit(string keys, bool control = false) {
        string before = classesEditorText();
        Scenarios.control(control);
        type(keys);
        for(int i = 0; i < 120 && classesEditorText() == before; i++) {
            yield return null;
        }
        Scenarios.control(false);
        yield return classesEditorText();
    }

    // EDIT opens the editor; typed keys are recorded, Ctrl+Z undoes and Ctrl+Y redoes them, and a
    // new edit after an undo leaves nothing to redo.
    public static IEnumerable<string> UndoRedoInTheBasicEditor() {
        var row = new int[1];
        foreach(var step in classesUntilRows("Ready.", 1, row)) yield return step;
        type("edit\n");
        for(int i = 0; i < 300 && !(classesBasicView().EditMode && Program.RenderEngine.ActualSandbox.Focus == classesBasicView().CodeEditor); i++) {
            yield return null;
        }
        foreach(var step in classesEdit("ab\b")) yield return step;
        foreach(var step in classesEdit("z", true)) yield return step;
        foreach(var step in classesEdit("z", true)) yield return step;
        foreach(var step in classesEdit("y", true)) yield return step;
        foreach(var step in classesEdit("c")) yield return step;
        foreach(var step in classesEdit("y", true)) yield return step;
    }

    // A line typed once the program has stopped, and the frames until a row starts with text.
    private static IEnumerable<string> classesCommand(string line, string text, int[] row) {
        foreach(var step in waitFor(() => !Program.Exec.BasicInterpreter.IsProgramRunning, 300)) yield return step;
        type(line + "\n");
        foreach(var step in classesUntilRows(text, 1, row)) yield return step;
    }

    // A row found and the row above it.
    private static string classesRows(int[] row) {
        return classesRow(classesBasicView().TextMap, row[0] - 1) + "|" + classesRow(classesBasicView().TextMap, row[0]);
    }

    // A BREAKPOINT pauses the program there with the debugger panel shown: the panel, the pause
    // and A as the statement before the breakpoint left it, 30 frames on.
    public static IEnumerable<string> BasicBreakpoint() {
        var row = new int[1];
        foreach(var step in classesUntilRows("Ready.", 1, row)) yield return step;
        foreach(var step in classesCommand("10 a = 1 : breakpoint : a = 2", "00010", row)) yield return step;
        type("run\n");
        var panel = field<BasicDebuggerView>(classesBasicView(), "basicDebuggerView");
        foreach(var step in waitFor(() => panel.IsVisible, 300)) yield return step;
        foreach(var step in frames(30)) yield return step;
        var basic = Program.Exec.BasicInterpreter;
        yield return panel.IsVisible + " " + basic.IsProgramPaused + " " + basic.Variables["a"].Value;
    }

    // SCAN lists a line's tokens, BLITZ lists the program compiled and runs it, and ! lists an
    // expression compiled and prints its value.
    public static IEnumerable<string> BasicScanBlitzBang() {
        var row = new int[1];
        foreach(var step in classesUntilRows("Ready.", 1, row)) yield return step;
        foreach(var step in classesCommand("10 print 6*7", "00010", row)) yield return step;
        foreach(var step in classesCommand("scan 10", "00004 --", row)) yield return step;
        yield return classesRows(row);
        foreach(var step in classesCommand("blitz", "42", row)) yield return step;
        yield return classesRows(row);
        // a bare ELSE's branch, an EXIT DO after a finished IF, a string comparison as a condition
        string[] lines = { "10 if a then", "11 print \"yes\"", "12 else", "13 print \"no\"", "14 end if", "15 do",
            "16 if 1 then a = 1", "17 exit do", "18 loop", "19 if \"a\" = \"a\" then print \"same\"" };
        foreach(var line in lines) {
            foreach(var step in classesCommand(line, "000" + line.Substring(0, 3) + line.Split(' ')[1].ToUpper(), row)) yield return step;
        }
        foreach(var step in classesCommand("blitz", "same", row)) yield return step;
        yield return classesRows(row);
        foreach(var step in classesCommand("! 2+3", "5", row)) yield return step;
        yield return classesRows(row);
    }

    // MOUSEX and MOUSEY give the pointer's pixel counted from the interpreter's screen: the boot
    // screen below the SandBar, then a second interpreter (the SandBar's Liquid BASIC) in its
    // window at the top of the screen, below its caption. Each answer's row.
    public static IEnumerable<string> BasicMousePosition() {
        var row = new int[1];
        foreach(var step in classesUntilRows("Ready.", 1, row)) yield return step;
        Program.Exec.MouseMove(300, Program.Header + 300);
        foreach(var step in classesCommand("print \"at\";mousex;\",\";mousey", "at", row)) yield return step;
        yield return classesRow(classesBasicView().TextMap, row[0]);
        foreach(var step in click(112, 16)) yield return step;  // the SandBar's Liquid BASIC button
        BasicInterpreter basic = null;
        Func<IEnumerable<string>> rows = () => classesRows(field<BasicView>(basic, "basicView").TextMap);
        foreach(var step in waitFor(() => (basic = Program.Exec.Home.Processes.OfType<BasicInterpreter>().LastOrDefault(b => b != Program.Exec.BasicInterpreter)) != null
            && rows().Contains("Ready."))) yield return step;
        Program.Exec.MouseMove(300, Program.Header + Window.HEADER + 300);
        type("print \"at\";mousex;\",\";mousey\n");
        foreach(var step in waitFor(() => rows().Any(r => r.StartsWith("at")))) yield return step;
        yield return rows().LastOrDefault(r => r.StartsWith("at"));
    }
}
