using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using WinForms = System.Windows.Forms;
using BrivoZo;
using BrivoZo.Liquid;
using static Scenarios;

// The apps' scenarios (tests/BrivoZo.Tests/AppTests.Shell.cs); their steps are in ShellApps.
public static partial class Scenarios {
    public static IEnumerable<string> ProcessManagerLists() => ShellApps.ProcessManagerLists();
    public static IEnumerable<string> ShellWork() => ShellApps.ShellWork();
    public static IEnumerable<string> ShellParsing() => ShellApps.ShellParsing();
    public static IEnumerable<string> MonitorWatches() => ShellApps.MonitorWatches();
    public static IEnumerable<string> CreatorUndo() => ShellApps.CreatorUndo();
    public static IEnumerable<string> CreatorSolution() => ShellApps.CreatorSolution();
    public static IEnumerable<string> ShellWaitKey() => ShellApps.ShellWaitKey();
    public static IEnumerable<string> ShellBasic() => ShellApps.ShellBasic();
}

/// <summary>
/// The liquidOS apps opened as the SandBar and the Shell open them, driven by the keys and clicks
/// the program's input path delivers (Exec.KeyDown/KeyUp, a "clicked" message to what the pointer
/// picked), showing what they show.
/// </summary>
internal static class ShellApps {
    // A click on one of the SandBar's buttons, as Exec.MouseUp sends it to the toolbar picked (the
    // button is the toolbar's region).
    private static void clickSandBar(string toolBar, int region) {
        var sandBar = Program.RenderEngine.ActualSandbox.Compositor.SandBar;
        var bar = field<BrivoZo.Liquid.Object>(sandBar, toolBar);
        bar.Process.SendMessage(bar, "clicked", region.ToString());
    }

    // A click on a control, as Exec.MouseUp sends it to the control picked.
    private static void click(BrivoZo.Liquid.Object control) {
        control.Process.SendMessage(control, "clicked", "0");
    }

    private static Thread answerer;

    // The message boxes the program shows (the compiler's result, a load error) answered OK, as
    // their user answers them.
    private static void answerMessageBoxes() {
        if(answerer != null) {
            return;
        }
        var boxType = typeof(WinForms.MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);
        answerer = new Thread(() => {
            var answered = new HashSet<WinForms.Form>();
            while(true) {
                Thread.Sleep(50);
                WinForms.Form[] forms;
                try {
                    forms = WinForms.Application.OpenForms.Cast<WinForms.Form>().ToArray();
                } catch(InvalidOperationException) {
                    continue;
                }
                foreach(var form in forms.Where(f => f.GetType() == boxType && f.IsHandleCreated && f.Visible && answered.Add(f))) {
                    form.BeginInvoke(new Action(() => form.DialogResult = WinForms.DialogResult.OK));
                }
            }
        }) { IsBackground = true };
        answerer.Start();
    }

    private static IEnumerable<string> until(Func<bool> done, string what, int frames = 900) {
        for(int i = 0; i < frames && !done(); i++) {
            yield return null;
        }
        if(!done()) {
            yield return "timed out waiting for " + what;
        }
    }

    private static string documents(params string[] parts) {
        string path = Path.Combine(new[] { studio }.Concat(parts).ToArray());
        Directory.CreateDirectory(path);
        return path;
    }

    private static List<string> shellLines(ShellView view) {
        var lines = field<ShellBuffer>(view, "shellBuffer").Lines;
        var texts = new List<string>();
        for(int i = 0; i < lines.Count; i++) {
            texts.Add(lines[i].Text.TrimEnd());
        }
        return texts;
    }

    private static IEnumerable<string> tree(TreeView.TreeNode node, string indent = "") {
        if(node == null) {
            yield break;
        }
        yield return indent + node.Caption;
        foreach(var child in node.Nodes ?? new List<TreeView.TreeNode>()) {
            foreach(string line in tree(child, indent + "  ")) {
                yield return line;
            }
        }
    }

