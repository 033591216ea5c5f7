/*
 * Runs BASIC programs through the shared LiquidBasic fixture and checks the lines they print to
 * the file marked {out}, with {folder} naming basic.Folder; a few tests use LiquidPrograms
 * scenarios instead. Most programs print END last, so a run that stops early fails the check.
 */
using System.IO;
using Xunit;

[Collection("program")]
public class BasicTests {
    /// <summary>
    /// Appended after a program: END keeps the main path out of the handler, which prints ERR and
    /// ERR$(ERR) to #1, and RESUME NEXT goes on with the next statement, so each trapped error
    /// gives one line.
    /// </summary>
    private const string Trap = "\nEND\noops:\nPRINT #1, \"trapped \"; ERR; \" \"; ERR$(ERR)\nRESUME NEXT\n";

    private readonly LiquidBasic basic;

    public BasicTests(LiquidBasic basic) {
        this.basic = basic;
    }

    [Fact]
    public void StatementsRunFromTheStartArgument() {
        var lines = basic.Run("statements", @"
OPEN ""{out}"" FOR OUTPUT AS #1
DIM M(2, 3), N(5)
T = 0
FOR I = 1 TO 5
  N(I) = I * I
  T = T + N(I)
NEXT I
PRINT #1, T
C = 0
WHILE C < 3
  C = C + 1
WEND
IF C = 3 THEN
  PRINT #1, ""three""
ELSE
  PRINT #1, ""not three""
END IF
SELECT CASE C
REM a remark before the first case
CASE 1
  PRINT #1, ""one""
CASE 3
  PRINT #1, ""case three""
END SELECT
READ D1, D$
PRINT #1, UCASE$(D$) + MID$(""abcdef"", 2, 3)
SQ(D1) TO R
PRINT #1, R
PRINT #1, ""["" + PARSE$(""a,,b"", 2) + ""]""
PRINT CENTER SPACE$(200)
PRINT #1, ""END""
CLOSE #1
END
DATA 7, ""liquid""
FUNCTION SQ(X)
SQ = X * X
END FUNCTION
");
        // 1+4+9+16+25 gives 55, UCASE$ of the DATA string plus MID$ gives LIQUIDbcd, SQ(7) gives
        // 49, the empty second field of a,,b gives [], and the CENTER print goes to the screen
        // rather than #1.
        Assert.Equal(new[] { "55", "three", "case three", "LIQUIDbcd", "49", "[]", "END" }, lines);
    }

    [Fact]
    public void ErrorsAreTrappedWithTheirNumberAndText() {
        var lines = basic.Run("errors", "TRAP oops\nOPEN \"{out}\" FOR OUTPUT AS #1\nPRINT #1, 10 / 0\nPRINT #1, SPACE$(-1)\nA = \"text\"\nROLL TILE 1 UP 2\nSCROLL TILE 1 UP 2\nPRINT #1, \"END\"\nCLOSE #1" + Trap);

        // Five trapped errors and END: the division, SPACE$(-1), the string put into A, ROLL TILE
        // and SCROLL TILE.
        Assert.Equal(6, lines.Length);
        Assert.Contains("Division by zero", lines[0], System.StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Illegal quantity", lines[1], System.StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Type mismatch", lines[2], System.StringComparison.OrdinalIgnoreCase);
        // SCROLL TILE reads the same form as ROLL TILE, and meets the same read-only tile set
        Assert.Contains("read", lines[3], System.StringComparison.OrdinalIgnoreCase);
        Assert.Equal(lines[3], lines[4]);
    }

    [Fact]
    public void AnExitLeavesTheForLoopsItCrosses() {
        // EXIT DO also leaves FOR J, so C counts each pass of I, giving 2.
        Assert.Equal(new[] { "2", "END" }, basic.Run("exit",
            "OPEN \"{out}\" FOR OUTPUT AS #1\nFOR I = 1 TO 2\nDO\nFOR J = 1 TO 5\nEXIT DO\nNEXT J\nLOOP\nC = C + 1\nNEXT I\nPRINT #1, C\nPRINT #1, \"END\"\nCLOSE #1"));
    }

    [Fact]
    public void FilesAreWrittenReadAndMoved() {
        var lines = basic.Run("files", @"
OPEN ""{folder}/f1.txt"" FOR OUTPUT AS #2
PRINT #2, ""a much longer first line""
CLOSE #2
OPEN ""{folder}/f1.txt"" FOR OUTPUT AS #2
PRINT #2, ""abc""
CLOSE #2
OPEN ""{folder}/f1.txt"" FOR APPEND AS #2
PRINT #2, ""def"";
PRINT #2, 12
CLOSE #2
OPEN ""{folder}/f1.txt"" FOR INPUT AS #2
INPUT #2, A$, B$
CLOSE #2
OPEN ""{folder}/b.bin"" FOR BINARY AS #3
PUT #3, 65, 66, 67
SEEK #3, 1
GET #3, X, Y
CLOSE #3
FILE COPY ""{folder}/f1.txt"", ""{folder}/f2.txt"" MOVE ""{folder}/f2.txt"", ""{folder}/f3.txt""
OPEN ""{out}"" FOR OUTPUT AS #1
PRINT #1, A$
PRINT #1, B$
PRINT #1, X; "" ""; Y
PRINT #1, EXISTS(""{folder}/f2.txt""); "" ""; EXISTS(""{folder}/f3.txt"")
PRINT #1, ""END""
CLOSE #1
");
        // The second OUTPUT truncates the longer line, APPEND adds def with no line break and then
        // 12, SEEK #3, 1 makes GET read 66 and 67, and the moved f2 no longer exists.
        Assert.Equal(new[] { "abc", "def12", "66 67", "0 1", "END" }, lines);
        // Printed lines end in a carriage return alone.
        Assert.Equal("abc\rdef12\r", File.ReadAllText(Path.Combine(basic.Folder, "f3.txt")));
    }

    [Fact]
    public void ADatabaseIsWrittenAndQueried() {
        var lines = basic.Run("database", @"
OPEN ""{out}"" FOR OUTPUT AS #1
DB OPEN ""{folder}/test.db"" AS #1
DB WRITE #1, ""CREATE TABLE t (id INTEGER, name TEXT)"" TO N
DB WRITE #1, ""INSERT INTO t VALUES (1, 'one')"" TO N
DB WRITE #1, ""INSERT INTO t VALUES (2, 'two')"" TO N
DB SCALAR #1, ""SELECT COUNT(*) FROM t"" TO C$
PRINT #1, C$
DB QUERY #1, ""SELECT id, name FROM t ORDER BY id""
PRINT #1, DBNAMES$(1)
WHILE EOQ(1) = 0
  DB READ #1, R$
  IF R$ <> """" THEN PRINT #1, R$
WEND
DB QUERY #1, ""SELECT * FROM missing""
PRINT #1, DBERROR$(1)
DB CLOSE #1
PRINT #1, ""END""
CLOSE #1
");
        // Two inserts give a count of 2, followed by the column names, the two rows in id order
        // and the missing table's error.
        Assert.Equal("2", lines[0]);
        Assert.Contains("id", lines[1]);
        Assert.Contains("one", lines[2]);
        Assert.Contains("two", lines[3]);
        Assert.Contains("error", lines[4]);
    }

    [Fact]
    public void ABitmapIsDrawnAndSaved() {
        string png = Path.Combine(basic.Folder, "bm.png");
        basic.Run("bitmap", @"
MODE 5
BITMAP 1 NEW 64, 64
BITMAP 1 TARGET
INK RGB(255,128,0)
RECT FILL 8, 8, 23, 23
BITMAP 1 SAVE ""{folder}/bm.png""
OPEN ""{out}"" FOR OUTPUT AS #1
PRINT #1, ""END""
CLOSE #1
");
        using(var bitmap = new System.Drawing.Bitmap(png)) {
            Assert.Equal(64, bitmap.Width);
            // Pixel 15,15 lies in the rectangle from 8 to 23 and takes the opaque ink, while 40,40
            // lies outside it.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 128, 0), bitmap.GetPixel(15, 15));
            Assert.NotEqual(bitmap.GetPixel(15, 15), bitmap.GetPixel(40, 40));
        }
    }

    [Fact]
    public void ABreakpointPausesTheProgramWithTheDebuggerShown() {
        // the panel shown, the program paused, A as the statement before the breakpoint left it
        Assert.Equal(new[] { "True True 1" }, LiquidPrograms.Scenario("BasicBreakpoint"));
    }

    [Fact]
    public void ScanBlitzAndBangListTokensCompileAndRun() {
        Assert.Equal(new[] { "00003 -- 00010 @   9: 7|00004 -- 00010 @  10: EOL", "00005 Halt|42", "no|same", "00003 Halt|5" },
            LiquidPrograms.Scenario("BasicScanBlitzBang"));
    }

    [Fact]
    public void MouseXAndMouseYCountFromTheBootScreenAndFromAWindowedInterpretersView() {
        // Both views report the same position.
        Assert.Equal(new[] { "at300,300", "at300,300" }, LiquidPrograms.Scenario("BasicMousePosition"));
    }

    [Fact]
    public void RestoreToALabelAfterAPartialReadReadsTheDataThere() {
        // RESTORE there after reading 1 makes the next READ take 4, not 2.
        Assert.Equal(new[] { "1 4", "END" }, basic.Run("restore",
            "TRAP oops\nOPEN \"{out}\" FOR OUTPUT AS #1\nREAD A\nRESTORE there\nREAD B\nPRINT #1, A; \" \"; B\nPRINT #1, \"END\"\nCLOSE #1\nDATA 1, 2, 3\nthere:\nDATA 4, 5" + Trap));
    }
}
