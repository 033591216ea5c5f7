using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;
using LObject = BrivoZo.Liquid.Object;

/// <summary>
/// The liquidOS apps and tools opened as the SandBar's buttons open them and driven by their own
/// handlers: a click is what Exec.MouseDown/MouseUp send to the object under the pointer, a key
/// what Exec.KeyDown/KeyUp send to the focused object.
/// </summary>
public static partial class Scenarios {
    internal static readonly string studio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Liquid", "Studio 3");

    private static void folders(params string[] paths) {
        foreach(string path in paths) {
            Directory.CreateDirectory(Path.Combine(studio, path));
        }
    }

    private static IEnumerable<T> all<T>(Sandbox sandbox) where T : LObject {
        return sandbox.ObjectPool.GetAll().Select(id => sandbox.ObjectPool[id]).OfType<T>();
    }

    private static bool inside(LObject o, LObject ancestor) {
        for(; o != null; o = o.GetParent()) {
            if(o == ancestor) {
                return true;
            }
        }
        return false;
    }

    private static void click(LObject o, int region = 0) {
        foreach(string type in new[] { "mouseDown", "focus", "mouseUp", "clicked" }) {
            o.Process.SendMessage(o, type, region.ToString());
        }
    }

    // A button of the SandBar of the sandbox shown: left, Switcher 101, Launch 102, Shell 105;
    // right, Add 101, Project 102, Creator 103, Schema 104, Trainer 105, Dashboard 109.
    private static void sandBar(bool right, int region) {
        click(field<ToolBar>(Program.RenderEngine.ActualSandbox.Compositor.SandBar, right ? "rightToolBar" : "leftToolBar"), region);
    }

    private static IEnumerable<string> waitFor(Func<bool> done, int frames = 600) {
        for(int i = 0; i < frames && !done(); i++) {
            yield return null;
        }
    }

    private static IEnumerable<string> frames(int count) {
        return waitFor(() => false, count);
    }

    private static string nodes(TreeView.TreeNode node) {
        return node == null ? "" : node.Caption + (node.Nodes == null ? "" : "(" + string.Join(",", node.Nodes.Select(nodes)) + ")");
    }

    private static string nodes(SwitcherView.SwitcherNode node) {
        return node == null ? "" : Regex.Replace(node.Caption, @" \d+$", "") + (node.Nodes == null ? "" : "(" + string.Join(",", node.Nodes.Select(nodes)) + ")");
    }

    private static string lines(string text) {
        return string.Join("|", text.Replace("\r", "").Split('\n').Select(l => l.TrimEnd()).Where(l => l != ""));
    }

    private static string tabs(Sandbox sandbox) {
        return string.Join(",", field<TabControl>(sandbox.Processes.OfType<DocumentKit>().Single(), "tabControl").TabPages.Select(t => t.Caption));
    }

    // The open MessageBox or InputBox: its kind, title, labels and buttons.
    private static string dialog(Sandbox sandbox) {
        var window = all<Window>(sandbox).LastOrDefault(w => (w is BrivoZo.Liquid.MessageBox || w is InputBox) && !w.IsClosed);
        return window == null ? "no dialog" : window.GetType().Name + " " + window.Title + ": " + string.Join(" ", all<Label>(sandbox).Where(l => inside(l, window)).Select(l => l.Caption))
            + " [" + string.Join(" ", all<Button>(sandbox).Where(b => inside(b, window)).Select(b => b.Caption)) + "]";
    }

