/*
 * Compiles Liquid sources in process with LiquidCompiler, then starts LiquidHost.exe under mono to
 * run the program, capture its screen or play a named scenario. It gives back the text of the file
 * that child process writes. compile points the compiler at the test's Assets folder before each
 * compile. host polls for the output file and kills the child however the wait ends.
 * VirtualMachineTests runs small console and applet programs and compares the one line each
 * writes, and SprocketsTests compares the lines of host scenarios.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

/// <summary>
/// Compiles a Liquid program with the compiler and launches it in the program's Home sandbox
/// (tests/LiquidHost starts the program as its Main does and launches it as the SandBar's Launch
/// does); the program shows what it did in the file it writes.
/// </summary>
public static class LiquidPrograms {
    /// <summary>
    /// Resolved from the test assembly's own folder, so the tests must run from their build output
    /// for this relative path to reach LiquidHost's Debug build.
    /// </summary>
    private static readonly string hostPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../LiquidHost/bin/Debug/net48/LiquidHost.exe"));

    public static string Run(LiquidBasic basic, string name, string source, int seconds = 60) {
        // The output file sits in the fixture's folder, named after the test. {out} is replaced
        // before compiling, so the program writes to exactly this path.
        string output = Path.Combine(basic.Folder, name + ".txt");
        string program = compile(basic, name, source.Replace("{out}", output));
        // Not required: if the program never writes its file, this gives null, and the caller's
        // Assert.Equal fails on that null.
        return host("\"" + program + "\"", output, seconds, "the Liquid program", false);
    }

    /// <summary>
    /// Compiles a Liquid program (an app, glapp, applet or widget), launches it as Run does and
    /// gives the window's pixels 90 frames later: a row per line, top row first, hex RGB.
    /// </summary>
    public static string[] Screen(LiquidBasic basic, string name, string source, int seconds = 60) {
        // The screen file's path goes to the host as a second argument after the program's path.
        string screen = Path.Combine(basic.Folder, name + "-screen.txt");
        // The trailing newline is trimmed before splitting, so the rows hold no empty last entry.
        return host("\"" + compile(basic, name, source) + "\" \"" + screen + "\"", screen, seconds, name + "'s screen", true).TrimEnd('\n').Split('\n');
    }

    /// <summary>
    /// Runs a scenario of tests/LiquidHost in the program's window and gives the lines it wrote.
    /// </summary>
    public static string[] Scenario(string name, int seconds = 60) {
        // The GUID makes each run's file new, so a file left by an earlier run is never mistaken
        // for this run's result. It lives in the temp folder because Scenario takes no fixture.
        string output = Path.Combine(Path.GetTempPath(), "liquid-" + name + "-" + Guid.NewGuid().ToString("N") + ".txt");
        string lines = host(name + " \"" + output + "\"", output, seconds, name, true);
        // Read into memory first, so the file can go before the lines are split.
        File.Delete(output);
        return lines.TrimEnd('\n').Split('\n');
    }

    private static string compile(LiquidBasic basic, string name, string source) {
        // the test runner's application base has no closing separator, which a program's has
        typeof(LiquidCompiler.Program).GetField("assetsPath", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/Assets/");
        // The source is written as a .ldc file in the fixture's folder. The compiler writes its
        // program beside that file.
        string path = Path.Combine(basic.Folder, name + ".ldc");
        File.WriteAllText(path, source);
        var result = LiquidCompiler.Program.Compile(path, true, false, false);
        // A failed compile stops the test here, with the compiler's message and the line of the
        // failing token.
        Assert.True(result.Success, result.ExceptionMessage + " at line " + result.TokenLineNumber);
        // OutputFile is a bare file name, so it is joined to the folder the source was written in.
        return Path.Combine(basic.Folder, result.OutputFile);
    }

    // Starts the host with the arguments and gives the text of the output file once it is there
    // (required, or null when it does not come).
    private static string host(string arguments, string output, int seconds, string what, bool required) {
        // Runs the host under mono, with the quoted host path first and then the caller's already
        // quoted arguments.
        using(var process = Process.Start(new ProcessStartInfo("mono", "\"" + hostPath + "\" " + arguments) { UseShellExecute = false })) {
            try {
                // Polls every 100 ms for up to seconds*10 tries, and stops as soon as the output
                // file appears.
                for(int i = 0; i < seconds * 10 && !File.Exists(output); i++) {
                    Thread.Sleep(100);
                    // A child that exits before writing its file fails the test at once, rather
                    // than after the whole timeout.
                    Assert.False(process.HasExited, "the program ended before " + what + " did");
                }
                Assert.True(!required || File.Exists(output), what + " did not finish");
                // The file can exist before its writer has finished. The 200 ms pause gives it
                // time to complete before it is read.
                Thread.Sleep(200);
                return File.Exists(output) ? File.ReadAllText(output) : null;
            } finally {
                // Killing in finally stops a child still running, such as a program looping on
                // Evolve. This happens on success, on a failed assert and on timeout.
                if(!process.HasExited) {
                    process.Kill();
                }
            }
        }
    }
}

[Collection("program")]
public class SprocketsTests {
    [Fact]
    public void OrthoFillsAndLinksARectangleInAFramebuffer() {
        Assert.Equal(new[] { "#FF0000FF #FF0000FF #000000FF", "77 3", "0" }, LiquidPrograms.Scenario("OrthoDrawing"));
    }

    [Fact]
    public void AnImageIsSavedAndLoadedBackAndAFontsGlyphsAreMeasured() {
        Assert.Equal(new[] { "True 2x2 #FF0000FF #00FF00FF #0000FF80 #FFFFFFFF", "True True True True" }, LiquidPrograms.Scenario("ImagesAndFonts"));
    }

    [Fact]
    public void AModifierKeyStaysDownWhileItIsHeld() {
        Assert.Equal(new[] { "True", "False" }, LiquidPrograms.Scenario("ControlHeld"));
    }
}

[Collection("program")]
public class VirtualMachineTests {
    private readonly LiquidBasic basic;

    public VirtualMachineTests(LiquidBasic basic) {
        this.basic = basic;
    }

    [Fact]
    public void AConsoleProgramRunsToItsEnd() {
        // Trace: Add is called with 7, 14 and 21, so Count is 42 and s becomes "42". The for loop
        // leaves i at 4, and the while brings it down to 1, so " 3" is appended.
        Assert.Equal("42 3", LiquidPrograms.Run(basic, "console", @"console ""Sums""

class Counter
{
    public int Count;

    public method Add(int n)
    {
        Count = Count + n;
    }
}

main
{
    int x, i;
    string s;
    Counter c;
    c = new Counter();
    x = 0;
    for (i = 1; i <= 3; i++)
    {
        c.Add(i * 7);
    }
    s = ""no"";
    if (c.Count == 42)
    {
        s = ""42"";
    }
    while (i > 1) i -= 1;
    s += "" "";
    if (i == 1) s += ""3"";
    Print(s);
    WriteTextFile(""{out}"", s);
}
"));
    }

    [Fact]
    public void ANestedShortCircuitSkipsItsWholeRightOperand() {
        // a is false, so a && (...) is F. b is true, so b || (...) is T. Each of the three passes
        // adds "FT", and n sums i*4 for i = 0..2: 0+4+8 = 12.
        Assert.Equal("FTFTFT 12", LiquidPrograms.Run(basic, "shortcircuit", @"console ""Logic""

main
{
    bool a, b, c, r;
    int i, n;
    string s;
    a = false;
    b = true;
    c = true;
    s = """";
    n = 0;
    for (i = 0; i < 3; i++)
    {
        r = a && (b && c);
        if (r) s += ""T""; else s += ""F"";
        r = b || (a || c);
        if (r) s += ""T""; else s += ""F"";
        n = n + i * 4;
    }
    WriteTextFile(""{out}"", s + "" "" + (n as string));
}
"));
    }

    [Fact]
    public void AnEmptyFoldersFileListIsAnEmptyList() {
        // A real but empty folder, so GetFileList must return a list with no entries and the
        // foreach counts 0.
        string empty = Path.Combine(basic.Folder, "empty");
        Directory.CreateDirectory(empty);
        Assert.Equal("0", LiquidPrograms.Run(basic, "nofiles", @"console ""Files""

main
{
    List<string> files;
    int n;
    files = GetFileList(""" + empty + @""");
    n = 0;
    foreach (var f in files)
    {
        n++;
    }
    WriteTextFile(""{out}"", n as string);
}
"));
    }

    [Fact]
    public void AProgramDrawsIntoABitmap() {
        // Peek takes a flat index y*64+x. 15*64+15 is pixel (15,15), inside the 8..23 square, and
        // 40*64+40 is (40,40), outside it.
        Assert.Equal("red", LiquidPrograms.Run(basic, "bitmap", @"console ""Drawing""

main
{
    Bitmap b;
    b = new Bitmap(64, 64);
    b.Ink(#FF0000);
    b.RectangleFill(8, 8, 23, 23);
    if (b.Peek(15 * 64 + 15) == #FF0000 && b.Peek(40 * 64 + 40) != #FF0000)
    {
        WriteTextFile(""{out}"", ""red"");
    }
    else
    {
        WriteTextFile(""{out}"", ""not red"");
    }
}
"));
    }

    [Fact]
    public void ATextsLinesAreEnumeratedAsAnArray() {
        // The third line is written without a line ending, yet GetLines must still give it as the
        // third element.
        Assert.Equal("one|two|three|", LiquidPrograms.Run(basic, "lines", @"console ""Lines""

main
{
    Text t;
    string all;
    t = new Text();
    t.WriteLine(""one"");
    t.WriteLine(""two"");
    t.Write(""three"");
    all = """";
    foreach (var line in t.GetLines())
    {
        all += line + ""|"";
    }
    WriteTextFile(""{out}"", all);
}
"));
    }

    [Fact]
    public void AnAppletUsesADatabase() {
        // Both scalars come back as strings and are joined with a space: the row count, 2, and the
        // name of id 2, "two".
        Assert.Equal("2 two", LiquidPrograms.Run(basic, "database", @"applet ""Store""

main
{
    Database db;
    string s;
    db = new Database();
    db.ExecuteCommand(""CREATE TABLE t (id INTEGER, name TEXT)"");
    db.ExecuteCommand(""INSERT INTO t VALUES (1, 'one')"");
    db.ExecuteCommand(""INSERT INTO t VALUES (2, 'two')"");
    s = db.ExecuteScalar(""SELECT COUNT(*) FROM t"") + "" "" + db.ExecuteScalar(""SELECT name FROM t WHERE id = 2"");
    WriteTextFile(""{out}"", s);
}
"));
    }

    [Fact]
    public void AnAppletsFormHoldsItsControlsState() {
        // The expected 3 from the third Add ties its return value to the item's position counted
        // from 1. The checkbox state and the field text must read back what was set.
        Assert.Equal("on typed 3", LiquidPrograms.Run(basic, "form", @"applet ""Controls"" (autoopen: 0)

class DemoForm extends Form
{
    public Checkbox check;
    public TextField field;
    public ListView list;

    public method Constructor(int width, int height) : base(width, height)
    {
        check = AddCheckbox(160, 30, ""Check me"");
        field = AddTextField(300, 26, ""Type here"");
        list = AddListView(300, 120);
    }
}

main
{
    string s;
    int last;
    var form = new DemoForm(480, 340);
    var window = new Window(""Controls"", form);
    window.Open();
    form.check.Toggle();
    form.field.SetText(""typed"");
    form.list.Add(""Apple"");
    form.list.Add(""Banana"");
    last = form.list.Add(""Cherry"");
    s = ""off"";
    if (form.check.GetState()) s = ""on"";
    WriteTextFile(""{out}"", s + "" "" + form.field.GetText() + "" "" + (last as string));
}
"));
    }
}
