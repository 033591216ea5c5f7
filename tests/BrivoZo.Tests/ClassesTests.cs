/*
 * Checks the BASIC side of the program and parts of the Liquid language, comparing each run with
 * the lines or text it writes. The syntax colouring of a listed line and the editor's undo and
 * redo run as host scenarios through LiquidPrograms.Scenario. BASIC arrays run through the shared
 * LiquidBasic fixture. Lists, values and collections are small Liquid programs compiled and run
 * through LiquidPrograms.Run.
 */
using System.Linq;
using Xunit;
using static BrivoZo.Liquid.SyntaxHighlighter;

[Collection("program")]
public class ClassesTests {
    private readonly LiquidBasic basic;

    public ClassesTests(LiquidBasic basic) {
        this.basic = basic;
    }

    /// <summary>
    /// Builds the expected colour line with one 8-digit hex token per character: each run's colour
    /// repeated count times, all joined by spaces. For example (KEYWORD, 5) gives five copies of
    /// KEYWORD's hex.
    /// </summary>
    private static string colours(params (uint colour, int count)[] runs) =>
        string.Join(" ", runs.SelectMany(run => Enumerable.Repeat(run.colour.ToString("X8"), run.count)));

    [Fact]
    public void ListShowsAHighlightedBasicLine() {
        const uint lineNumber = 0xFF288CDC;
        // The runs cover the 32 characters of the line. "00010 " is 6, PRINT is 5, the space 1,
        // "hi" with its quotes 4, "; " 2, ABS 3, "(" 1, 42 is 2, ") " 2, and "' note" 6. The space
        // after the line number takes the line number's colour.
        Assert.Equal(new[] {
            "00010 PRINT \"hi\"; ABS(42) ' note",
            colours((lineNumber, 6), (KEYWORD, 5), (PLAIN, 1), (STRING, 4), (PLAIN, 2), (NAME, 3), (PLAIN, 1), (NUMBER, 2), (PLAIN, 2), (COMMENT, 6))
        }, LiquidPrograms.Scenario("BasicLineHighlighted"));
    }

    [Fact]
    public void TheBasicEditorUndoesAndRedoesEdits() {
        // typed "ab" and a backspace; Ctrl+Z twice; Ctrl+Y; a new key; Ctrl+Y with nothing to redo
        Assert.Equal(new[] { "a", "ab", "a", "ab", "abc", "abc" }, LiquidPrograms.Scenario("UndoRedoInTheBasicEditor"));
    }

    [Fact]
    public void ABasicArrayGrowsTakesInsertsAndDeletesSortsAndRefusesABadIndex() {
        // Trace: A holds 10,9,8,7, and REDIM PRESERVE adds two zeros. INSERT 42 at 1 gives
        // 10,42,9,8,7,0 in six slots, DELETE A(0) gives 42,9,8,7,0,0, and SORT gives 0,0,7,8,9,42.
        // DELETE A(6) lies past the last index 5, so it traps error 27, and RESUME NEXT carries on
        // to print END.
        Assert.Equal(new[] { "0,0,7,8,9,42,", "trapped 27 Bad Subscript error", "END" }, basic.Run("arrays", @"
TRAP oops
OPEN ""{out}"" FOR OUTPUT AS #1
DIM A(3)
FOR I = 0 TO 3
  A(I) = 10 - I
NEXT I
REDIM PRESERVE A(5)
ARRAY INSERT A(1), 42
ARRAY DELETE A(0)
ARRAY SORT A()
S$ = """"
FOR I = 0 TO 5
  S$ = S$ + STR$(A(I)) + "",""
NEXT I
PRINT #1, S$
ARRAY DELETE A(6)
PRINT #1, ""END""
CLOSE #1
END
oops:
PRINT #1, ""trapped ""; ERR; "" ""; ERR$(ERR)
RESUME NEXT
"));
    }

    [Fact]
    public void AListGrowsPastItsCapacityAndIsEnumerated() {
        // The 20 selected columns come back as one list. It must hold all of them in order, and
        // l[19] is the last, 20.
        Assert.Equal("1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,|20", LiquidPrograms.Run(basic, "list", @"console ""Lists""

main
{
    Database db;
    List<string> l;
    string s;
    db = new Database();
    db.ExecuteReader(""SELECT 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20"");
    db.Read();
    l = db.GetResultsList();
    s = """";
    foreach (var x in l)
    {
        s += x + "","";
    }
    WriteTextFile(""{out}"", s + ""|"" + l[19]);
}
"));
    }

    [Fact]
    public void APostfixIncrementACastAndANegativeLongConstantGiveTheirValues() {
        // y takes x before the increment (5) and x becomes 6. Casting 2.5 to int gives 2. The
        // expected -1 shows 0xFFFFFFFF taken as a signed 32-bit value, not 4294967295.
        Assert.Equal("5 6 2 -1", LiquidPrograms.Run(basic, "values", @"console ""Values""

main
{
    int x, y;
    long v;
    double d;
    x = 5;
    y = x++;
    d = 2.5;
    v = 0xFFFFFFFF;
    WriteTextFile(""{out}"", (y as string) + "" "" + (x as string) + "" "" + ((int: d) as string) + "" "" + (v as string));
}
"));
    }

    [Fact]
    public void CollectionsAreMadeWithNewAndAnArrayFromItsInitializer() {
        // The sum is 4+5+6 = 15 from the initializer. a[1] is overwritten with 10. The new list is
        // empty, so its foreach runs zero times and n stays 0.
        Assert.Equal("15 10 0", LiquidPrograms.Run(basic, "new", @"console ""New""

main
{
    int sum, n;
    var a = new int[] { 4, 5, 6 };
    var l = new List<string>();
    sum = 0;
    foreach (var x in a)
    {
        sum += x;
    }
    a[1] = 10;
    n = 0;
    foreach (var y in l)
    {
        n++;
    }
    WriteTextFile(""{out}"", (sum as string) + "" "" + (a[1] as string) + "" "" + (n as string));
}
"));
    }
}