    // Opens a ProjectKit app from the SandBar and makes a new project named name from its start
    // form, typed in the name field and submitted with Return, as its user does.
    private static IEnumerable<string> newProject(int button, string sandboxName, string name, Action<Sandbox> opened) {
        sandBar(true, button);
        Sandbox app = null;
        foreach(var s in waitFor(() => (app = Program.Exec.Sandboxes.FirstOrDefault(x => x.Name == sandboxName)) != null && all<Button>(app).Any(b => b.Tag == "startButton1"))) yield return s;
        opened(app);
        click(all<Button>(app).First(b => b.Tag == "startButton1"));
        TextField input = null;
        foreach(var s in waitFor(() => (input = all<TextField>(app).FirstOrDefault(f => f.Tag == "newProjectInput")) != null && app.Focus == input)) yield return s;
        key((int)LiquidKey.Backspace, input.GetText().Length);
        type(name + "\n");
        foreach(var s in waitFor(() => all<TabPage>(app).Any())) yield return s;
        foreach(var s in frames(5)) yield return s;
    }

    // Schema: a new warehouse; SQL typed in the DatabaseView's editor and run with F5 makes a
    // table the WarehouseExplorer lists, a select shows its rows, and bad SQL shows its message.
    public static IEnumerable<string> SchemaWarehouse() {
        folders("Templates/Schema/Starter", "User/Warehouses");
        Sandbox schema = null;
        foreach(var s in newProject(104, "Schema", "w" + Guid.NewGuid().ToString("N").Substring(0, 8), app => schema = app)) yield return s;
        var view = all<DatabaseView>(schema).Single();
        var tree = all<WarehouseExplorer>(schema).Single().TreeView;
        click(view.CodeEditor);
        foreach(var s in frames(2)) yield return s;
        foreach(string sql in new[] {
            "CREATE TABLE fruit (id INTEGER, name TEXT);\nINSERT INTO fruit VALUES (1, 'apple');\nINSERT INTO fruit VALUES (2, 'pear');",
            "select * from fruit order by id",
            "select * from vegetables" }) {
            // the editor emptied, the SQL typed and run; what the tree and the output pane show
            Func<string> shown = () => nodes(tree.RootNode) + " | " + lines(view.TextView.Text.GetContents());
            string before = shown();
            key((int)LiquidKey.Backspace, view.CodeEditor.Text.GetContents().Length);
            key((int)LiquidKey.Delete, view.CodeEditor.Text.GetContents().Length);
            type(sql);
            key((int)LiquidKey.F5);
            foreach(var s in waitFor(() => shown() != before && !view.IsBusy)) yield return s;
            foreach(var s in frames(2)) yield return s;
            yield return shown();
        }
    }

    // ProjectApp: a new project's file written and read back into its tabs and explorer (which
    // lists the folder's files in the folder's order); a document made through the explorer's
    // Create button and its InputBox; the Back button's MessageBox answered Yes saves the project
    // and goes back to the start form.
    public static IEnumerable<string> ProjectAppProject() {
        folders("User/Projects");
        string name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string file = Path.Combine(studio, "User", "Projects", name, name + ".project");
        Sandbox app = null;
        foreach(var s in newProject(102, "ProjectApp", name, opened => app = opened)) yield return s;
        var explorer = all<ProjectExplorer>(app).Single();
        Func<string> state = () => (lines(File.ReadAllText(file)) + " | " + tabs(app) + " | " + explorer.TreeView.RootNode.Caption + "(" + string.Join(",", explorer.TreeView.RootNode.Nodes.Select(n => n.Caption).OrderBy(c => c, StringComparer.Ordinal)) + ")").Replace(name, "NAME");
        yield return state();

        click(field<ToolBar>(explorer, "leftToolBar"), 101);
        foreach(var s in waitFor(() => all<InputBox>(app).Any(b => !b.IsClosed) && app.Focus is TextField)) yield return s;
        yield return dialog(app);
        key((int)LiquidKey.Backspace, ((TextField)app.Focus).GetText().Length);
        type("notes\n");
        foreach(var s in waitFor(() => all<TabPage>(app).Count() == 2)) yield return s;
        foreach(var s in frames(2)) yield return s;
        yield return state();

        click(field<ToolBar>(app.Processes.OfType<ProjectApp>().Single(), "toolBar"), 500);
        foreach(var s in frames(5)) yield return s;
        yield return dialog(app);
        click(all<Button>(app).Last(b => b.Caption == "Yes"));
        foreach(var s in waitFor(() => all<Button>(app).Any(b => b.Tag == "startButton1"))) yield return s;
        yield return lines(File.ReadAllText(file)).Replace(name, "NAME") + " | " + string.Join(",", all<Button>(app).Select(b => b.Caption).OrderBy(c => c, StringComparer.Ordinal));
    }

