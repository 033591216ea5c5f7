/*
 * Drives LiquidCompiler through the Sources fixture. Checks single compiles and their output
 * names, listings and disassembly, and an error's file, line and message. A batch compile must
 * stop at the first failing file. Also checks the joined keyword and class lists, and calls the
 * Disassembler directly on a compiled file and a hand-built code array.
 */
using System.IO;
using System.Linq;
using LiquidCompiler;
using LiquidCompiler.Echoes;
using Xunit;

[Collection("compiler")]
public class CompilerJobTests {
    /// <summary>
    /// A console program that prints a string and an int. Several tests compile it, under different
    /// names.
    /// </summary>
    private const string Hello = "console \"Hello\"\n\nmain\n{\n    int x;\n    x = 2 + 3;\n    Print(\"Hello, world\");\n    Print(x);\n}\n";

    private readonly Sources sources;

    public CompilerJobTests(Sources sources) {
        this.sources = sources;
    }

    [Fact]
    public void CompileWritesTheProgramBesideItsSourceWithTheListingsInTemp() {
        var result = sources.Compile("hello.ldc", Hello);

        Assert.True(result.Success, result.ExceptionMessage);
        // A console program gets .ldx beside its source, while the six listings and the
        // disassembly go to Sources' temp folder.
        Assert.Equal("hello.ldx", result.OutputFile);
        Assert.True(File.Exists(Path.Combine(sources.Folder, "hello.ldx")));
        foreach(string listing in new[] { "Loader.txt", "Lexer.txt", "PassOne.txt", "PassTwo.txt", "SymbolTable.txt", "JumpTable.txt" }) {
            Assert.True(File.Exists(Sources.TempFile(listing)), listing);
        }
        string disassembly = File.ReadAllText(Sources.TempFile("Disassembler.txt"));
        Assert.Contains("Console|:Print(string)", disassembly);
        Assert.Contains("Hello, world", disassembly);
    }

    [Fact]
    public void LibrariesAndWidgetsGetTheirOwnExtensions() {
        // A library compiles to .ldu and a widget to .ldw, where a console program would get .ldx.
        Assert.Equal("maths.ldu", sources.Compile("maths.ldc", "library \"Maths\"\n\nfunction int Twice(int x)\n{\n    return x + x;\n}\n").OutputFile);
        Assert.Equal("clock.ldw", sources.CompileMain("clock.ldc", "int x;\nx = 1;", "widget \"Clock\"").OutputFile);
        Assert.True(File.Exists(Path.Combine(sources.Folder, "maths.ldu")));
        Assert.True(File.Exists(Path.Combine(sources.Folder, "clock.ldw")));
    }

    [Fact]
    public void AnErrorIsReportedWithItsFileLineAndMessage() {
        var result = sources.Compile("broken.ldc", "console \"Broken\"\n\nmain\n{\n    int x;\n    x = 1\n    Print(x);\n}\n");

        Assert.False(result.Success);
        Assert.Equal("broken.ldc", result.TokenFileName);
        Assert.Equal(7, result.TokenLineNumber);
        Assert.Equal("EOL expected", result.ExceptionMessage);
    }

    [Fact]
    public void CompileFilesCompilesEachFileAndStopsAtTheFirstFailure() {
        string folder = Path.Combine(sources.Folder, "batch");
        Directory.CreateDirectory(folder);
        sources.Write("a.ldc", Hello, folder);
        // b holds a syntax error, so the batch must not compile it or any file after it.
        sources.Write("b.ldc", "console \"B\"\n\nmain\n{\n    x = ;\n}\n", folder);
        sources.Write("c.ldc", Hello, folder);

        LiquidCompiler.Program.CompileFiles(folder + "/*.ldc");

        // The compiled files must be exactly those before b in the order Directory.GetFiles lists
        // them.
        var order = Directory.GetFiles(folder, "*.ldc").Select(Path.GetFileNameWithoutExtension).ToList();
        var compiled = order.Where(name => File.Exists(Path.Combine(folder, name + ".ldx"))).ToList();
        Assert.Equal(order.TakeWhile(name => name != "b").ToList(), compiled);
    }

    [Fact]
    public void KeywordAndClassListsAreJoinedWithoutRepeats() {
        var keywords = LiquidCompiler.Program.GetKeywords().Split('|');
        var classes = LiquidCompiler.Program.GetLiquidClasses().Split('|');

        Assert.Contains("console", keywords);
        Assert.Contains("foreach", keywords);
        Assert.Equal("Object", classes.First());
        Assert.Equal("ProcessManagerView", classes.Last());
        // No class name is repeated, and the count matches LiquidClass.Last.
        Assert.Equal(classes.Length, classes.Distinct().Count());
        Assert.Equal((int)LiquidClass.Last, classes.Length);
    }

    [Fact]
    public void TheDisassemblerListsAFileAndACodeRange() {
        Assert.True(sources.Compile("listed.ldc", Hello).Success);
        var scribe = new Disassembler(new Microcode());
        string listing = Path.Combine(sources.Folder, "listed.txt");

        scribe.Disassemble(sources.Folder, "listed.ldx", listing);
        Assert.Contains("Console|:Print(int)", File.ReadAllText(listing));

        // ConstA0 and Jump each take one operand, so the instructions start at 0, 2, 3 and 5. The
        // range 0..5 is inclusive, and the first line shows ConstA0's operand 5.
        int[] code = { (int)pCode.ConstA0, 5, (int)pCode.PushA0, (int)pCode.Jump, -3, (int)pCode.Halt };
        var lines = scribe.Disassemble(0, code.Length - 1, code, null);
        Assert.Equal(new[] { 0, 2, 3, 5 }, lines.Select(line => line.Item1));
        Assert.Contains("5", lines[0].Item2);
    }
}
