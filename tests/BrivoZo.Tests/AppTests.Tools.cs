/*
 * Runs each tool's named scenario and compares the lines it returns. Within a line, '|' joins the
 * lines of one text, ',' joins list items and ' | ' separates the parts of one check.
 */
using Xunit;

/// <summary>
/// The liquidOS apps and tools, each opened from the program's start as its SandBar button (or a
/// launched Liquid program) opens it and used through its own handlers (tests/LiquidHost/Scenarios.Tools.cs).
/// </summary>
[Collection("program")]
public class ToolsAppTests {
    public ToolsAppTests(LiquidBasic basic) { }

    [Fact]
    public void SchemaRunsSqlTypedInItsEditorWithF5AndShowsBadSqlsMessage() {
        // Before any SQL runs the result part is empty; a query gives padded columns, and a
        // missing table gives SQLite's message.
        Assert.Equal(new[] {
            "Tables(fruit(id,name)) | ",
            "Tables(fruit(id,name)) | id                   name|1                    apple|2                    pear",
            "Tables(fruit(id,name)) | SQL logic error|no such table: vegetables",
        }, LiquidPrograms.Scenario("SchemaWarehouse"));
    }

    [Fact]
    public void ProjectAppWritesItsProjectFileAndReadsItBack() {
        // The project file's general section, with '|' for each line break, which every expected
        // state begins with.
        const string general = "[general]|name = NAME|version = 1|publishfolder = .|";
        // Adding notes.txt raises the tab count to 2, and leaving for the Start Menu saves
        // notes.txt as the active tab.
        Assert.Equal(new[] {
            general + "[opentabs]|count = 1|tab1 = Start.txt|[lastsession]|activetab = Start.txt | Start.txt | NAME(Start.txt)",
            "InputBox ProjectApp: Enter a filename. [Ok Cancel]",
            general + "[opentabs]|count = 2|tab1 = Start.txt|tab2 = notes.txt|[lastsession]|activetab = Start.txt | Start.txt,notes.txt | NAME(Start.txt,notes.txt)",
            "MessageBox ProjectApp: Are you sure you want to go back to the Start Menu? [Yes No]",
            general + "[opentabs]|count = 2|tab1 = Start.txt|tab2 = notes.txt|[lastsession]|activetab = notes.txt | Create a new Project,Open an existing Project,Quit",
        }, LiquidPrograms.Scenario("ProjectAppProject"));
    }

    [Fact]
    public void ProjectAppsToolBarButtonAnswersAClick() {
        Assert.Equal(new[] { "MessageBox ProjectApp: Are you sure you want to go back to the Start Menu? " }, LiquidPrograms.Scenario("ProjectAppToolBarClicked"));
    }

    [Fact]
    public void TrainerMakesANewModel() {
        Assert.Equal(new[] {
            "Create a new Model,Open an existing Model,Quit",
            "[general]|name = NAME|version = 1|publishfolder = .|[opentabs]|count = 1|tab1 = Start.txt|[lastsession]|activetab = Start.txt | Start.txt",
        }, LiquidPrograms.Scenario("TrainerModel"));
    }

    [Fact]
    public void BenchOpensInANewSandboxAndTheDashboardGoesToAnother() {
        Assert.Equal(new[] { "Bench Launch", "True Home,Sandbox", "False Home" }, LiquidPrograms.Scenario("BenchAndDashboard"));
    }

    [Fact]
    public void SwitcherListsTheWindowsAndBringsOneToTheFront() {
        // The first check shows the Switcher's window list, and the second has the Shell brought
        // to the front.
        Assert.Equal(new[] { "True Root(BasicInterpreter)", "Root(BasicInterpreter,Shell) Shell", "BasicInterpreter" }, LiquidPrograms.Scenario("SwitcherLists"));
    }

    [Fact]
    public void FilePickerGivesTheFileClickedInIt() {
        // The listing puts .. and the subfolder before the files, and the click gives b.txt's path
        // and 1.
        Assert.Equal(new[] {
            "Pick a file: ..,sub,a.bas,b.txt,picker.ldc,picker.ldx",
            "Text,File size: 8 bytes,Lines:,2 b.txt",
            @"DIR\b.txt 1",
        }, LiquidPrograms.Scenario("FilePickerPicks"));
    }

    [Fact]
    public void ACrashingProgramGetsAnErrorReportThatADoubleClickDiscards() {
        // The report names the error and the crash site with its source line; a double-click
        // discards it, leaving 0 and Stopped.
        Assert.Equal(new[] {
            "NullObject (no additional data available) Crashed",
            @"main [""crash.ldc""]|t.WriteLine(""x""); [at line 7 in ""crash.ldc""]",
            "0 Stopped",
        }, LiquidPrograms.Scenario("CrashReport"));
    }
}