    // ProjectApp's toolbar below its menu bar: its first button (Back), clicked where it shows
    // through the program's mouse handlers once the pointer is seen over it, shows Back's MessageBox.
    public static IEnumerable<string> ProjectAppToolBarClicked() {
        folders("User/Projects");
        Sandbox app = null;
        foreach(var s in newProject(102, "ProjectApp", "t" + Guid.NewGuid().ToString("N").Substring(0, 8), opened => app = opened)) yield return s;
        Program.Exec.MouseMove(12, Program.Header + 48);
        foreach(var s in waitFor(() => app.MouseHoverRegion == 500)) yield return s;
        foreach(var s in click(12, Program.Header + 48)) yield return s;
        foreach(var s in waitFor(() => dialog(app).Contains("Yes"))) yield return s;
        yield return dialog(app).Split('[')[0];
    }

    // Trainer: its start form, and a new model made from a template.
    public static IEnumerable<string> TrainerModel() {
        folders("Templates/Trainer/Regression", "User/Models");
        string name = "m" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string buttons = "";
        Sandbox app = null;
        foreach(var s in newProject(105, "Trainer", name, opened => {
            app = opened;
            buttons = string.Join(",", all<Button>(app).Select(b => b.Caption).OrderBy(c => c, StringComparer.Ordinal));
        })) yield return s;
        yield return buttons;
        yield return lines(File.ReadAllText(Path.Combine(studio, "User", "Models", name, name + ".model"))).Replace(name, "NAME") + " | " + tabs(app);
    }

    // The SandBar's Add opens a Bench in a new sandbox; the Dashboard toggle shows an item per
    // sandbox, and a click on an item goes to its sandbox.
    public static IEnumerable<string> BenchAndDashboard() {
        sandBar(true, 101);
        Sandbox bench = null;
        foreach(var s in waitFor(() => (bench = Program.Exec.Sandboxes.FirstOrDefault(x => x.Name == "Sandbox")) != null && Program.RenderEngine.ActiveSandbox == bench)) yield return s;
        yield return string.Join(",", bench.Processes.OfType<Bench>().Select(p => p.Name)) + " " + string.Join(",", all<Button>(bench).Select(b => b.Caption));
        sandBar(true, 109);
        foreach(var s in waitFor(() => all<DashboardItem>(Program.Exec.Admin).Count() == 2)) yield return s;
        var items = all<DashboardItem>(Program.Exec.Admin).ToList();
        yield return Program.RenderEngine.IsDashboardActive + " " + string.Join(",", items.Select(i => i.Monitor.Name));
        click(items.Single(i => i.Monitor == Program.Exec.Home));
        foreach(var s in waitFor(() => !Program.RenderEngine.IsDashboardActive)) yield return s;
        yield return Program.RenderEngine.IsDashboardActive + " " + Program.RenderEngine.ActiveSandbox.Name;
    }

    // The SandBar's Switcher toggle shows the SwitcherView, which lists the sandbox's windows as
    // they open; a click on a row brings its window to the front.
    public static IEnumerable<string> SwitcherLists() {
        var compositor = Program.Exec.Home.Compositor;
        var switcher = compositor.Switcher;
        sandBar(false, 101);
        foreach(var s in waitFor(() => switcher.IsVisible)) yield return s;
        yield return switcher.IsVisible + " " + nodes(switcher.SwitcherView.RootNode);
        sandBar(false, 105);
        foreach(var s in waitFor(() => switcher.SwitcherView.RootNode.Nodes.Count == 2 && switcher.SwitcherView.RootNode.Nodes[0].Region != 0)) yield return s;
        yield return nodes(switcher.SwitcherView.RootNode) + " " + Regex.Replace(compositor.ActiveWindowKit.Title, @" \d+$", "");
        click(switcher.SwitcherView, switcher.SwitcherView.RootNode.Nodes[0].Region);
        foreach(var s in frames(3)) yield return s;
        yield return Regex.Replace(compositor.ActiveWindowKit.Title, @" \d+$", "");
    }

