using System;
using System.Collections.Generic;
using System.IO;

public static partial class Scenarios {
    // An applet's form of controls (label, button, checkbox, text field, list view, scroll bar); on the
    // button's click the program writes what the controls hold.
    private const string controlsSource = @"applet ""Controls"" (autoopen: 0)

class DemoForm extends Form
{
    public Label label;
    public Button button;
    public Checkbox check;
    public TextField field;
    public ListView list;
    public HSB bar;
    public bool pressed;

    public method Constructor(int width, int height) : base(width, height)
    {
        label = AddLabel(""Name"");
        button = AddButton(120, 30, ""Press"");
        check = AddCheckbox(160, 30, ""Check me"");
        field = AddTextField(300, 26, """");
        list = AddListView(300, 120);
        bar = AddHSB(200, 16, 0, 50, 0, 100);
        label.Move(240, 30);
        button.Move(100, 80);
        check.Move(300, 80);
        field.Move(240, 130);
        list.Move(240, 240);
        bar.Move(100, 320);
        button.SetBackgroundColor(#2050A0);
        check.SetBackgroundColor(#A05020);
        field.SetBackgroundColor(#50A020);
        list.SetBackgroundColor(#6040A0);
        bar.SetThumbColor(#C03070);
    }

    public method MessageHandler(Message message)
    {
        if (message.GetType() == ""clicked"" && message.GetFrom() == button)
        {
            pressed = true;
        }
    }
}

main
{
    string s;
    var form = new DemoForm(480, 340);
    var window = new Window(""Controls"", form);
    window.Open();
    form.list.Add(""Apple"");
    form.list.Add(""Banana"");
    form.list.Add(""Cherry"");
    while (!form.pressed)
    {
        Update();
    }
    s = ""off"";
    if (form.check.GetState()) s = ""on"";
    s += "" "" + form.field.GetText();
    s += "" "" + (form.list.GetSelected() as string);
    WriteTextFile(""{out}"", s);
}
";

    // The top-left and bottom-right corners of the window's pixels of this colour (hex RGB).
    private static int[] find(string[] rows, string color) {
        int[] box = { int.MaxValue, int.MaxValue, -1, -1 };
        for(int y = 0; y < rows.Length; y++) {
            for(int i = 0; i + 6 <= rows[y].Length; i += 6) {
                if(string.CompareOrdinal(rows[y], i, color, 0, 6) == 0) {
                    box[0] = Math.Min(box[0], i / 6);
                    box[1] = Math.Min(box[1], y);
                    box[2] = Math.Max(box[2], i / 6);
                    box[3] = Math.Max(box[3], y);
                }
            }
        }
        return box;
    }

    // A left click at x, y of the window, through the program's mouse handlers: the object under
    // the pointer is picked from the depth links of the frames drawn after the move.
    private static IEnumerable<string> click(int x, int y) {
        BrivoZo.Program.Exec.MouseMove(x, y);
        foreach(var step in frames(5)) yield return step;
        BrivoZo.Program.Exec.MouseDown(true, 0);
        foreach(var step in frames(5)) yield return step;
        BrivoZo.Program.Exec.MouseUp(false, 0);
        foreach(var step in frames(5)) yield return step;
    }

    // The applet is compiled and launched from its source, as the Shell's run does; the checkbox
    // is clicked, the list view's second item, the text field (then "ok" is typed) and the button,
    // each found by its colour in the window. The program's answer is the last line.
    public static IEnumerable<string> AppletControls() {
        string folder = Path.Combine(Path.GetTempPath(), "liquid-controls-" + Guid.NewGuid().ToString("N"));
        string output = Path.Combine(folder, "controls.txt");
        yield return launch(folder, "controls", controlsSource.Replace("{out}", output)) != null ? "launched" : "not launched";

        string[] rows = null;
        for(int i = 0; i < 300 && (rows == null || find(rows, "6040A0")[2] < 0); i += 10) {
            foreach(var step in frames(10)) yield return step;
            rows = LiquidHost.Screen().Split('\n');
        }
        yield return find(rows, "C03070")[2] >= 0 ? "thumb in its colour" : "no thumb in its colour";
        int[] check = find(rows, "A05020"), field = find(rows, "50A020"), list = find(rows, "6040A0"), button = find(rows, "2050A0");

        foreach(var step in click((check[0] + check[2]) / 2, (check[1] + check[3]) / 2)) yield return step;
        // the list's items are 28 pixels high from its top: the second one
        foreach(var step in click((list[0] + list[2]) / 2, list[1] + 28 + 14)) yield return step;
        foreach(var step in click((field[0] + field[2]) / 2, (field[1] + field[3]) / 2)) yield return step;
        type("ok");
        foreach(var step in frames(5)) yield return step;
        foreach(var step in click((button[0] + button[2]) / 2, (button[1] + button[3]) / 2)) yield return step;

        foreach(var step in waitFor(() => File.Exists(output), 300)) yield return step;
        yield return File.Exists(output) ? File.ReadAllText(output) : "no answer";
        Directory.Delete(folder, true);
    }
}
