using System.IO;
using Xunit;

/// <summary>
/// The runtime library's graphics, GL and GUI classes, each through a Liquid program launched in
/// the program's window; what it drew is read back from the window and counted by colour.
/// </summary>
[Collection("program")]
public class RuntimeLibraryTests {
    private readonly LiquidBasic basic;

    public RuntimeLibraryTests(LiquidBasic basic) {
        this.basic = basic;
    }

    // how many of the window's pixels show exactly this colour (hex RGB)
    private static int count(string[] rows, string color) {
        int n = 0;
        foreach(string row in rows) {
            for(int i = 0; i + 6 <= row.Length; i += 6) {
                if(string.CompareOrdinal(row, i, color, 0, 6) == 0) {
                    n++;
                }
            }
        }
        return n;
    }

    [Fact]
    public void AnAppDrawsShapesTextAndABitmapThroughOrthoAndShowsATileMap() {
        string[] screen = LiquidPrograms.Screen(basic, "drawing", @"app ""Drawing""

class Canvas extends GraphicElement
{
    public Bitmap picture;

    public method Render(Ortho gl)
    {
        gl.Ink(#E03A10);
        gl.RectangleFill(100, 100, 199, 149);
        gl.Ink(#20C040);
        gl.CircleFill(400, 200, 30);
        gl.Ink(#F0E020);
        gl.Print(100, 300, ""Liquid"");
        gl.Ink(#FFFFFF);
        gl.Stamp(600, 200, picture);
    }
}

main
{
    var canvas = new Canvas();
    canvas.picture = new Bitmap(32, 32);
    canvas.picture.Ink(#2040E0);
    canvas.picture.RectangleFill(0, 0, 31, 31);
    canvas.Show();
    var map = new TileMap(10, 2, TileSet.C64());
    map.Ink(#C020C0);
    map.PutTiles(0, 0, ""TILES"", true);
    var view = new TileMapView(map);
    view.Move(700, 500);
    view.Show();
    while (true)
    {
        Evolve();
    }
}
");
        Assert.Equal(100 * 50, count(screen, "E03A10"));
        Assert.InRange(count(screen, "20C040"), 2700, 2950);
        Assert.InRange(count(screen, "F0E020"), 300, 4000);
        Assert.Equal(32 * 32, count(screen, "2040E0"));
        Assert.InRange(count(screen, "C020C0"), 50, 5 * 64);
    }

    [Fact]
    public void AGLAppDrawsThroughPerspectiveAndASpriteThroughAShader() {
        string inverse = Path.Combine(Path.GetDirectoryName(LiquidBasic.Exe), "Assets", "Shaders", "Inverse.fs");
        string[] screen = LiquidPrograms.Screen(basic, "glapp", @"glapp ""Quad""

class Quad extends GraphicElement3D
{
    public method Render(Perspective gl)
    {
        gl.Color(#20C040);
        gl.Begin(7);
        gl.Vertex(-1.0, -1.0, -6.0);
        gl.Vertex(1.0, -1.0, -6.0);
        gl.Vertex(1.0, 1.0, -6.0);
        gl.Vertex(-1.0, 1.0, -6.0);
        gl.End();
    }
}

main
{
    var quad = new Quad();
    quad.Show();
    var picture = new Bitmap(64, 64);
    picture.Ink(#2040E0);
    picture.RectangleFill(0, 0, 63, 63);
    var sprite = new Sprite(picture);
    sprite.SetShader(new Shader(""{inverse}""));
    sprite.Move(200, 200);
    sprite.Show();
    while (true)
    {
        Evolve();
    }
}
".Replace("{inverse}", inverse));
        // a 2x2 quad 6 units away under the 45-degree view of an 800-pixel-high screen: ~322 pixels a side
        Assert.InRange(count(screen, "20C040"), 300 * 300, 340 * 340);
        // the sprite's pixels come out inverted, none as the bitmap holds them
        Assert.Equal(64 * 64, count(screen, "DFBF1F"));
        Assert.Equal(0, count(screen, "2040E0"));
    }

    [Fact]
    public void AWidgetDrawsInItsHostsWindowBelowTheMenuBar() {
        string[] screen = LiquidPrograms.Screen(basic, "widget", @"widget ""Badge""

class Badge extends GraphicElement
{
    public method Render(Ortho gl)
    {
        gl.Ink(#D07010);
        gl.RectangleFill(0, 0, 59, 39);
    }
}

main
{
    var badge = new Badge();
    badge.Show();
    while (true)
    {
        Evolve();
    }
}
");
        // the document's top-left corner: all but the column under the window's frame
        Assert.InRange(count(screen, "D07010"), 59 * 40, 60 * 40);
    }

    [Fact]
    public void AnAppletsFormAnswersClicksAndKeys() {
        // the checkbox clicked, the list's second item, the text field clicked and "ok" typed, then
        // the button: its click ends the program, which writes what its controls hold; the scroll
        // bar's thumb is drawn in the colour given to it
        Assert.Equal(new[] { "launched", "thumb in its colour", "on ok 2" }, LiquidPrograms.Scenario("AppletControls"));
    }
}