    private static ShellView shell;

    // The Shell from the SandBar's Shell button, at its prompt.
    private static IEnumerable<string> openShell() {
        answerMessageBoxes();
        var sandbox = Program.Exec.Home;
        var before = sandbox.Focus;
        clickSandBar("leftToolBar", 105);
        foreach(var s in until(() => sandbox.Focus is ShellView && sandbox.Focus != before, "the Shell")) yield return s;
        shell = (ShellView)sandbox.Focus;
        foreach(var s in until(() => shell.State == 1, "the prompt")) yield return s;
    }

    // A line typed at the Shell's prompt, and what it printed up to its next prompt.
    private static IEnumerable<string> command(string line) {
        int start = shellLines(shell).Count, entered = shell.History.Count;
        type(line + "\n");
        foreach(var s in until(() => shell.History.Count > entered && shell.State == 1, line)) yield return s;
        var lines = shellLines(shell);
        yield return "> " + line;
        foreach(string text in lines.Skip(start).Take(lines.Count - start - 1)) {
            if(text != "") {
                yield return text;
            }
        }
    }

    // The Process Manager from the Shell's pm: the processes it lists, and a Shell opened and quit.
    public static IEnumerable<string> ProcessManagerLists() {
        foreach(var s in openShell()) yield return s;
        var sandbox = Program.Exec.Home;
        foreach(var s in command("pm")) yield return s;
        var view = field<ProcessManagerView>(sandbox.Root.ProcessManager, "processManagerView");
        foreach(var s in until(() => tree(view.RootNode).Last().Trim() == "ProcessManager", "the list")) yield return s;
        foreach(var s in tree(view.RootNode)) yield return s;
        Func<int> shells = () => tree(view.RootNode).Count(line => line.Trim() == "Shell");
        foreach(var s in openShell()) yield return s;
        foreach(var s in until(() => shells() == 2, "the Shell to be listed")) yield return s;
        yield return "Shells listed: " + shells();
        type("quit\n");
        foreach(var s in until(() => shells() == 1, "the Shell to go from the list")) yield return s;
        yield return "Shells listed: " + shells();
    }

    private static void helloCommand() {
        string commands = documents("Commands");
        File.WriteAllText(Path.Combine(commands, "hello.ldc"), "process \"Hello\"\n\nmain\n{\n    TextWriter w;\n    w = new TextWriter(StandardOutput());\n    w.WriteLine(\"Hello from a program\");\n}\n");
        File.WriteAllText(Path.Combine(commands, "bad.ldc"), "process \"Bad\"\n\nmain\n{\n    int x;\n    x = ;\n}\n");
        foreach(string old in Directory.GetFiles(commands, "*.ldx")) {
            File.Delete(old);
        }
    }

    // The Shell's commands at work: a program compiled and run by name, the folder listed, a file
    // association registered, the lines typed recalled.
    public static IEnumerable<string> ShellWork() {
        helloCommand();
        foreach(var s in openShell()) yield return s;
        foreach(string line in new[] { "cd Commands", "compile hello.ldc", "compile bad.ldc", "hello", "dir", "cd..", "cd", "fa set .note Notepad.ldx", "fa get 0", "history" }) {
            foreach(var s in command(line)) yield return s;
        }
    }

    // How the Shell reads what is typed: commands in any case and spacing, a quoted parameter,
    // pipes, and what it says to lines it can't take.
    public static IEnumerable<string> ShellParsing() {
        helloCommand();
        LiquidCompiler.Program.Compile(Path.Combine(documents("Commands"), "hello.ldc"), true, false, false);
        foreach(var s in openShell()) yield return s;
        foreach(string line in new[] { "  VERSION ", "foo", "cd nowhere", "cd \"Commands\"", "$", "fa get 99", "fa set txt", "hello \"a|b\"", "hello |", "hello | foo", "bad.ldc" }) {
            foreach(var s in command(line)) yield return s;
        }
        // The same source run as Launch runs the file its dialog gives.
        var root = Program.Exec.Home.Root;
        yield return (root.LoadAndRun(Path.Combine(documents("Commands"), "bad.ldc"), "") == null) + " " + root.LoadError.Split('\n')[0];
    }

