/*
 * Registers the native methods of the Liquid Console class. Each entry pairs a name and a
 * parameter signature with a routine that takes the Console from call.This and passes on the
 * arguments it reads by position from the call. Routines with no result return null. Getters
 * return a console property as the value the call pushes. Overloads such as Print(int) and
 * Print(string) are told apart only by their signature strings.
 */
using System;
using Console = BrivoZo.Liquid.Console;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        #region Console

        private void bindConsole()
        {
            var liquidClass = LiquidClass.Console;

            // In each registration the class given to native matches the declared return class, so
            // routines registered with LiquidClass.None return null.
            addMethod(liquidClass, "Clear", "()", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).Clear(); return null; }));
            // A Liquid char is an int: 'A' prints the letter.
            addMethod(liquidClass, "Print", "(int)", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).Print((char)call.Int(0)); return null; }));
            addMethod(liquidClass, "Print", "(string)", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).Print(call.String(0)); return null; }));
            addMethod(liquidClass, "PrintLine", "()", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).PrintLine(); return null; }));
            addMethod(liquidClass, "PrintLine", "(string)", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).PrintLine(call.String(0)); return null; }));
            addMethod(liquidClass, "PrintTab", "(int)", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).PrintTab(call.Int(0)); return null; }));
            // Ink and GetInk both go through the same Console.Ink property: the setter reads it as
            // a colour from argument 0, and the getter returns it as LiquidClass.Color.
            addMethod(liquidClass, "Ink", "(color)", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { (call.This as Console).Ink = call.Color(0); return null; }));
            addMethod(liquidClass, "GetInk", "()", LiquidClass.Color, LiquidClass.None, native(LiquidClass.Color, call => (call.This as Console).Ink));
            addMethod(liquidClass, "GetCursorX", "()", LiquidClass.Int, LiquidClass.None, native(LiquidClass.Int, call => (call.This as Console).CursorX));
            addMethod(liquidClass, "GetInputBuffer", "()", LiquidClass.String, LiquidClass.None, native(LiquidClass.String, call => (call.This as Console).InputBuffer));

            // Input is polled: the console sets the process Waiting, and the virtual machine calls
            // the routine again until the line or key is in. The result is what was typed.
            addMethod(liquidClass, "InputLine", "()", LiquidClass.String, LiquidClass.None, native(LiquidClass.String, call => (call.This as Console).InputLine() ? null : (call.This as Console).InputBuffer));
            // While Console.InputNumber still returns true, the routine yields 0, where InputLine
            // yields null. Once it returns false, the typed buffer is converted with Util.Double.
            addMethod(liquidClass, "InputNumber", "()", LiquidClass.Double, LiquidClass.None, native(LiquidClass.Double, call => (call.This as Console).InputNumber() ? 0 : Util.Double((call.This as Console).InputBuffer)));
            addMethod(liquidClass, "WaitKey", "()", LiquidClass.Int, LiquidClass.None, native(LiquidClass.Int, call => (call.This as Console).WaitKey()));
            // The int overload passes its argument straight to Console.WaitKey. Both overloads
            // return whatever int that call gives.
            addMethod(liquidClass, "WaitKey", "(int)", LiquidClass.Int, LiquidClass.None, native(LiquidClass.Int, call => (call.This as Console).WaitKey(call.Int(0))));
        }

        #endregion
    }
}