    // A Liquid program's source, compiled and launched in the Home sandbox as Launch does with the
    // file its dialog gives.
    private static Process launch(string folder, string name, string source) {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name + ".ldc");
        File.WriteAllText(path, source);
        return Program.Exec.Home.Root.LoadAndRun(path, "");
    }

    // A Liquid applet's FilePicker lists a folder; a click on a file shows what it is, and Return
    // closes the picker with the path the applet reads.
    public static IEnumerable<string> FilePickerPicks() {
        string folder = Path.Combine(Path.GetTempPath(), "liquid-picker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "b.txt"), "one\ntwo\n");
        File.WriteAllText(Path.Combine(folder, "a.bas"), "PRINT 1\n");
        string output = Path.Combine(folder, "picked.txt");
        var home = Program.Exec.Home;
        launch(folder, "picker", @"applet ""Picker""

main
{
    var picker = new FilePicker(""Pick a file"", """ + folder + @""", ""Open"");
    picker.Open();
    while (!picker.IsClosed())
    {
        Update();
    }
    WriteTextFile(""" + output + @""", picker.GetPath() + "" "" + (picker.GetReturnValue() as string));
}
");
        FilePicker picker = null;
        foreach(var s in waitFor(() => (picker = all<FilePicker>(home).FirstOrDefault()) != null)) yield return s;
        var list = all<ListView>(home).Single(l => inside(l, picker));
        foreach(var s in waitFor(() => list.ListItems.Count > 0 && list.ListItems.All(i => i.Region != 0))) yield return s;
        yield return picker.Title + ": " + string.Join(",", list.ListItems.Select(i => i.Caption));
        click(list, list.ListItems.Single(i => i.Caption == "b.txt").Region);
        foreach(var s in waitFor(() => field<TextField>(picker, "textField").GetText() != "")) yield return s;
        yield return string.Join(",", new[] { "labelFileType", "labelFileSize", "labelMetadata1", "labelMetadata2" }.Select(l => field<Label>(picker, l).Caption)) + " " + field<TextField>(picker, "textField").GetText();
        key((int)LiquidKey.Enter);
        foreach(var s in waitFor(() => File.Exists(output))) yield return s;
        foreach(var s in frames(3)) yield return s;
        yield return File.ReadAllText(output).Replace(folder, "DIR");
    }

    // A Liquid program that crashes gets the Compositor's ErrorReport with its error, the line
    // and the call stack; a double click on the report stops the program and discards it.
    public static IEnumerable<string> CrashReport() {
        string folder = Path.Combine(Path.GetTempPath(), "liquid-crash-" + Guid.NewGuid().ToString("N"));
        var compositor = Program.Exec.Home.Compositor;
        var process = launch(folder, "crash", "console \"Crash\"\n\nmain\n{\n    Text t;\n    Print(\"before\");\n    t.WriteLine(\"x\");\n}\n");
        foreach(var s in waitFor(() => compositor.ErrorReports.Count > 0)) yield return s;
        var report = compositor.ErrorReports.Single();
        yield return field<ErrorCode>(report, "errorCode") + " " + field<string>(report, "errorData") + " " + process.PCB.State;
        yield return lines(field<Text>(report, "text").GetContents());
        report.Process.SendMessage(report, "doubleClicked", "0");
        foreach(var s in frames(3)) yield return s;
        yield return compositor.ErrorReports.Count + " " + process.PCB.State;
    }
}
