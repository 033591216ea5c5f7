/*
 * Calls runtime and compiler types directly, with no child process. Covers the id pool and string
 * pool, the class pool's lookup, per-process binding and virtual methods, colour arithmetic, and
 * key translation.
 */
using BrivoZo;
using BrivoZo.DSL;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using LiquidCompiler;
using OpenTK.Input;
using Xunit;

public class PoolTests {
    [Fact]
    public void APoolReusesFreedIdsAndCountsReferences() {
        // The first argument of New is 7 for two ids and 9 for the third. FreeLeftover below tells
        // them apart by it.
        var pool = new Pool<string>();
        int a = pool.New(7, LiquidClass.String, "a");
        int b = pool.New(7, LiquidClass.String, "b");
        int other = pool.New(9, LiquidClass.String, "c");

        Assert.NotEqual(0, a);
        // After one IncReferenceCount, the first DecReferenceCount gives true and the second
        // false.
        pool.IncReferenceCount(a);
        Assert.True(pool.DecReferenceCount(a));
        Assert.False(pool.DecReferenceCount(a));

        // A freed id reads class Null, and the next New with the same owner gets that id back.
        pool.Free(b);
        Assert.Equal(LiquidClass.Null, pool.GetLiquidClass(b));
        Assert.Equal(b, pool.New(7, LiquidClass.String, "d"));

        // Frees every id still made with 7, namely a and the reused b. Only the id made with 9
        // stays, so Count is 1.
        pool.FreeLeftover(7);
        Assert.Equal(1, pool.Count);
        Assert.Equal("c", pool[other]);
    }

    [Fact]
    public void TheStringPoolsFirstIdIsTheEmptyString() {
        var strings = new StringPool();
        // Id 0 holds the empty string before anything is added. Copy(4, id) gives an id that reads
        // the same text.
        Assert.Equal("", strings[0]);
        int id = strings.New(3, "text");
        Assert.Equal("text", strings[strings.Copy(4, id)]);
    }
}

public class ClassPoolTests {
    [Fact]
    public void EveryStandardClassIsSeededWithItsBase() {
        var classes = new ClassPool();

        Assert.Equal(LiquidClass.Console, classes.Find("Console"));
        Assert.Equal(LiquidClass.Int, classes.Find("int"));
        Assert.True(classes.IsA(LiquidClass.Console, LiquidClass.AppletKit));
        Assert.True(classes.IsA(LiquidClass.Console, LiquidClass.Object));
        Assert.False(classes.IsA(LiquidClass.Object, LiquidClass.Console));
        Assert.Equal("Console", classes.GetTag(LiquidClass.Console));
    }

    [Fact]
    public void AProgramsClassIsFoundForItsProcessAndInheritsVirtualMethods() {
        var classes = new ClassPool();
        BrivoZo.FunctionDelegate render = (Sandbox s, BrivoZo.Liquid.Process p, LiquidClass c, int a0, int[] stack, ref int sp) => { };
        // The slot is the one returned for Render on Object. Point must later find that same slot
        // through its base.
        int slot = classes.AddVirtualMethod(LiquidClass.Object, "Render", "()", new LiquidType(LiquidClass.None), "Object|:Render()", render);

        LiquidClass point = classes.New("Point");
        classes.Bind(5, point, LiquidClass.Object, 2, new[] { false, true });

        // Class names are looked up per process: Point bound under 5 is found there and not under
        // 6.
        Assert.Equal(point, classes.Find("Point", 5));
        Assert.Equal(LiquidClass.None, classes.Find("Point", 6));
        Assert.True(classes.IsA(point, LiquidClass.Object));
        Assert.Equal(slot, classes.FindVirtualMethod(point, "Render", "()", new LiquidType(LiquidClass.None)));
        Assert.Equal(-1, classes.FindVirtualMethod(point, "Missing", "()", new LiquidType(LiquidClass.None)));

        // Dropping process 5's leftovers removes its bound classes, so Point is no longer found.
        classes.FreeLeftover(5);
        Assert.Equal(LiquidClass.None, classes.Find("Point", 5));
    }
}

public class SprocketsRuleTests {
    [Fact]
    public void ColoursAreABGRAndTheirArithmeticClips() {
        // ABGR: "#FF0000" becomes alpha FF in the top byte and red FF in the lowest byte.
        Assert.Equal(0xFF0000FFu, Color.Cast("#FF0000"));
        // The reverse cast writes RGBA hex: 0x80FF0000 has blue FF and alpha 80.
        Assert.Equal("#0000FF80", Color.Cast(0x80FF0000u));
        // Each channel adds and clips at FF: 0x80+0x80 and 0xFF+0x80 both give FF.
        Assert.Equal(0xFF00FFFFu, Color.Add(0xFF0080FFu, 0x00008080u));
        // Colour channels clip at 0, while the alpha byte in the result stays FF.
        Assert.Equal(0xFF000000u, Color.Subtract(0xFF102030u, 0xFFFFFFFFu));
        // Channels multiply as fractions of FF: FF times 80 gives 80, and 00 times anything gives
        // 00.
        Assert.Equal(0x80000080u, Color.Multiply(0xFF0000FFu, 0x80FFFF80u));
        // An alpha factor of 0.5 gives 0x80 in the top byte.
        Assert.Equal(0x800000FFu, Color.WithAlpha(0xFF0000FFu, 0.5f));
        Assert.Equal(0xFFFF0000u, Color.SwapRedBlue(0xFF0000FFu));
    }

    [Fact]
    public void SpecialKeysBecomeLiquidKeysAndTheRestASCII() {
        // Letters become lower-case ASCII, digits their characters and Escape 27. Keys with no
        // character become LiquidKey values, or 0 for a bare Shift.
        Assert.Equal('a', Input.TranslateKey(Key.A));
        Assert.Equal('c', Input.TranslateKey(Key.C));
        Assert.Equal('1', Input.TranslateKey(Key.Number1));
        Assert.Equal(27, Input.TranslateKey(Key.Escape));
        Assert.Equal((int)LiquidKey.F10, Input.TranslateKey(Key.F10));
        Assert.Equal((int)LiquidKey.Delete, Input.TranslateKey(Key.Delete));
        Assert.Equal(0, Input.TranslateKey(Key.ShiftLeft));
    }
}