    // A Monitor opened with the Shell's monitor on the Shell itself (its window title gives its
    // number), refused for other numbers, and closed with the process it watches.
    public static IEnumerable<string> MonitorWatches() {
        foreach(var s in openShell()) yield return s;
        var sandbox = Program.Exec.Home;
        string title = field<Window>(shell.Process, "window").Title;
        yield return title;
        string id = title.Split(' ')[1];
        foreach(string line in new[] { "monitor 1", "monitor 0", "monitor " + id }) {
            foreach(var s in command(line)) yield return s;
        }
        var monitor = sandbox.Processes.OfType<BrivoZo.Liquid.Monitor>().Single();
        var view = field<MonitorView>(monitor, "monitorView");
        yield return field<Window>(monitor, "window").Title + " of " + field<Process>(view, "debugProcess").Name + " " + field<Process>(view, "debugProcess").ThisId;
        type("quit\n");
        foreach(var s in until(() => !sandbox.Processes.Any(p => p is BrivoZo.Liquid.Monitor), "the Monitor to close")) yield return s;
        yield return "monitors left: " + sandbox.Processes.OfType<BrivoZo.Liquid.Monitor>().Count();
    }

    // The Shell's basic opens a second interpreter in a captioned window on the screen below the
    // SandBar, at its prompt and with the keyboard: a line typed runs in it.
    public static IEnumerable<string> ShellBasic() {
        foreach(var s in openShell()) yield return s;
        foreach(var s in command("basic")) yield return s;
        var basic = Program.Exec.Home.Processes.OfType<BasicInterpreter>().Last(b => b != Program.Exec.BasicInterpreter);
        var window = field<Window>(basic, "window");
        yield return window.Title.Split(' ')[0] + " " + (window.GetAttribute("x-position").CastToInt() - window.WindowWidth / 2) + ","
            + (window.GetAttribute("y-position").CastToInt() - window.WindowHeight / 2) + " " + window.WindowWidth + "x" + window.WindowHeight;
        var map = field<BasicView>(basic, "basicView").TextMap;
        Func<IEnumerable<string>> rows = () => classesRows(map).SkipWhile(row => row != "Ready.").Where(row => row != "");
        type("print 6*7\n");
        foreach(var s in until(() => rows().Contains("42"), "the line to run")) yield return s;
        yield return string.Join("|", rows());
    }

    // A console program run by name from the Shell gets the key typed while it waits in WaitKey,
    // then the whole line typed into InputLine, Enter pressed with the cursor moved back into it.
    public static IEnumerable<string> ShellWaitKey() {
        string output = Path.Combine(Path.GetTempPath(), "liquid-key-" + Guid.NewGuid().ToString("N") + ".txt");
        string source = Path.Combine(documents("Tools"), "key.ldc");
        File.WriteAllText(source, "console \"Key\"\n\nmain\n{\n    int k;\n    string s;\n    k = WaitKey();\n    s = InputLine();\n    WriteTextFile(\"" + output + "\", (k as string) + \"|\" + s);\n}\n");
        LiquidCompiler.Program.Compile(source, true, false, false);
        foreach(var s in openShell()) yield return s;
        type("key\n");
        foreach(var s in until(() => Program.Exec.Home.Processes.OfType<BrivoZo.Liquid.Console>().Any(c => field<ConsoleView>(c, "consoleView").State == -1), "WaitKey")) yield return s;
        type("k");
        foreach(var s in until(() => Program.Exec.Home.Processes.OfType<BrivoZo.Liquid.Console>().Any(c => field<ConsoleView>(c, "consoleView").State == 1), "InputLine")) yield return s;
        type("abc");
        key((int)BrivoZo.LiquidKey.Left);
        type("\n");
        foreach(var s in until(() => File.Exists(output), "the key and the line")) yield return s;
        yield return File.ReadAllText(output);
    }

