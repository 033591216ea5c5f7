/*
 * Exposes VM native routines for ShellOutput, global number constants, string operations and
 * colour operations as static FunctionDelegate fields built by the call, get and native helpers.
 * Each delegate reads its arguments from the NativeCall by position using typed accessors such as
 * Int, String, Color and Object. It then hands them to ShellOutput, to the framework or to
 * Sprockets.Color, and declares the result's LiquidClass. Strings going back to the VM become
 * StringPool entries, and the strings helper collects them into a List, HashSet or Array. Index
 * arguments to the string routines are clamped instead of rejected, mostly through slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivoZo.Liquid;
using Color = BrivoZo.Sprockets.Color;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        /// <summary>
        /// The native routines StandardLibrary.ToolsAndAPI.cs (and StandardLibrary.DataAndMedia.cs)
        /// registers, in the VM's convention: ShellOutput's, each calling the class's own method,
        /// and the global functions of Int, Long, Double, String and Color.
        /// </summary>
        private static class ToolsAndAPIHandlers
        {
            /// <summary>
            /// A List, HashSet or Array of the strings, for the process; it holds its own copies.
            /// </summary>
            internal static int strings(NativeCall c, LiquidClass collectionClass, IEnumerable<string> values)
            {
                // The pool is fetched once and used for every entry below; each entry is created
                // with the id of the collection that holds it.
                StringPool pool = c.Sandbox.StringPool;
                switch (collectionClass)
                {
                    // Values are added in enumeration order, and duplicates are kept.
                    case LiquidClass.List:
                        // The list takes String as its element class and the calling process's id.
                        var list = c.Sandbox.ObjectFactory.NewList(LiquidClass.String, c.Process.ThisId);
                        foreach (string s in values) list.Add(pool.New(list.ThisId, s));
                        return list.ThisId;
                    case LiquidClass.HashSet:
                        var set = c.Sandbox.ObjectFactory.NewHashSet(LiquidClass.String, c.Process.ThisId);
                        // Distinct removes repeated strings before any pool entry is made, so
                        // ["a","a"] makes a single entry.
                        foreach (string s in values.Distinct())
                        {
                            int id = pool.New(set.ThisId, s);
                            set.Add(id);
                            // Free runs only after Add has been given the id, never before.
                            pool.Free(id);
                        }
                        return set.ThisId;
                    // Any class other than List or HashSet falls through to here, so the result is
                    // an Array.
                    default:
                        // The values are materialised first because NewArray needs the length up
                        // front; the enumerable is then read only once.
                        string[] array = values.ToArray();
                        var items = c.Sandbox.ObjectFactory.NewArray(LiquidClass.String, array.Length, c.Process.ThisId);
                        // Items is filled by index, so the order of values is kept.
                        for (int i = 0; i < array.Length; i++) items.Items[i] = pool.New(items.ThisId, array[i]);
                        return items.ThisId;
                }
            }

            /// <summary>
            /// The strings of an Array of strings argument.
            /// </summary>
            internal static string[] strings(NativeCall c, int i) =>
                ((Liquid.Array)c.Object(i)).Items.Select(id => c.Sandbox.StringPool[id]).ToArray();

            /// <summary>
            /// The characters s[start..end) with negative positions counted from the end, both
            /// kept within the string.
            /// </summary>
            private static string slice(string s, int start, int end)
            {
                // Negative positions are counted from the end, then clamped to [0, Length];
                // slice("hello", -3, 5) gives start 2 and end 5, which yields "llo". A start of 10
                // clamps to 5, which yields "".
                start = Math.Max(0, Math.Min(s.Length, start < 0 ? s.Length + start : start));
                // End is never less than start, so Substring never sees a negative length;
                // slice("hello", 3, 1) returns "".
                end = Math.Max(start, Math.Min(s.Length, end < 0 ? s.Length + end : end));
                // Because of the two clamps, Substring cannot throw for any int inputs.
                return s.Substring(start, end - start);
            }

            // ShellOutput

            internal static readonly FunctionDelegate ShellOutput_Constructor = call<ShellOutput>((o, c) => o.Constructor());
            /// <summary>
            /// The Content, Details and Header overloads differ in argument 0 (Color, Image or
            /// Font), so the registered name chooses which accessor or cast is used.
            /// </summary>
            internal static readonly FunctionDelegate ShellOutput_Content_color_string = call<ShellOutput>((o, c) => o.Content(c.Color(0), c.String(1)));
            internal static readonly FunctionDelegate ShellOutput_Content_image_string = call<ShellOutput>((o, c) => o.Content((Image)c.Object(0), c.String(1)));
            internal static readonly FunctionDelegate ShellOutput_Details_color_string = call<ShellOutput>((o, c) => o.Details(c.Color(0), c.String(1)));
            internal static readonly FunctionDelegate ShellOutput_Details_image_string = call<ShellOutput>((o, c) => o.Details((Image)c.Object(0), c.String(1)));
            internal static readonly FunctionDelegate ShellOutput_Details_color_string_string = call<ShellOutput>((o, c) => o.Details(c.Color(0), c.String(1), c.String(2)));
            internal static readonly FunctionDelegate ShellOutput_Details_image_string_string = call<ShellOutput>((o, c) => o.Details((Image)c.Object(0), c.String(1), c.String(2)));
            internal static readonly FunctionDelegate ShellOutput_Details_color_string_string_string = call<ShellOutput>((o, c) => o.Details(c.Color(0), c.String(1), c.String(2), c.String(3)));
            internal static readonly FunctionDelegate ShellOutput_Details_image_string_string_string = call<ShellOutput>((o, c) => o.Details((Image)c.Object(0), c.String(1), c.String(2), c.String(3)));
            /// <summary>
            /// Getters declare their result class (Int here, Color for Ink), while call-based
            /// entries return no declared class.
            /// </summary>
            internal static readonly FunctionDelegate ShellOutput_GetCursorX = get<ShellOutput>(LiquidClass.Int, (o, c) => o.CursorX);
            internal static readonly FunctionDelegate ShellOutput_GetInk = get<ShellOutput>(LiquidClass.Color, (o, c) => o.Ink);
            internal static readonly FunctionDelegate ShellOutput_Header_color_string = call<ShellOutput>((o, c) => o.Header(c.Color(0), c.String(1)));
            internal static readonly FunctionDelegate ShellOutput_Header_font_string = call<ShellOutput>((o, c) => o.Header((Font)c.Object(0), c.String(1)));
            internal static readonly FunctionDelegate ShellOutput_Highlight = call<ShellOutput>((o, c) => o.Highlight(c.Color(0)));
            /// <summary>
            /// The Ink setter is a plain call, and it takes the new colour from argument 0.
            /// </summary>
            internal static readonly FunctionDelegate ShellOutput_Ink = call<ShellOutput>((o, c) => o.Ink = c.Color(0));
            internal static readonly FunctionDelegate ShellOutput_Insert_image = call<ShellOutput>((o, c) => o.Insert((Image)c.Object(0)));
            internal static readonly FunctionDelegate ShellOutput_Insert_image_int = call<ShellOutput>((o, c) => o.Insert((Image)c.Object(0), c.Int(1)));
            internal static readonly FunctionDelegate ShellOutput_Insert_text = call<ShellOutput>((o, c) => o.Insert((Text)c.Object(0)));
            internal static readonly FunctionDelegate ShellOutput_LineBreak = call<ShellOutput>((o, c) => o.LineBreak());
            /// <summary>
            /// Numbers are turned into text with Convert.ToString under the current culture before
            /// they reach Write, so a double may print with a comma as its decimal separator.
            /// </summary>
            internal static readonly FunctionDelegate ShellOutput_Write_int = call<ShellOutput>((o, c) => o.Write(Convert.ToString(c.Int(0))));
            internal static readonly FunctionDelegate ShellOutput_Write_long = call<ShellOutput>((o, c) => o.Write(Convert.ToString(c.Long(0))));
            internal static readonly FunctionDelegate ShellOutput_Write_double = call<ShellOutput>((o, c) => o.Write(Convert.ToString(c.Double(0))));
            internal static readonly FunctionDelegate ShellOutput_Write_string = call<ShellOutput>((o, c) => o.Write(c.String(0)));
            internal static readonly FunctionDelegate ShellOutput_WriteLine = call<ShellOutput>((o, c) => o.WriteLine());
            internal static readonly FunctionDelegate ShellOutput_WriteLine_int = call<ShellOutput>((o, c) => o.WriteLine(Convert.ToString(c.Int(0))));
            internal static readonly FunctionDelegate ShellOutput_WriteLine_long = call<ShellOutput>((o, c) => o.WriteLine(Convert.ToString(c.Long(0))));
            internal static readonly FunctionDelegate ShellOutput_WriteLine_double = call<ShellOutput>((o, c) => o.WriteLine(Convert.ToString(c.Double(0))));
            internal static readonly FunctionDelegate ShellOutput_WriteLine_string = call<ShellOutput>((o, c) => o.WriteLine(c.String(0)));
            /// <summary>
            /// The tab width is passed through as the raw int argument.
            /// </summary>
            internal static readonly FunctionDelegate ShellOutput_WriteTab_int = call<ShellOutput>((o, c) => o.WriteTab(c.Int(0)));

            // Global functions: the BASIC's HASH, and the values of the number types

            internal static readonly FunctionDelegate API_GetHashCode = native(LiquidClass.Int, c => Util.Hash(c.String(0)));
            /// <summary>
            /// The constant entries read no arguments.
            /// </summary>
            internal static readonly FunctionDelegate Int_MaxValue = native(LiquidClass.Int, c => int.MaxValue);
            internal static readonly FunctionDelegate Int_MinValue = native(LiquidClass.Int, c => int.MinValue);
            internal static readonly FunctionDelegate Long_MaxValue = native(LiquidClass.Long, c => long.MaxValue);
            internal static readonly FunctionDelegate Long_MinValue = native(LiquidClass.Long, c => long.MinValue);
            /// <summary>
            /// double.Epsilon is the smallest positive subnormal double, not the gap between 1.0
            /// and the next double.
            /// </summary>
            internal static readonly FunctionDelegate Double_Epsilon = native(LiquidClass.Double, c => double.Epsilon);
            internal static readonly FunctionDelegate Double_MaxValue = native(LiquidClass.Double, c => double.MaxValue);
            /// <summary>
            /// double.MinValue is the most negative finite double, not the smallest positive one.
            /// </summary>
            internal static readonly FunctionDelegate Double_MinValue = native(LiquidClass.Double, c => double.MinValue);
            internal static readonly FunctionDelegate Double_NaN = native(LiquidClass.Double, c => double.NaN);
            internal static readonly FunctionDelegate Double_NegativeInfinity = native(LiquidClass.Double, c => double.NegativeInfinity);
            internal static readonly FunctionDelegate Double_PositiveInfinity = native(LiquidClass.Double, c => double.PositiveInfinity);

            // String: a character is its code

            internal static readonly FunctionDelegate String_Character_int = native(LiquidClass.String, c => ((char)c.Int(0)).ToString());
            /// <summary>
            /// Counts the characters whose code equals argument 1, comparing chars as ints;
            /// Count("banana", 97) gives 3.
            /// </summary>
            internal static readonly FunctionDelegate String_Count = native(LiquidClass.Int, c => c.String(0).Count(ch => ch == c.Int(1)));
            internal static readonly FunctionDelegate String_EndsWith = native(LiquidClass.Bool, c => c.String(0).EndsWith(c.String(1), StringComparison.Ordinal));
            internal static readonly FunctionDelegate String_Format_double = native(LiquidClass.String, c => c.Double(0).ToString(c.String(1)));
            /// <summary>
            /// An index outside the string returns 0 and does not throw; for "abc", index 1 gives
            /// 98 and index 3 gives 0.
            /// </summary>
            internal static readonly FunctionDelegate String_GetCharacter = native(LiquidClass.Int, c => c.Int(1) >= 0 && c.Int(1) < c.String(0).Length ? c.String(0)[c.Int(1)] : 0);
            internal static readonly FunctionDelegate String_GetLength = native(LiquidClass.Int, c => c.String(0).Length);
            /// <summary>
            /// Ordinal search, returning -1 when the string is not found.
            /// </summary>
            internal static readonly FunctionDelegate String_IndexOf = native(LiquidClass.Int, c => c.String(0).IndexOf(c.String(1), StringComparison.Ordinal));
            /// <summary>
            /// The start index is clamped to [0, Length] so IndexOf cannot throw; for "abc" with
            /// start 7 the search begins at 3 and returns -1 unless the search string is empty.
            /// </summary>
            internal static readonly FunctionDelegate String_IndexOf_2 = native(LiquidClass.Int, c => c.String(0).IndexOf(c.String(1), Math.Max(0, Math.Min(c.String(0).Length, c.Int(2))), StringComparison.Ordinal));
            /// <summary>
            /// The separator is the single character whose code is argument 1; argument 0 must be
            /// an Array of strings.
            /// </summary>
            internal static readonly FunctionDelegate String_Join = native(LiquidClass.String, c => string.Join(((char)c.Int(1)).ToString(), strings(c, 0)));
            /// <summary>
            /// A negative count becomes 0, and a count past the end is clamped by slice, so
            /// Left("hello", 10) gives "hello".
            /// </summary>
            internal static readonly FunctionDelegate String_Left = native(LiquidClass.String, c => slice(c.String(0), 0, Math.Max(0, c.Int(1))));
            /// <summary>
            /// Pads on the right with spaces up to the width; a negative width becomes 0, which
            /// leaves the string unchanged.
            /// </summary>
            internal static readonly FunctionDelegate String_Pad = native(LiquidClass.String, c => c.String(0).PadRight(Math.Max(0, c.Int(1))));
            /// <summary>
            /// A count of zero or less gives "".
            /// </summary>
            internal static readonly FunctionDelegate String_Repeat = native(LiquidClass.String, c => string.Concat(Enumerable.Repeat(c.String(0), Math.Max(0, c.Int(1)))));
            /// <summary>
            /// An empty search string returns the input unchanged, because String.Replace throws on
            /// an empty old value.
            /// </summary>
            internal static readonly FunctionDelegate String_Replace = native(LiquidClass.String, c => c.String(1) == "" ? c.String(0) : c.String(0).Replace(c.String(1), c.String(2)));
            /// <summary>
            /// Takes the last n characters; Right("hello", 2) uses slice from 3 to 5 and gives
            /// "lo".
            /// </summary>
            internal static readonly FunctionDelegate String_Right = native(LiquidClass.String, c => slice(c.String(0), c.String(0).Length - Math.Max(0, c.Int(1)), c.String(0).Length));
            /// <summary>
            /// Runs from the start to the end, and a negative start counts back from the end, so
            /// Slice("hello", -2) gives "lo".
            /// </summary>
            internal static readonly FunctionDelegate String_Slice = native(LiquidClass.String, c => slice(c.String(0), c.Int(1), c.String(0).Length));
            internal static readonly FunctionDelegate String_Slice_2 = native(LiquidClass.String, c => slice(c.String(0), c.Int(1), c.Int(2)));
            internal static readonly FunctionDelegate String_Space = native(LiquidClass.String, c => new string(' ', Math.Max(0, c.Int(0))));
            /// <summary>
            /// Splits on one character code and always returns an Array; empty pieces are kept, so
            /// "a,,b" split on 44 gives three items.
            /// </summary>
            internal static readonly FunctionDelegate String_Split = native(LiquidClass.Array, c => strings(c, LiquidClass.Array, c.String(0).Split((char)c.Int(1))));
            internal static readonly FunctionDelegate String_StartsWith = native(LiquidClass.Bool, c => c.String(0).StartsWith(c.String(1), StringComparison.Ordinal));
            /// <summary>
            /// A negative int prints as its 32-bit two's complement; 5 gives "101".
            /// </summary>
            internal static readonly FunctionDelegate String_ToBin = native(LiquidClass.String, c => Convert.ToString(c.Int(0), 2));
            /// <summary>
            /// Prints uppercase hex without a prefix; 255 gives "FF" and -1 gives "FFFFFFFF".
            /// </summary>
            internal static readonly FunctionDelegate String_ToHex = native(LiquidClass.String, c => c.Int(0).ToString("X"));
            /// <summary>
            /// ToLower and ToUpper use the current culture, while the searches above are ordinal.
            /// </summary>
            internal static readonly FunctionDelegate String_ToLower = native(LiquidClass.String, c => c.String(0).ToLower());
            internal static readonly FunctionDelegate String_ToUpper = native(LiquidClass.String, c => c.String(0).ToUpper());
            internal static readonly FunctionDelegate String_Trim = native(LiquidClass.String, c => c.String(0).Trim());
            internal static readonly FunctionDelegate String_TrimEnd = native(LiquidClass.String, c => c.String(0).TrimEnd());
            internal static readonly FunctionDelegate String_TrimStart = native(LiquidClass.String, c => c.String(0).TrimStart());

            // Color: the named colours and the mixes of Sprockets.Color

            internal static readonly FunctionDelegate Color_Black = native(LiquidClass.Color, c => Color.Cast("black"));
            internal static readonly FunctionDelegate Color_Gray = native(LiquidClass.Color, c => Color.Cast("gray"));
            internal static readonly FunctionDelegate Color_Silver = native(LiquidClass.Color, c => Color.Cast("silver"));
            internal static readonly FunctionDelegate Color_White = native(LiquidClass.Color, c => Color.Cast("white"));
            internal static readonly FunctionDelegate Color_Red = native(LiquidClass.Color, c => Color.Cast("red"));
            internal static readonly FunctionDelegate Color_Orange = native(LiquidClass.Color, c => Color.Cast("orange"));
            internal static readonly FunctionDelegate Color_Yellow = native(LiquidClass.Color, c => Color.Cast("yellow"));
            internal static readonly FunctionDelegate Color_Green = native(LiquidClass.Color, c => Color.Cast("green"));
            internal static readonly FunctionDelegate Color_Blue = native(LiquidClass.Color, c => Color.Cast("blue"));
            internal static readonly FunctionDelegate Color_Purple = native(LiquidClass.Color, c => Color.Cast("purple"));
            internal static readonly FunctionDelegate Color_Darken = native(LiquidClass.Color, c => Color.Darken(c.Color(0), c.Float(1)));
            /// <summary>
            /// The colour is looked up from any string argument by the same Cast used for the fixed
            /// names above.
            /// </summary>
            internal static readonly FunctionDelegate Color_Get = native(LiquidClass.Color, c => Color.Cast(c.String(0)));
            internal static readonly FunctionDelegate Color_GetPlasma = native(LiquidClass.Color, c => Color.Plasma);
            internal static readonly FunctionDelegate Color_GetRandom = native(LiquidClass.Color, c => Color.Random);
            /// <summary>
            /// Argument 0 is the alpha applied to a fresh random colour.
            /// </summary>
            internal static readonly FunctionDelegate Color_GetRandom_alpha = native(LiquidClass.Color, c => Color.WithAlpha(Color.Random, c.Float(0)));
            internal static readonly FunctionDelegate Color_Gradient = native(LiquidClass.Color, c => Color.Gradient(c.Color(0), c.Color(1), c.Float(2)));
            /// <summary>
            /// The single int argument is used for all three bytes at full alpha; the byte cast
            /// keeps only the low 8 bits, so 300 becomes 44.
            /// </summary>
            internal static readonly FunctionDelegate Color_Gray_byte = native(LiquidClass.Color, c => Color.Cast((byte)c.Int(0), (byte)c.Int(0), (byte)c.Int(0), 1f));
            internal static readonly FunctionDelegate Color_Lighten = native(LiquidClass.Color, c => Color.Lighten(c.Color(0), c.Float(1)));
            internal static readonly FunctionDelegate Color_Negative = native(LiquidClass.Color, c => Color.Negative(c.Color(0)));
            /// <summary>
            /// Each int is truncated to a byte as in the gray overload, with alpha fixed at 1.
            /// </summary>
            internal static readonly FunctionDelegate Color_RGB = native(LiquidClass.Color, c => Color.Cast((byte)c.Int(0), (byte)c.Int(1), (byte)c.Int(2), 1f));
            internal static readonly FunctionDelegate Color_RGBA = native(LiquidClass.Color, c => Color.Cast((byte)c.Int(0), (byte)c.Int(1), (byte)c.Int(2), c.Float(3)));
            internal static readonly FunctionDelegate Color_WithAlpha = native(LiquidClass.Color, c => Color.WithAlpha(c.Color(0), c.Float(1)));
            /// <summary>
            /// Keeps every bit of the colour value except bits 16 to 23, then ORs the low byte of
            /// argument 1 into them; an argument of 0x1FF contributes 0xFF.
            /// </summary>
            internal static readonly FunctionDelegate Color_WithBlue = native(LiquidClass.Color, c => (c.Color(0) & 0xFF00FFFF) | ((uint)(byte)c.Int(1) << 16));
            /// <summary>
            /// The same pattern as above, but for bits 8 to 15.
            /// </summary>
            internal static readonly FunctionDelegate Color_WithGreen = native(LiquidClass.Color, c => (c.Color(0) & 0xFFFF00FF) | ((uint)(byte)c.Int(1) << 8));
            /// <summary>
            /// The same pattern for bits 0 to 7, which need no shift.
            /// </summary>
            internal static readonly FunctionDelegate Color_WithRed = native(LiquidClass.Color, c => (c.Color(0) & 0xFFFFFF00) | (byte)c.Int(1));
        }
    }
}
