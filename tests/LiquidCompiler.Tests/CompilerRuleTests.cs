/*
 * Compiles short programs through the Sources fixture to check which constructs the compiler
 * accepts. Covers statements and blocks, every process header, type checks, classes used only
 * through their functions, and imported libraries. Some operators are refused with the expected
 * messages. Float literals must not follow the current culture, a repeated include must be
 * reported under its own file, and a missing asset must give a failed result rather than an
 * exception.
 */
using System.Globalization;
using System.IO;
using LiquidCompiler;
using Xunit;

[Collection("compiler")]
public class CompilerRuleTests {
    private readonly Sources sources;

    public CompilerRuleTests(Sources sources) {
        this.sources = sources;
    }

    /// <summary>
    /// CompileMain puts the statements into a program under the given header. A failure names the
    /// test's file, the compiler's message and the line.
    /// </summary>
    private void compiles(string name, string statements, string header = "console \"Test\"") {
        var result = sources.CompileMain(name, statements, header);
        Assert.True(result.Success, name + ": " + result.ExceptionMessage + " at line " + result.TokenLineNumber);
    }

    [Fact]
    public void StatementsAndBlocks() {
        // a single statement as a loop or branch body, then more statements
        compiles("single.ldc", "int c;\nc = 3;\nwhile (c > 0) c -= 1;\nif (c == 0) c = 5;\nPrint(c);");
        // a do block without a condition, then a statement that starts with a keyword
        // a double quote inside a block comment, then another block comment
        compiles("comments.ldc", "/* it\"s */\nint c;\n/* two */\nc = 1;");
        compiles("doloop.ldc", "int c;\nc = 0;\ndo\n{\n    c += 1;\n    break;\n}\nif (c > 0)\n{\n    Print(c);\n}");
    }

    [Fact]
    public void EveryProcessHeader() {
        // A process, a retro app and a retro applet header must each be accepted. The process and
        // retro applet headers carry no name.
        compiles("process.ldc", "int x;\nx = 1;", "process");
        compiles("retroapp.ldc", "int x;\nx = 1;", "retro app \"Retro\"");
        compiles("retroapplet.ldc", "int x;\nx = 1;", "retro applet");
    }

    [Fact]
    public void TypeChecksAndProcessGiveTheirClasses() {
        // is and is not give a Bool
        compiles("is.ldc", "bool b;\nObject o;\no = new Object();\nb = o is Object;\nb = o isnot Object;");
        // process is the process's class, not its tag
        compiles("process-class.ldc", "Console c;\nc = process;");
    }

    [Fact]
    public void AClassUsedOnlyThroughItsFunctionsIsCompiled() {
        // Maths is never created with new. Its only use is the call to its function Twice.
        var result = sources.Compile("statics.ldc", "console \"Statics\"\n\nclass Maths\n{\n    public function int Twice(int x)\n    {\n        return x + x;\n    }\n}\n\nmain\n{\n    Print(Maths.Twice(2));\n}\n");
        Assert.True(result.Success, result.ExceptionMessage);
    }

    [Fact]
    public void AnImportedLibraryIsSteppedOver() {
        // The library is compiled first, so shapes.ldu exists in the folder when the importer
        // names it.
        Assert.True(sources.Compile("shapes.ldc", "library \"Shapes\"\n\nfunction int Area(int w, int h)\n{\n    return w * h;\n}\n").Success);
        var result = sources.Compile("importer.ldc", "console \"Importer\"\n\nimport \"shapes.ldu\" as Shapes;\n\nmain\n{\n    Print(1);\n}\n");
        Assert.True(result.Success, result.ExceptionMessage);
    }

    [Fact]
    public void OperatorsATypeLacksAreErrors() {
        // -= on strings is refused with an "Invalid operator" message.
        var compound = sources.CompileMain("compound.ldc", "string s;\ns = \"ab\";\ns -= \"b\";");
        Assert.False(compound.Success);
        Assert.StartsWith("Invalid operator", compound.ExceptionMessage);

        // ".." between two ints is refused as a plain syntax error.
        var dots = sources.CompileMain("dots.ldc", "int x;\nx = (1 .. 2);");
        Assert.False(dots.Success);
        Assert.Equal("Syntax error", dots.ExceptionMessage);
    }

    [Fact]
    public void AFloatLiteralIsReadAlikeInACultureWithADecimalComma() {
        // Saved so finally can restore it, since CurrentCulture changed here would otherwise stay
        // for other tests on this thread.
        var culture = CultureInfo.CurrentCulture;
        string program = Path.Combine(sources.Folder, "floats.ldx");
        try {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            compiles("floats.ldc", "float f;\nf = 1.5;\nf = 2.25f;");
            // Both compiles write the same floats.ldx, so the invariant bytes are kept before the
            // second compile overwrites it.
            byte[] invariant = File.ReadAllBytes(program);

            // de-DE uses a decimal comma. Identical bytes show the literals 1.5 and 2.25f are read
            // the same under either culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            compiles("floats.ldc", "float f;\nf = 1.5;\nf = 2.25f;");
            Assert.Equal(invariant, File.ReadAllBytes(program));
        } finally {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ARepeatedIncludeKeepsItsOwnFileNumber() {
        // Twice is defined in twice.ldi, so including that file a second time defines it again and
        // fails.
        sources.Write("twice.ldi", "const int Twice = 2;\n");
        sources.Write("other.ldi", "const int Other = 1;\n");
        var result = sources.Compile("includes.ldc", "console \"Includes\"\n\ninclude \"twice.ldi\";\ninclude \"other.ldi\";\ninclude \"twice.ldi\";\n\nmain\n{\n    Print(Twice);\n}\n");

        Assert.False(result.Success);
        // The error must point at twice.ldi, the repeated file, not at the other.ldi included
        // between them.
        Assert.EndsWith("twice.ldi", result.TokenFileName);
    }

    [Fact]
    public void AMissingAssetIsAFailedResult() {
        string assets = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Assets");
        // Microcode.txt is moved aside, and the compile must fail with a message naming it rather
        // than throw.
        File.Move(Path.Combine(assets, "Microcode.txt"), Path.Combine(assets, "Microcode.moved"));
        try {
            var result = sources.CompileMain("noassets.ldc", "int x;\nx = 1;");
            Assert.False(result.Success);
            Assert.Contains("Microcode.txt", result.ExceptionMessage);
        } finally {
            // Moved back in finally, so later compiles in the collection still find the asset.
            File.Move(Path.Combine(assets, "Microcode.moved"), Path.Combine(assets, "Microcode.txt"));
        }
    }
}