    private static IEnumerable<string> output(Text text, int from) {
        return text.GetLines().Skip(from).Select(line => line.TrimEnd()).Where(line => line != "" && !line.StartsWith("---"));
    }

    private static Creator creator;
    private static CodeEditor editor;

    // Creator from the SandBar's Creator button, a new solution made from its start form.
    private static IEnumerable<string> newSolution(string name) {
        answerMessageBoxes();
        documents("Templates", "Creator");
        string folder = documents("User", "Solutions");
        if(Directory.Exists(Path.Combine(folder, name))) {
            Directory.Delete(Path.Combine(folder, name), true);
        }
        clickSandBar("rightToolBar", 103);
        foreach(var s in until(() => Program.RenderEngine.ActualSandbox.Name == "Creator", "the Creator sandbox")) yield return s;
        var sandbox = Program.RenderEngine.ActualSandbox;
        foreach(var s in until(() => (creator = sandbox.Processes.OfType<Creator>().FirstOrDefault()) != null && field<Form>(creator, "form") != null, "the start form")) yield return s;
        click(field<Form>(creator, "form").Get("startButton1"));
        foreach(var s in until(() => sandbox.Focus is TextField, "the new solution form")) yield return s;
        type(new string((char)LiquidKey.Backspace, ((TextField)sandbox.Focus).GetText().Length) + name + "\n");
        foreach(var s in until(() => sandbox.Focus is CodeEditor, "the editor")) yield return s;
        editor = (CodeEditor)sandbox.Focus;
    }

    // Frames until the editor's process has taken the keys sent to it.
    private static IEnumerable<string> taken() {
        return until(() => editor.Process.MessageQueue.Count == 0, "the keys to be taken");
    }

    private static string contents() {
        return field<Code>(editor, "code").GetContents().Replace("\n", "|");
    }

    // Edits undone with Ctrl+Z and redone with Ctrl+Y in Creator's code editor.
    public static IEnumerable<string> CreatorUndo() {
        foreach(var s in newSolution("Undo")) yield return s;
        type("int a;\nint b;");
        foreach(var s in taken()) yield return s;
        yield return contents();
        foreach(string keys in new[] { "^z", "^z", "^y", "\b", "^z", "^y", "x", "^y" }) {
            control(keys[0] == '^');
            type(keys.TrimStart('^'));
            foreach(var s in taken()) yield return s;
            control(false);
            yield return keys.Replace("\b", "BS") + " " + contents();
        }
    }

    // Creator from the SandBar's Creator button: a new solution's code typed into its editor,
    // compiled with F4 (an error shown in the output view, then mended) and run with F5.
    public static IEnumerable<string> CreatorSolution() {
        foreach(var s in newSolution("Demo")) yield return s;
        var log = field<Text>(creator, "text");
        yield return log.GetLines()[0];
        yield return "editing " + Path.GetFileName(field<Document>(creator, "document").Path) + " of " + Path.GetFileName(field<Solution>(creator, "solution").Path);
        var steps = new Action[] {
            () => type("console \"Demo\"\n\nmain\n{\nint x;\nx = ;\n}\n"),
            () => {
                foreach(var move in new[] { LiquidKey.Up, LiquidKey.Up, LiquidKey.End, LiquidKey.Left }) {
                    key((int)move);
                }
                type("42");
            },
        };
        int shown = log.GetLines().Length;
        foreach(var step in steps) {
            step();
            key((int)LiquidKey.F4);
            foreach(var s in until(() => output(log, shown).Count() >= 2, "the compile")) yield return s;
            yield return contents();
            foreach(string line in output(log, shown)) yield return line;
            shown = log.GetLines().Length;
        }
        key((int)LiquidKey.F5);
        foreach(var s in until(() => output(log, shown).Count() >= 3, "the program")) yield return s;
        foreach(string line in output(log, shown)) yield return line;
    }
}
