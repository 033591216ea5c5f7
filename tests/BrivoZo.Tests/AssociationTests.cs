/*
 * Opens a text file through its association and checks Notepad's text, a saved edit and a click
 * placing the cursor, each from its scenario's lines.
 */
using Xunit;

[Collection("program")]
public class AssociationTests {
    [Fact]
    public void ATextFileOpensInTheNotepadTool() {
        Assert.Equal(new[] { "True", "first line|second line" }, LiquidPrograms.Scenario("TextFileOpensInNotepad"));
    }

    [Fact]
    public void NotepadSavesAnEditWhenItsWindowCloses() {
        Assert.Equal(new[] { "True", "first line|second line", "new first line|second line" }, LiquidPrograms.Scenario("NotepadSavesAnEdit"));
    }

    [Fact]
    public void AClickInNotepadsWindowPutsTheCursorOnTheCharacterClicked() {
        // The Q typed after the click lands after fi.
        Assert.Equal(new[] { "True", "first line|second line", "fiQrst line|second line" }, LiquidPrograms.Scenario("NotepadClickPlacesTheCursor"));
    }
}
