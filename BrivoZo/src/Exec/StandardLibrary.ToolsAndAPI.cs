/*
 * Exposes host features to scripts in a sandbox by registering classes, methods and functions in
 * its class pool. Each bind method looks up a script class by name in sandbox.ClassPool, sets its
 * base class with Extends, and for ShellOutput attaches a table of named overloads whose native
 * work is done by delegates in ToolsAndAPIHandlers. The tool classes and their views get only a
 * base class here: AppletKit for the tools, and View or TreeView for the views. bindAPI attaches
 * static functions and constants to built-in classes such as Int, String and Color, plus one
 * function with no owner class. Each registration pairs a name and a parameter signature string
 * with a return class, so overloads share a name and differ only in that string.
 */
namespace BrivoZo.Exec;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;

public partial class StandardLibrary
{
    /// <summary>
    /// Gives ShellOutput its base class and its output methods. Every entry here uses
    /// LiquidClass.None as both return class and fifth argument, except GetCursorX and GetInk.
    /// </summary>
    private void bindShellOutput()
    {
        // Every registration below goes to the class object that Find returns for "ShellOutput".
        LiquidClass liquidClass = sandbox.ClassPool.Find("ShellOutput");
        // Extends runs before any addMethod call, so ShellBuffer is already the base class when
        // the ShellOutput methods are attached.
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.ShellBuffer);
        // The "()" signature registers a parameterless Constructor. No other class bound in this
        // file gets a Constructor entry here.
        addMethod(liquidClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Constructor);
        // Content and the overloads below come in pairs that differ only in the type of the first
        // parameter, "color" or "Image". Each member of a pair has its own handler:
        // "(color,string)" goes to ShellOutput_Content_color_string and "(Image,string)" to
        // ShellOutput_Content_image_string.
        addMethod(liquidClass, "Content", "(color,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Content_color_string);
        addMethod(liquidClass, "Content", "(Image,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Content_image_string);
        // Details has six overloads, a color or Image followed by one, two or three strings. Only
        // the signature string tells them apart, so each combination needs its own line and
        // handler.
        addMethod(liquidClass, "Details", "(color,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Details_color_string);
        addMethod(liquidClass, "Details", "(Image,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Details_image_string);
        addMethod(liquidClass, "Details", "(color,string,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Details_color_string_string);
        addMethod(liquidClass, "Details", "(Image,string,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Details_image_string_string);
        addMethod(liquidClass, "Details", "(color,string,string,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Details_color_string_string_string);
        addMethod(liquidClass, "Details", "(Image,string,string,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Details_image_string_string_string);
        // GetCursorX returns Int and GetInk returns Color. These are the only ShellOutput entries
        // whose return class is not None.
        addMethod(liquidClass, "GetCursorX", "()", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_GetCursorX);
        addMethod(liquidClass, "GetInk", "()", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_GetInk);
        addMethod(liquidClass, "Header", "(color,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Header_color_string);
        // This Header overload takes a Font in place of the color. Content and Details swap color
        // for Image instead.
        addMethod(liquidClass, "Header", "(Font,string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Header_font_string);
        addMethod(liquidClass, "Highlight", "(color)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Highlight);
        addMethod(liquidClass, "Ink", "(color)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Ink);
        // Insert is overloaded on Image, on Image plus int, and on Text. The Text form has its own
        // handler, separate from the string overloads of Write.
        addMethod(liquidClass, "Insert", "(Image)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Insert_image);
        addMethod(liquidClass, "Insert", "(Image,int)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Insert_image_int);
        addMethod(liquidClass, "Insert", "(Text)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Insert_text);
        addMethod(liquidClass, "LineBreak", "()", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_LineBreak);
        // Write and WriteLine each have int, long, double and string overloads, with one handler
        // per type. WriteLine also has a separate "()" form, so supporting another value type
        // means adding an entry to each group.
        addMethod(liquidClass, "Write", "(int)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Write_int);
        addMethod(liquidClass, "Write", "(long)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Write_long);
        addMethod(liquidClass, "Write", "(double)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Write_double);
        addMethod(liquidClass, "Write", "(string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_Write_string);
        addMethod(liquidClass, "WriteLine", "()", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_WriteLine);
        addMethod(liquidClass, "WriteLine", "(int)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_WriteLine_int);
        addMethod(liquidClass, "WriteLine", "(long)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_WriteLine_long);
        addMethod(liquidClass, "WriteLine", "(double)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_WriteLine_double);
        addMethod(liquidClass, "WriteLine", "(string)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_WriteLine_string);
        // WriteTab takes a single int and is the last method registered on ShellOutput.
        addMethod(liquidClass, "WriteTab", "(int)", LiquidClass.None, LiquidClass.None, ToolsAndAPIHandlers.ShellOutput_WriteTab_int);
    }

    /// <summary>
    /// ShellView gets View as its base class and no methods of its own in this file.
    /// </summary>
    private void bindShellView()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("ShellView");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.View);
    }

    /// <summary>
    /// Debugger, Inspector, Monitor and ProcessManager all extend AppletKit. Each is followed by a
    /// method that binds its view class.
    /// </summary>
    private void bindDebugger()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("Debugger");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.AppletKit);
    }

    private void bindDebuggerView()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("DebuggerView");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.View);
    }

    private void bindInspector()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("Inspector");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.AppletKit);
    }

    private void bindInspectorView()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("InspectorView");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.View);
    }

    private void bindMonitor()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("Monitor");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.AppletKit);
    }

    private void bindMonitorView()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("MonitorView");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.View);
    }

    private void bindProcessManager()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("ProcessManager");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.AppletKit);
    }

    /// <summary>
    /// ProcessManagerView extends TreeView, while the other view classes in this file extend View.
    /// </summary>
    private void bindProcessManagerView()
    {
        LiquidClass liquidClass = sandbox.ClassPool.Find("ProcessManagerView");
        sandbox.ClassPool.Extends(liquidClass, LiquidClass.TreeView);
    }

    /// <summary>
    /// The first argument to addFunction is the owner class. This lets the same name, such as
    /// MaxValue, be registered once each for Int, Long and Double.
    /// </summary>
    private void bindAPI()
    {
        // Hash is registered with LiquidClass.None as owner, so it is not attached to any class.
        // Its parameter list is written in the name string, the signature argument is empty, and
        // API_GetHashCode serves it with an Int result.
        addFunction(LiquidClass.None, "Hash(string)", "", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.API_GetHashCode);
        // Constants such as MaxValue use an empty signature string, while parameterless calls such
        // as GetPlasma use "()". Neither takes arguments, but the two forms are registered
        // differently.
        addFunction(LiquidClass.Int, "MaxValue", "", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.Int_MaxValue);
        addFunction(LiquidClass.Int, "MinValue", "", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.Int_MinValue);
        addFunction(LiquidClass.Long, "MaxValue", "", LiquidClass.Long, LiquidClass.None, ToolsAndAPIHandlers.Long_MaxValue);
        addFunction(LiquidClass.Long, "MinValue", "", LiquidClass.Long, LiquidClass.None, ToolsAndAPIHandlers.Long_MinValue);
        // Epsilon, MaxValue, MinValue, NaN and both infinities on Double each have their own
        // handler, and all return Double.
        addFunction(LiquidClass.Double, "Epsilon", "", LiquidClass.Double, LiquidClass.None, ToolsAndAPIHandlers.Double_Epsilon);
        addFunction(LiquidClass.Double, "MaxValue", "", LiquidClass.Double, LiquidClass.None, ToolsAndAPIHandlers.Double_MaxValue);
        addFunction(LiquidClass.Double, "MinValue", "", LiquidClass.Double, LiquidClass.None, ToolsAndAPIHandlers.Double_MinValue);
        addFunction(LiquidClass.Double, "NaN", "", LiquidClass.Double, LiquidClass.None, ToolsAndAPIHandlers.Double_NaN);
        addFunction(LiquidClass.Double, "NegativeInfinity", "", LiquidClass.Double, LiquidClass.None, ToolsAndAPIHandlers.Double_NegativeInfinity);
        addFunction(LiquidClass.Double, "PositiveInfinity", "", LiquidClass.Double, LiquidClass.None, ToolsAndAPIHandlers.Double_PositiveInfinity);
        // Most String functions take the string they work on as an explicit first parameter; Left,
        // for example, is "(string,int)". Character and Space take only an int.
        addFunction(LiquidClass.String, "Character", "(int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Character_int);
        addFunction(LiquidClass.String, "Count", "(string,int)", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.String_Count);
        addFunction(LiquidClass.String, "EndsWith", "(string,string)", LiquidClass.Bool, LiquidClass.None, ToolsAndAPIHandlers.String_EndsWith);
        addFunction(LiquidClass.String, "Format", "(double,string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Format_double);
        // GetCharacter takes a string and an int and returns Int. Character works the other way,
        // taking an int and returning String.
        addFunction(LiquidClass.String, "GetCharacter", "(string,int)", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.String_GetCharacter);
        addFunction(LiquidClass.String, "GetLength", "(string)", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.String_GetLength);
        addFunction(LiquidClass.String, "IndexOf", "(string,string)", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.String_IndexOf);
        // The three-argument IndexOf adds an int and is a separate signature with its own handler,
        // String_IndexOf_2. Slice below follows the same pattern with String_Slice_2.
        addFunction(LiquidClass.String, "IndexOf", "(string,string,int)", LiquidClass.Int, LiquidClass.None, ToolsAndAPIHandlers.String_IndexOf_2);
        // Join takes "Array<string>" and an int. It is the only registration here whose parameter
        // list names a generic array type.
        addFunction(LiquidClass.String, "Join", "(Array<string>,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Join);
        addFunction(LiquidClass.String, "Left", "(string,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Left);
        addFunction(LiquidClass.String, "Pad", "(string,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Pad);
        addFunction(LiquidClass.String, "Repeat", "(string,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Repeat);
        addFunction(LiquidClass.String, "Replace", "(string,string,string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Replace);
        addFunction(LiquidClass.String, "Right", "(string,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Right);
        addFunction(LiquidClass.String, "Slice", "(string,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Slice);
        addFunction(LiquidClass.String, "Slice", "(string,int,int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Slice_2);
        addFunction(LiquidClass.String, "Space", "(int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Space);
        // Split is the only function whose fifth argument is not None. It returns Array paired
        // with String, the same pairing as the Array<string> that Join accepts.
        addFunction(LiquidClass.String, "Split", "(string,int)", LiquidClass.Array, LiquidClass.String, ToolsAndAPIHandlers.String_Split);
        addFunction(LiquidClass.String, "StartsWith", "(string,string)", LiquidClass.Bool, LiquidClass.None, ToolsAndAPIHandlers.String_StartsWith);
        addFunction(LiquidClass.String, "ToBin", "(int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_ToBin);
        addFunction(LiquidClass.String, "ToHex", "(int)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_ToHex);
        addFunction(LiquidClass.String, "ToLower", "(string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_ToLower);
        addFunction(LiquidClass.String, "ToUpper", "(string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_ToUpper);
        addFunction(LiquidClass.String, "Trim", "(string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_Trim);
        addFunction(LiquidClass.String, "TrimEnd", "(string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_TrimEnd);
        addFunction(LiquidClass.String, "TrimStart", "(string)", LiquidClass.String, LiquidClass.None, ToolsAndAPIHandlers.String_TrimStart);
        // The named colors from Black to Purple are constants with empty signatures. Each returns
        // Color from its own handler.
        addFunction(LiquidClass.Color, "Black", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Black);
        addFunction(LiquidClass.Color, "Gray", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Gray);
        addFunction(LiquidClass.Color, "Silver", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Silver);
        addFunction(LiquidClass.Color, "White", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_White);
        addFunction(LiquidClass.Color, "Red", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Red);
        addFunction(LiquidClass.Color, "Orange", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Orange);
        addFunction(LiquidClass.Color, "Yellow", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Yellow);
        addFunction(LiquidClass.Color, "Green", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Green);
        addFunction(LiquidClass.Color, "Blue", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Blue);
        addFunction(LiquidClass.Color, "Purple", "", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Purple);

        // The Color functions from here on take arguments. "float" appears in Darken, GetRandom,
        // Gradient, Lighten, RGBA and WithAlpha, while RGB and the WithRed, WithGreen and WithBlue
        // setters take byte.
        addFunction(LiquidClass.Color, "Darken", "(color,float)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Darken);
        addFunction(LiquidClass.Color, "Get", "(string)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Get);
        addFunction(LiquidClass.Color, "GetPlasma", "()", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_GetPlasma);
        addFunction(LiquidClass.Color, "GetRandom", "()", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_GetRandom);
        // GetRandom has a "()" form and a "(float)" form; the float form is handled by
        // Color_GetRandom_alpha.
        addFunction(LiquidClass.Color, "GetRandom", "(float)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_GetRandom_alpha);
        addFunction(LiquidClass.Color, "Gradient", "(color,color,float)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Gradient);
        // Gray is registered twice on Color: once as the constant with an empty signature and once
        // as this "(byte)" function. The signature string tells them apart.
        addFunction(LiquidClass.Color, "Gray", "(byte)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Gray_byte);
        addFunction(LiquidClass.Color, "Lighten", "(color,float)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Lighten);
        addFunction(LiquidClass.Color, "Negative", "(color)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_Negative);
        addFunction(LiquidClass.Color, "RGB", "(byte,byte,byte)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_RGB);
        // RGBA differs from RGB only by a fourth parameter, a float, and has its own handler.
        addFunction(LiquidClass.Color, "RGBA", "(byte,byte,byte,float)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_RGBA);
        addFunction(LiquidClass.Color, "WithAlpha", "(color,float)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_WithAlpha);
        addFunction(LiquidClass.Color, "WithBlue", "(color,byte)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_WithBlue);
        addFunction(LiquidClass.Color, "WithGreen", "(color,byte)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_WithGreen);
        addFunction(LiquidClass.Color, "WithRed", "(color,byte)", LiquidClass.Color, LiquidClass.None, ToolsAndAPIHandlers.Color_WithRed);
    }
}
