/*
 * Runs named scenarios through LiquidPrograms.Scenario and compares the lines each returns with
 * what the Shell, Process Manager, Monitor and Creator should print. Where part of the output
 * varies, the test takes slices with Skip and Take and sorts, trims or rewrites them before
 * comparing. The xUnit collection keeps these tests from running in parallel with the rest of the
 * program collection.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The Shell, the Process Manager, the Monitor and Creator, each opened from the SandBar (or the
// Shell) in the running program and used through its own key and click handlers
// (tests/LiquidHost/Scenarios.Apps.cs).
[Collection("program")]
public class ShellAppTests {
    [Fact]
    public void TheShellCompilesAndRunsAProgramByNameAndKeepsItsHistory() {
        var lines = LiquidPrograms.Scenario("ShellWork");
        Assert.Equal(new[] {
            "> cd Commands",
            "> compile hello.ldc", "Compiled \\hello",
            "> compile bad.ldc", "Failed to compile \\bad", "Error in file bad.ldc at line 6", "Valid operand expected",
            "> hello", "Hello from a program",
            "> dir", "DIRECTORY" }, lines.Take(11));
        // The directory listing's order isn't fixed, so the three names are sorted before
        // comparing.
        Assert.Equal(new[] { "bad.ldc", "hello.ldc", "hello.ldx" }, lines.Skip(11).Take(3).OrderBy(name => name));
        Assert.Equal(new[] { "> cd..", "> cd" }, lines.Skip(14).Take(2));
        // After cd.. the bare cd prints the current path, and only its end is checked because the
        // folder above it varies.
        Assert.EndsWith("/Liquid/Studio 3", lines[16]);
        // fa get pads its columns, so runs of spaces are collapsed to one before comparing.
        Assert.Equal(new[] {
            "> fa set .note Notepad.ldx", "FILE ASSOCIATIONS", "Registered .note",
            "> fa get 0", "FILE ASSOCIATIONS", "Extension .note", "Description", "Color 00000000", "Tool Notepad.ldx", "View widget", "Editor widget" },
            lines.Skip(17).Take(11).Select(line => Regex.Replace(line, " +", " ")));
        // History lines start with an HH:MM:SS stamp that is stripped, and the list ends with the
        // history command itself.
        Assert.Equal(new[] { "> history", "HISTORY", "cd Commands", "compile hello.ldc", "compile bad.ldc", "hello", "dir", "cd..", "cd", "fa set .note Notepad.ldx", "fa get 0", "history" },
            lines.Skip(28).Select(line => Regex.Replace(line, "^\\d\\d:\\d\\d:\\d\\d: ", "")));
    }

    [Fact]
    public void TheShellReadsCommandsQuotesAndPipesAndAnswersWhatItCantTake() {
        var lines = LiquidPrograms.Scenario("ShellParsing");
        // The echoed command keeps its spaces, yet VERSION is still recognized, and cd accepts a
        // quoted name.
        Assert.Equal(new[] {
            ">   VERSION ", "VERSION", "3",
            "> foo", "File foo could not be found",
            "> cd nowhere", "Directory not found",
            "> cd \"Commands\"",
            "> $", "DIRECTORY" }, lines.Take(10));
        Assert.Equal(new[] { "bad.ldc", "hello.ldc", "hello.ldx" }, lines.Skip(10).Take(3).OrderBy(name => name));
        // A pipe inside quotes is part of the argument, a bare trailing pipe is refused, and a
        // pipe into a missing program reports that file.
        Assert.Equal(new[] {
            "> fa get 99", "FILE ASSOCIATIONS", "That is not a valid File Association",
            "> fa set txt", "FILE ASSOCIATIONS", "Usage: fa set .extension tool",
            "> hello \"a|b\"", "Hello from a program",
            "> hello |", "Illegal end command",
            "> hello | foo", "File foo could not be found" }, lines.Skip(13).Take(12));
        // A source that fails to compile, run by name and launched: the compiler's error is shown.
        Assert.Equal(new[] { "> bad.ldc", "LiquidCompiler.CompilerException: Valid operand expected" }, lines.Skip(25).Take(2));
        Assert.Equal("True LiquidCompiler.CompilerException: Valid operand expected", lines.Last());
    }

    [Fact]
    public void TheShellsBasicShowsInAWindowAtItsPromptAndRunsATypedLine() {
        Assert.Equal(new[] { "> basic", "BasicInterpreter 0,32 1280x800", "Ready.|PRINT 6*7|42" }, LiquidPrograms.Scenario("ShellBasic"));
    }

    [Fact]
    public void AConsoleProgramRunFromTheShellGetsTheKeyItWaitsForAndTheLineItInputs() {
        Assert.Equal(new[] { "107|abc" }, LiquidPrograms.Scenario("ShellWaitKey"));
    }

    [Fact]
    public void TheProcessManagerListsTheProcessesAsTheyComeAndGo() {
        // Two shell counts follow the list, 2 and then 1 after one shell goes.
        Assert.Equal(new[] {
            "> pm",
            "Process Manager", "  Background Processes", "    Root", "    Compositor", "    Router",
            "  Processes", "    BasicInterpreter", "    Shell", "    ProcessManager",
            "Shells listed: 2", "Shells listed: 1" }, LiquidPrograms.Scenario("ProcessManagerLists"));
    }

    [Fact]
    public void AMonitorWatchesAProcessUntilItEnds() {
        var lines = LiquidPrograms.Scenario("MonitorWatches");
        // The shell's process id changes between runs, so it is read from the first line and
        // reused in the expected text.
        string id = lines[0].Substring("Shell ".Length);
        Assert.Equal(new[] {
            "Shell " + id,
            "> monitor 1", "You do not have permission to monitor that process",
            "> monitor 0", "That is not a valid process",
            "> monitor " + id, "Monitor of Shell " + id,
            "monitors left: 0" }, lines);
    }

    [Fact]
    public void CreatorCompilesASolutionsCodeShowingItsErrorAndRunsIt() {
        // Source text is shown with '|' for line breaks; the first compile fails on x = ; and the
        // second, after the edit to x = 42;, builds and runs.
        Assert.Equal(new[] {
            "The IDE has started",
            "editing Main.ldc of Demo.solution",
            "console \"Demo\"||main|{|int x;|x = ;|}|",
            "Compiling file 'Main.ldc'...", "LiquidCompiler.CompilerException: Valid operand expected",
            "console \"Demo\"||main|{|int x;|x = 42;|}|",
            "Compiling file 'Main.ldc'...", "Done",
            "Running file 'Main.ldc'...", "(FINISHED)", "The process has ended with code 0" }, LiquidPrograms.Scenario("CreatorSolution"));
    }

    [Fact]
    public void CreatorsEditorUndoesAndRedoesEdits() {
        // Each line is a key and the text after it: two ^z undo the typed ; and b, ^y redoes b, BS
        // deletes b and is undone and redone, and after typing x the ^y changes nothing because
        // the new edit ends the redo chain.
        Assert.Equal(new[] {
            "int a;|int b;",
            "^z int a;|int b", "^z int a;|int ", "^y int a;|int b",
            "BS int a;|int ", "^z int a;|int b", "^y int a;|int ",
            "x int a;|int x", "^y int a;|int x" }, LiquidPrograms.Scenario("CreatorUndo"));
    }
}
