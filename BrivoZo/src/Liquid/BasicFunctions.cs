/*
 * Connects BASIC built-in names to C# callbacks. InstallVariables registers reserved variables,
 * whose callbacks take only the interpreter, and InstallFunctions registers functions, whose
 * callbacks also receive the evaluated argument list; both must run on an interpreter before those
 * names can resolve. Most function bodies first pass their arguments through parseArguments, whose
 * type string ('#' for a real, '$' for a string) fixes the count and types and raises
 * BasicException otherwise. They then compute the result with .NET library calls or forward it to
 * BasicView, Sprockets, Files or Util, and USING$ is the only caller of the two printUsing
 * overloads. Shared state is small: RND keeps its last draw in a static field common to all
 * interpreters, ELAPSEDTIME keeps its mark on the interpreter, and the file dialogs and colour
 * picker reset the process's LastTime after blocking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BrivoZo.Liquid
{
    public class BasicFunctions
    {
        //
        // Misc
        //
        public static void InstallVariables(BasicInterpreter basicInterpreter)
        {
            // Each call pairs a lower-case BASIC name with a callback that takes only the
            // interpreter. The '$' suffix is part of the name itself, so "time" and "time$" are
            // two separate entries with different callbacks.
            basicInterpreter.AddReservedVariable("timer", Timer);
            basicInterpreter.AddReservedVariable("time", Time);
            basicInterpreter.AddReservedVariable("elapsedtime", ElapsedTime);
            basicInterpreter.AddReservedVariable("time$", TimeS);
            basicInterpreter.AddReservedVariable("date$", DateS);
            basicInterpreter.AddReservedVariable("guid$", GuidS);
            basicInterpreter.AddReservedVariable("err", Err);
            basicInterpreter.AddReservedVariable("erl", Erl);
            basicInterpreter.AddReservedVariable("inkey$", InKeyS);
            basicInterpreter.AddReservedVariable("freefile", FreeFile);
            basicInterpreter.AddReservedVariable("curdir$", CurDirS);
            basicInterpreter.AddReservedVariable("rootdir$", RootDirS);
            
            //
            // Resident Mode Specific
            //
            basicInterpreter.AddReservedVariable("cursorx", CursorX);
            // The entries from cursorx onward read from the interpreter's BasicView, its TextMap,
            // Sprockets.Input or Program.RenderEngine, so reading them depends on those objects
            // being available for the running program.
            basicInterpreter.AddReservedVariable("cursory", CursorY);
            basicInterpreter.AddReservedVariable("mousex", MouseX);
            basicInterpreter.AddReservedVariable("mousey", MouseY);
            basicInterpreter.AddReservedVariable("mousewheel", MouseWheel);
            basicInterpreter.AddReservedVariable("mousebutton", MouseButton);
            basicInterpreter.AddReservedVariable("screenwidth", ScreenWidth);
            basicInterpreter.AddReservedVariable("screenheight", ScreenHeight);
            basicInterpreter.AddReservedVariable("fps", FPS);
            basicInterpreter.AddReservedVariable("textcolumns", TextColumns);
            basicInterpreter.AddReservedVariable("textrows", TextRows);
            basicInterpreter.AddReservedVariable("freetileset", FreeTileSet);
            basicInterpreter.AddReservedVariable("freetilemap", FreeTileMap);
            basicInterpreter.AddReservedVariable("freefont", FreeFont);
            basicInterpreter.AddReservedVariable("freebitmap", FreeBitmap);
            basicInterpreter.AddReservedVariable("freepattern", FreePattern);
            basicInterpreter.AddReservedVariable("freelayer", FreeLayer);
            basicInterpreter.AddReservedVariable("freesprite", FreeSprite);
            basicInterpreter.AddReservedVariable("freesound", FreeSound);
            basicInterpreter.AddReservedVariable("rndcolor", RndColor);
            basicInterpreter.AddReservedVariable("plasmacolor", PlasmaColor);
            basicInterpreter.AddReservedVariable("installedvoices$", InstalledVoicesS);
            basicInterpreter.AddReservedVariable("copilot", Copilot);
            basicInterpreter.AddReservedVariable("chaterror$", ChatErrorS);
        }

        /// <summary>
        /// Functions are registered without a fixed arity. Each callback checks its own argument
        /// count, so names such as round, mid$ or instr accept several forms, min and max take two
        /// or more arguments, chr$ takes one or more and concat$ takes any number.
        /// </summary>
        public static void InstallFunctions(BasicInterpreter basicInterpreter)
        {
            //
            // Misc
            //
            basicInterpreter.AddFunction("err$", ErrS);
            basicInterpreter.AddFunction("val", Val);
            basicInterpreter.AddFunction("str$", StrS);
            basicInterpreter.AddFunction("bin$", BinS);
            basicInterpreter.AddFunction("oct$", OctS);
            basicInterpreter.AddFunction("hex$", HexS);
            basicInterpreter.AddFunction("abs", Abs);
            basicInterpreter.AddFunction("atn", Atn);
            basicInterpreter.AddFunction("ceil", Ceil);
            basicInterpreter.AddFunction("clamp", Clamp);
            basicInterpreter.AddFunction("cos", Cos);
            basicInterpreter.AddFunction("deg", Deg);
            basicInterpreter.AddFunction("exp", Exp);
            basicInterpreter.AddFunction("floor", Floor);
            basicInterpreter.AddFunction("int", Int);
            basicInterpreter.AddFunction("log", Log);
            basicInterpreter.AddFunction("min", Min);
            basicInterpreter.AddFunction("max", Max);
            basicInterpreter.AddFunction("rad", Rad);
            basicInterpreter.AddFunction("range", Range);
            basicInterpreter.AddFunction("rnd", Rnd);
            basicInterpreter.AddFunction("round", Round);
            basicInterpreter.AddFunction("sgn", Sgn);
            basicInterpreter.AddFunction("sin", Sin);
            basicInterpreter.AddFunction("sqr", Sqr);
            basicInterpreter.AddFunction("tan", Tan);
            basicInterpreter.AddFunction("asc", Asc);
            basicInterpreter.AddFunction("chr$", ChrS);
            basicInterpreter.AddFunction("concat$", ConcatS);
            basicInterpreter.AddFunction("export$", ExportS);
            basicInterpreter.AddFunction("hash", Hash);
            basicInterpreter.AddFunction("instr", Instr);
            basicInterpreter.AddFunction("lcase$", LCaseS);
            basicInterpreter.AddFunction("left$", LeftS);
            basicInterpreter.AddFunction("len", Len);
            basicInterpreter.AddFunction("ltrim$", LTrimS);
            basicInterpreter.AddFunction("mid$", MidS);
            basicInterpreter.AddFunction("parse$", ParseS);
            basicInterpreter.AddFunction("parsecount", ParseCount);
            basicInterpreter.AddFunction("regexpr", RegExpr);
            basicInterpreter.AddFunction("regrepl$", RegReplS);
            basicInterpreter.AddFunction("right$", RightS);
            basicInterpreter.AddFunction("rtrim$", RTrimS);
            basicInterpreter.AddFunction("space$", SpaceS);
            basicInterpreter.AddFunction("strdelete$", StrDeleteS);
            basicInterpreter.AddFunction("strinsert$", StrInsertS);
            basicInterpreter.AddFunction("strrepeat$", StrRepeatS);
            basicInterpreter.AddFunction("strreplace$", StrReplaceS);
            basicInterpreter.AddFunction("strreverse$", StrReverseS);
            basicInterpreter.AddFunction("trim$", TrimS);
            basicInterpreter.AddFunction("ucase$", UCaseS);
            basicInterpreter.AddFunction("using$", UsingS);
            basicInterpreter.AddFunction("dir$", DirS);
            basicInterpreter.AddFunction("exists", Exists);
            basicInterpreter.AddFunction("eof", EOF);
            basicInterpreter.AddFunction("loc", LOC);
            basicInterpreter.AddFunction("lof", LOF);
            basicInterpreter.AddFunction("fileopen$", FileOpenS);
            basicInterpreter.AddFunction("filesaveas$", FileSaveAsS);
            basicInterpreter.AddFunction("dberror$", DBErrorS);
            basicInterpreter.AddFunction("dbnames$", DBNamesS);
            basicInterpreter.AddFunction("eoq", EOQ);

            //
            // Resident Mode Specific
            //
            basicInterpreter.AddFunction("keydown", KeyDown);
            // The functions from keydown onward query keyboard state, colours, or the BasicView's
            // tile maps, bitmaps and sprites. Most of them only truncate their numeric arguments
            // to int and forward them, with no range checks of their own, except the key
            // functions, which limit the code to 0 to 255.
            basicInterpreter.AddFunction("keyup", KeyUp);
            basicInterpreter.AddFunction("keypressed", KeyPressed);
            basicInterpreter.AddFunction("hsv", HSV);
            basicInterpreter.AddFunction("rgb", RGB);
            basicInterpreter.AddFunction("getred", GetRed);
            basicInterpreter.AddFunction("getgreen", GetGreen);
            basicInterpreter.AddFunction("getblue", GetBlue);
            basicInterpreter.AddFunction("getalpha", GetAlpha);
            basicInterpreter.AddFunction("clut", Clut);
            basicInterpreter.AddFunction("colorpicker", ColorPicker);
            basicInterpreter.AddFunction("tilemapcolumns", TileMapColumns);
            basicInterpreter.AddFunction("tilemaprows", TileMapRows);
            basicInterpreter.AddFunction("char", Char);
            basicInterpreter.AddFunction("char$", CharS);
            basicInterpreter.AddFunction("peektile", PeekTile);
            basicInterpreter.AddFunction("peekink", PeekInk);
            basicInterpreter.AddFunction("peekhighlight", PeekHighlight);
            basicInterpreter.AddFunction("gettile", GetTile);
            basicInterpreter.AddFunction("shiftx", ShiftX);
            basicInterpreter.AddFunction("shifty", ShiftY);
            basicInterpreter.AddFunction("bitmapwidth", BitmapWidth);
            basicInterpreter.AddFunction("bitmapheight", BitmapHeight);
            basicInterpreter.AddFunction("peek", Peek);
            basicInterpreter.AddFunction("point", Point);
            basicInterpreter.AddFunction("sample", Sample);
            basicInterpreter.AddFunction("copy$", CopyS);
            basicInterpreter.AddFunction("sheetnames$", SheetNamesS);
            basicInterpreter.AddFunction("spritex", SpriteX);
            basicInterpreter.AddFunction("spritey", SpriteY);
            basicInterpreter.AddFunction("inside", Inside);
            basicInterpreter.AddFunction("intersect", Intersect);
            basicInterpreter.AddFunction("touch", Touch);
            basicInterpreter.AddFunction("hover", Hover);
            basicInterpreter.AddFunction("clicked", Clicked);
        }

        //
        // Variables
        //
        public static Value Timer(BasicInterpreter basicInterpreter)
        {
            // Seconds since local midnight, truncated by the int cast; for example 13:00:30.7
            // gives 46830. The count restarts at 0 at midnight, so differences taken across
            // midnight come out negative.
            return new Value((int)DateTime.Now.TimeOfDay.TotalSeconds);
        }

        public static Value Time(BasicInterpreter basicInterpreter)
        {
            // Returns Program.SystemClock as is. ELAPSEDTIME reads the same clock, so both are in
            // the same units.
            return new Value(Program.SystemClock);
        }

        /// <summary>
        /// Returns the clock ticks since the previous read and then resets the mark, so two reads
        /// in a row measure the interval between them. The first read, while the stored value is 0,
        /// only sets the mark and returns 0.
        /// </summary>
        public static Value ElapsedTime(BasicInterpreter basicInterpreter)
        {
            // The mark is stored on the interpreter instance, so each interpreter measures its own
            // intervals; 0 doubles as the state for no mark yet.
            int elapsedTime = 0;
            if (basicInterpreter.ElapsedTime == 0)
            {
                basicInterpreter.ElapsedTime = Program.SystemClock;
            }
            else
            {
                elapsedTime = Program.SystemClock - basicInterpreter.ElapsedTime;
                basicInterpreter.ElapsedTime = Program.SystemClock;
            }
            return new Value(elapsedTime);
        }

        public static Value TimeS(BasicInterpreter basicInterpreter)
        {
            // HH gives a 24-hour clock, for example 09:05:07. In a .NET custom format ':' stands
            // for the current culture's time separator, so the separator can differ by culture.
            return new Value(DateTime.Now.ToString("HH:mm:ss"));
        }

        public static Value DateS(BasicInterpreter basicInterpreter)
        {
            // Month first, then day, then a four-digit year. The '/' in a .NET custom format is
            // the current culture's date separator, so a culture whose separator is '.' prints
            // dots instead.
            return new Value(DateTime.Now.ToString("MM/dd/yyyy"));
        }

        public static Value GuidS(BasicInterpreter basicInterpreter)
        {
            // A fresh random GUID on every read, in the default .NET form: 32 lower-case hex
            // digits in five hyphenated groups, 36 characters in all.
            return new Value(Guid.NewGuid().ToString());
        }

        public static Value Err(BasicInterpreter basicInterpreter)
        {
            // The BasicError enum is cast to its underlying integer, which ERR$ accepts back to
            // look up the message text.
            return new Value((int)basicInterpreter.Error);
        }

        public static Value Erl(BasicInterpreter basicInterpreter)
        {
            // The line number the interpreter recorded with the last error; this callback only
            // reads it.
            return new Value(basicInterpreter.ErrorLineNumber);
            
        }

        public static Value InKeyS(BasicInterpreter basicInterpreter)
        {
            // The cast turns the code into a single UTF-16 character, so a code of 65 returns "A".
            int key = basicInterpreter.GetKey();
            // A key code of 0 means no key is waiting, and in that case an empty string is
            // returned instead of a NUL character.
            char ch = (char)key;
            if (key == 0)
            {
                return Value.Empty;
            }
            else
            {
                return new Value(ch.ToString());
            }
        }

        public static Value FreeFile(BasicInterpreter basicInterpreter)
        {
            // The number is chosen by basicFreeFile and only wrapped here. EOF, LOC and LOF accept
            // file numbers from 1 to BasicInterpreter.MAX_FILES.
            return new Value(basicInterpreter.basicFreeFile());
        }

        public static Value CurDirS(BasicInterpreter basicInterpreter)
        {
            // The interpreter's current directory, the same one DIR$ lists from.
            return new Value(basicInterpreter.CurrentDirectory);
        }

        public static Value RootDirS(BasicInterpreter basicInterpreter)
        {
            // Comes from Program.LiquidBasicPath and does not depend on the interpreter, so every
            // interpreter reads the same value.
            return new Value(Program.LiquidBasicPath);
        }

        public static Value CursorX(BasicInterpreter basicInterpreter)
        {
            // Both cursor values come straight from the view's TextMap, in whatever units it
            // keeps.
            return new Value(basicInterpreter.BasicView.TextMap.CursorX);
        }

        public static Value CursorY(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.TextMap.CursorY);
        }

        public static Value MouseX(BasicInterpreter basicInterpreter)
        {
            // Mouse position and wheel come from interpreter helper methods, while MOUSEBUTTON
            // below reads Sprockets.Input directly.
            return new Value(basicInterpreter.GetMouseX());
        }

        public static Value MouseY(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.GetMouseY());
        }

        public static Value MouseWheel(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.GetMouseWheel());
        }

        public static Value MouseButton(BasicInterpreter basicInterpreter)
        {
            // Packs the two buttons into one number: left adds 1 and right adds 2, so both pressed
            // gives 3. This assumes each Input flag is 0 or 1.
            return new Value(Sprockets.Input.MouseButton +
                Sprockets.Input.MouseRightButton * 2);
        }

        public static Value ScreenWidth(BasicInterpreter basicInterpreter)
        {
            // The width and height of the BasicView itself, not of the text grid; TEXTCOLUMNS and
            // TEXTROWS give the grid size.
            return new Value(basicInterpreter.BasicView.Width);
        }

        public static Value ScreenHeight(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.Height);
        }

        public static Value FPS(BasicInterpreter basicInterpreter)
        {
            // Read from the global render engine, so it is the same for every interpreter.
            return new Value(Program.RenderEngine.FPS);
        }

        public static Value TextColumns(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.TextMap.Columns);
        }

        public static Value TextRows(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.TextMap.Rows);
        }

        public static Value FreeTileSet(BasicInterpreter basicInterpreter)
        {
            // Each FREE variable forwards to the BasicView method of the same kind and wraps the
            // number it returns, the same way FREEFILE does for file numbers.
            return new Value(basicInterpreter.BasicView.FreeTileSet());
        }

        public static Value FreeTileMap(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreeTileMap());
        }

        public static Value FreeFont(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreeFont());
        }

        public static Value FreeBitmap(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreeBitmap());
        }

        public static Value FreePattern(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreePattern());
        }

        public static Value FreeLayer(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreeLayer());
        }

        public static Value FreeSprite(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreeSprite());
        }

        public static Value FreeSound(BasicInterpreter basicInterpreter)
        {
            return new Value(basicInterpreter.BasicView.FreeSound());
        }

        public static Value RndColor(BasicInterpreter basicInterpreter)
        {
            // Colours are packed integers cast to double so they fit in a BASIC real; RGB and HSV
            // return colours in this same form.
            return new Value((double)Sprockets.Color.Random);
        }

        public static Value PlasmaColor(BasicInterpreter basicInterpreter)
        {
            // Sprockets.Color.Negative is applied to Sprockets.Color.Plasma before the double
            // cast.
            return new Value((double)Sprockets.Color.Negative(Sprockets.Color.Plasma));
        }

        public static Value InstalledVoicesS(BasicInterpreter basicInterpreter)
        {
            // Forwarded from the view's voice support with no processing here.
            return new Value(basicInterpreter.BasicView.VoiceGetInstalledVoices());
        }

        public static Value Copilot(BasicInterpreter basicInterpreter)
        {
            // 1 when the interpreter reports HasOpenAI as true, otherwise 0.
            return (basicInterpreter.HasOpenAI == true) ? Value.One : Value.Zero;
        }

        public static Value ChatErrorS(BasicInterpreter basicInterpreter)
        {
            // Whatever basicChatError returns, wrapped without processing.
            return new Value(basicInterpreter.basicChatError());
        }

        //
        // Misc
        //

        static void parseArguments(string types, List<Value> args)
        {
            // Checks both count and types. The type string's length must equal the argument count
            // exactly, and then each position is checked in order. For example "$#" accepts
            // ("abc", 2), raises TypeMismatch for (2, "abc") and raises InvalidNumberOfArguments
            // for a single argument. Functions with optional arguments switch on args.Count first
            // and call this with the type string for that form.
            int len = types.Length;
            if (args.Count != len)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            for (int i = 0; i < len; ++i)
            {
                char c = types[i];
                // A type character other than '#' or '$' puts no type demand on its argument but
                // still counts toward the required number; the type strings in this class only use
                // those two.
                if (c == '#')
                {
                    if (args[i].Type != ValueType.Real)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                }

                if (c == '$')
                {
                    if (args[i].Type != ValueType.String)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                }
            }
        }

        /// <summary>
        /// Formats a number against a PRINT USING style mask: an optional leading '+', '-' or '$',
        /// then '#' digit slots with optional ',' before a single '.', then '#' decimal slots. Any
        /// other character, or a sign or comma in the wrong place, raises a syntax error.
        /// </summary>
        static string printUsing(string formatList, double value)
        {
            // An empty mask falls back to the default double ToString, so USING$("", 3.5) gives
            // "3.5".
            if (formatList == "")
            {
                return value.ToString();
            }

            bool plusFormat = false;
            bool minusFormat = false;
            bool dollarFormat = false;

            bool decimalFormat = false;
            // Holds the mask index of every ',' before the decimal point; the stack lets them be
            // applied from the rightmost one back.
            System.Collections.Generic.Stack<int> commas = new Stack<int>();

            // leadingChars counts every mask character before the point, including a leading sign
            // or '$' and each comma, and is the width of the integer part. trailingChars counts
            // the '#' after the point and becomes the number of decimals. For "$#,###.##" they are
            // 6 and 2.
            int leadingChars = 0;
            int trailingChars = 0;

            // Check first formatting character.
            switch (formatList[0])
            {
                case '+':
                    plusFormat = true;
                    break;

                case '-':
                    minusFormat = true;
                    break;

                case '$':
                    dollarFormat = true;
                    break;
            }

            // Check value and positive formats.
            bool negative = false;
            // The sign is taken before the value may be replaced by its magnitude below, so the
            // sign survives for the '+' and '-' masks.
            if (value < 0.0)
            {
                negative = true;
            }

            if (plusFormat || minusFormat)
            {
                // With a '+' or '-' mask the sign is written into the first slot later, so the
                // magnitude is formatted here and the sign is kept in 'negative'. Without one of
                // these masks a negative value keeps its own minus sign from the numeric format.
                value = Math.Abs(value);
            }

            // Create error return in case format is too small.
            string panic = (dollarFormat == false) ? new string('*', formatList.Length) :
                "$" + new string('*', formatList.Length - 1);

            // Check format.
            for (int i = 0; i < formatList.Length; ++i)
            {
                // The whole mask is walked before any formatting, so a bad character anywhere
                // raises SyntaxError even when the number would fit. A '$', '+' or '-' is only
                // allowed at index 0, a ',' only before the point, and a second '.' is rejected.
                switch (formatList[i])
                {
                    case '$':
                    case '+':
                    case '-':
                        if (i == 0)
                        {
                            ++leadingChars;
                        }
                        else
                        {
                            throw new BasicException(BasicError.SyntaxError);
                        }
                        break;

                    case '#':
                        if (decimalFormat == false)
                        {
                            ++leadingChars;
                        }
                        else
                        {
                            ++trailingChars;
                        }
                        break;

                    case ',':
                        if (decimalFormat == false)
                        {
                            ++leadingChars;
                            // The index pushed is the comma's position in the mask, not a count of
                            // digits, and it is later checked against the padded integer text.
                            commas.Push(i);
                        }
                        else
                        {
                            throw new BasicException(BasicError.SyntaxError);
                        }
                        break;

                    case '.':
                        if (decimalFormat == false)
                        {
                            // Once the point is seen, later '#' characters count as decimal places
                            // instead of integer slots.
                            decimalFormat = true;
                        }
                        else
                        {
                            throw new BasicException(BasicError.SyntaxError);
                        }
                        break;

                    default:
                        throw new BasicException(BasicError.SyntaxError);
                }
            }

            // Format value on decimal.
            string decimalString = string.Format("{0:" + "F" +
                trailingChars.ToString() + "}", value);

            // Strip integer and decimal pieces.
            string integerValue = "";
            string decimalValue = "";
            // The F format rounds to trailingChars decimals first, so rounding can widen the
            // integer part. For example 9.996 with "#.##" becomes "10.00", whose two integer
            // digits do not fit one slot, so "****" comes back.
            int find = decimalString.IndexOf('.');

            if (find == -1)
            {
                // With no decimal places the F0 text has no point, so the whole string is the
                // integer part and nothing is appended later; a mask like "##." therefore prints
                // no point.
                integerValue = decimalString;
            }
            else
            {
                integerValue = decimalString.Substring(0, find);
                decimalValue = decimalString.Substring(find + 1);
            }

            // Put value on right.
            integerValue = integerValue.PadLeft(leadingChars);

            // Set commas.
            while (commas.Count != 0)
            {
                // The stack pops comma positions from right to left, so each insertion only shifts
                // text that has already been handled. Positions are mask indexes checked against
                // the padded integer string, and a comma is only inserted where a digit sits at
                // that index.
                int insert = commas.Pop();
                if (integerValue[insert] != ' ')
                {
                    // For mask "##,###" and 1234, the integer text is padded to six places as "
                    // 1234". The comma pushed at index 2 finds '1' there, so a comma is inserted
                    // after it, giving "  1,234". With 12 the same index is blank and no comma
                    // appears.
                    integerValue = integerValue.Insert(insert + 1, ",");
                }
            }

            // Remove extra leading junk.
            integerValue = integerValue.TrimStart();

            // Check for overflow.
            if (integerValue.Length > leadingChars)
            {
                // TrimStart has dropped the padding, so this compares the digits and inserted
                // commas with the slot count; "##" with 123 returns "**".
                return panic;
            }

            // Reformat with proper width.
            string result = integerValue.PadLeft(leadingChars);

            // Add plus symbol in place of blank.
            if (plusFormat)
            {
                // A sign or '$' mask character takes the leftmost slot, so that slot must still be
                // blank after padding. If a digit already fills it, the value is too wide and the
                // asterisk string is returned instead.
                if (result.Length > 0)
                {
                    if (result[0] == ' ')
                    {
                        if (negative)
                        {
                            // For "+###" the value -5 becomes "-  5" and 5 becomes "+  5", because
                            // the sign replaces the first blank of the padded text, not the blank
                            // next to the digits.
                            result = "-" + result.Substring(1);
                        }
                        else
                        {
                            result = "+" + result.Substring(1);
                        }
                    }
                    else
                    {
                        return panic;
                    }
                }
            }
            else if (minusFormat)
            {
                if (result.Length > 0)
                {
                    if (result[0] == ' ')
                    {
                        if (negative)
                        {
                            // A '-' mask shows only negative signs. A positive value leaves the
                            // first slot blank.
                            result = "-" + result.Substring(1);
                        }
                    }
                    else
                    {
                        // A '-' mask whose value fills every slot, such as "-##" with 123, returns
                        // "***".
                        return panic;
                    }
                }
            }
            else if (dollarFormat)
            {
                if (result.Length > 0)
                {
                    if (result[0] == ' ')
                    {
                        // For "$###" and 12 the padded text "  12" becomes "$ 12", with the '$' in
                        // the leftmost slot and not next to the digits. A negative value keeps its
                        // minus sign among the digits, so -12 gives "$-12".
                        result = "$" + result.Substring(1);
                    }
                    else
                    {
                        // A digit has taken the slot, so the value is too wide: "$###" with 1234
                        // returns "$***".
                        return panic;
                    }
                }
            }

            // Now add decimal value to integer value.
            if (decimalValue.Length > 0)
            {
                // The decimal digits come from the F format, so there are exactly trailingChars of
                // them, and they are added after every width check.
                result = result + "." + decimalValue;
            }

            return result;
        }

        /// <summary>
        /// Pads or truncates a string to a mask. An optional first character chooses the alignment
        /// ('&lt;' left, '=' centre, '&gt;' right), and every character in the mask, including that
        /// first one, adds one to the width.
        /// </summary>
        static string printUsing(string formatList, string value)
        {
            // An empty mask returns the string unchanged.
            if (formatList == "")
            {
                return value;
            }

            // Alignment: -1 left, 0 center, 1 right.
            int alignment = -1;
            // maxLength is the output width. The alignment character counts as one slot, so "<###"
            // is four wide.
            int maxLength = 0;

            // Check first formatting character.
            switch (formatList[0])
            {
                case '<':
                    alignment = -1;
                    break;

                case '=':
                    alignment = 0;
                    break;

                case '>':
                    alignment = 1;
                    break;
            }

            // Check format.
            for (int i = 0; i < formatList.Length; ++i)
            {
                switch (formatList[i])
                {
                    case '<':
                    case '=':
                    case '>':
                        if (i == 0)
                        {
                            ++maxLength;
                        }
                        else
                        {
                            throw new BasicException(BasicError.SyntaxError);
                        }
                        break;

                    case '#':
                        // Only '#' may follow the first character; anything else, spaces included,
                        // raises SyntaxError.
                        ++maxLength;
                        break;

                    default:
                        throw new BasicException(BasicError.SyntaxError);
                }
            }

            // Pad value based on alignment.
            string result = "";
            int len = value.Length;

            // The width check comes before alignment, so a value exactly as wide as the mask is
            // returned unchanged for every alignment.
            if (len <= maxLength)
            {
                switch (alignment)
                {
                    case -1:
                        // Left alignment is also the default when the mask starts with '#', so
                        // "###" and "<##" both give "ab " for "ab".
                        result = value.PadRight(maxLength);
                        break;

                    case 0:
                        // For centring, any odd leftover space goes to the right. For example,
                        // "ab" in a width of 5 gives one space before it and two after.
                        int padLen = (maxLength - len) / 2;
                        result = new string(' ', padLen) + value + new string(' ', maxLength - len - padLen);
                        break;

                    case 1:
                        // Right alignment pads on the left: ">####" with "ab" gives "   ab".
                        result = value.PadLeft(maxLength);
                        break;
                }
            }
            else
            {
                // Longer values are cut to the width from the left, whatever the alignment.
                result = value.Substring(0, maxLength);
            }

            return result;
        }

        //
        // Functions
        //

        public static Value ErrS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // The real is cast straight to BasicError, so any number, including one that names no
            // member, goes to GetErrorText, with an empty string as the second argument.
            parseArguments("#", args);
            return new Value(BasicInterpreter.GetErrorText(
                (BasicError)args[0].Real, ""));
        }

        public static Value Val(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            // Parsing is left to Value.Convert, so its rules for text that is not a number apply
            // here.
            return args[0].Convert(ValueType.Real);
        }

        public static Value StrS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // The text comes from Value.Convert with ValueType.String.
            return args[0].Convert(ValueType.String);
        }

        public static Value BinS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // The real is truncated toward zero before conversion, so BIN$(5.9) is "101".
            // Convert.ToString with a base prints negative numbers as 32-bit two's complement, so
            // BIN$(-1) is thirty-two 1s.
            return new Value(Convert.ToString((int)args[0].Real, 2));
        }

        public static Value OctS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Same truncation as BIN$; OCT$(8) is "10".
            return new Value(Convert.ToString((int)args[0].Real, 8));
        }

        public static Value HexS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Convert.ToString gives lower-case hex, so ToUpper makes HEX$(255) "FF"; HEX$(-1) is
            // "FFFFFFFF".
            return new Value(Convert.ToString((int)args[0].Real, 16).ToUpper());
        }

        public static Value Abs(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Abs(args[0].Real));
        }

        public static Value Atn(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Math.Atan returns radians in the range -π/2 to π/2; DEG converts the result to
            // degrees.
            return new Value(Math.Atan(args[0].Real));
        }

        public static Value Ceil(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Rounds toward positive infinity: CEIL(-1.5) is -1 and CEIL(1.2) is 2.
            return new Value(Math.Ceiling(args[0].Real));
        }

        public static Value Clamp(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("###", args);
            // All three reals go to Util.Clamp in argument order, and the result stays a double.
            return new Value(Util.Clamp<double>(args[0].Real, args[1].Real, args[2].Real));
        }

        public static Value Cos(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // SIN, COS and TAN take radians, so degrees need RAD first; for example COS(RAD(180))
            // is -1.
            return new Value(Math.Cos(args[0].Real));
        }

        public static Value Deg(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Multiplies by 180/π, so DEG(3.14159265) is about 180.
            return new Value(args[0].Real * (180.0 / Math.PI));
        }

        public static Value Exp(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // e raised to the argument; a large argument gives double infinity rather than a BASIC
            // error.
            return new Value(Math.Exp(args[0].Real));
        }

        public static Value Floor(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Rounds toward negative infinity, so FLOOR(-1.5) is -2, unlike INT.
            return new Value(Math.Floor(args[0].Real));
        }

        public static Value Int(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // The int cast truncates toward zero, so INT(-2.7) is -2 while FLOOR(-2.7) is -3.
            return new Value((int)args[0].Real);
        }

        public static Value Log(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Natural logarithm. Math.Log returns negative infinity for 0 and NaN for a negative
            // argument, and both come back as reals, not as BASIC errors.
            return new Value(Math.Log(args[0].Real));
        }

        public static Value Min(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // MIN and MAX take two or more reals and do their own checks instead of calling
            // parseArguments, because the count varies. MIN(3,1,2) gives 1.
            if (args.Count < 2)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            if (args[0].Type != ValueType.Real)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            // The scan starts from the first argument, and only a strictly smaller value replaces
            // the running minimum.
            double min = args[0].Real;
            for (int i = 1; i < args.Count; ++i)
            {
                if (args[i].Type != ValueType.Real)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }

                if (args[i].Real < min)
                {
                    min = args[i].Real;
                }
            }

            return new Value(min);
        }

        public static Value Max(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // Same checks as MIN; only a strictly larger value replaces the running maximum.
            if (args.Count < 2)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            if (args[0].Type != ValueType.Real)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            double max = args[0].Real;
            for (int i = 1; i < args.Count; ++i)
            {
                if (args[i].Type != ValueType.Real)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }

                if (args[i].Real > max)
                {
                    max = args[i].Real;
                }
            }

            return new Value(max);
        }

        public static Value Rad(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Multiplies by π/180, so RAD(90) is about 1.5708.
            return new Value(args[0].Real * (Math.PI / 180.0));
        }

        public static Value Range(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            // Both bounds are truncated first, so RANGE(1.9, 6.9) behaves as RANGE(1, 6). Equal
            // bounds are allowed and return that number.
            int low = (int)args[0].Real;
            int high = (int)args[1].Real;
            if (low > high)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // The upper bound of Next is exclusive, so the +1 makes high reachable. For example,
            // RANGE(1,6) returns a value from 1 to 6.
            return new Value(basicInterpreter.RNG.Next(low, high + 1));
        }

        /// <summary>
        /// Shared across all interpreters. RND(0) returns the previous value again without drawing
        /// a new one.
        /// </summary>
        static double randomNumber = 0.0;

        public static Value Rnd(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // With no argument a new number is drawn from the interpreter's RNG through
            // NextDouble, which gives at least 0 and less than 1.
            switch (args.Count)
            {
                case 0:
                    randomNumber = basicInterpreter.RNG.NextDouble();
                    break;

                case 1:
                    parseArguments("#", args);
                    // Any nonzero argument, negative included, draws a new number; only exactly 0
                    // repeats the last one. Before the first draw the stored value is 0.0, so
                    // RND(0) then gives 0.
                    if (args[0].Real != 0.0)
                    {
                        randomNumber = basicInterpreter.RNG.NextDouble();
                    }
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            return new Value(randomNumber);
        }

        public static Value Round(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    parseArguments("#", args);
                    // Math.Round without a mode rounds halves to the nearest even number, so
                    // ROUND(2.5) is 2 and ROUND(3.5) is 4.
                    return new Value(Math.Round(args[0].Real));

                case 2:
                    parseArguments("##", args);
                    int dig = (int)args[1].Real;
                    // Math.Round with a digit count only accepts 0 to 15, so the range is checked
                    // here to give a BASIC error instead of a .NET exception.
                    if (dig < 0 || dig > 15)
                    {
                        throw new BasicException(BasicError.IllegalQuantity);
                    }
                    // The digit count is truncated first, so ROUND(3.14159, 2.9) rounds to 2
                    // places and gives 3.14; halves still round to even.
                    return new Value(Math.Round(args[0].Real, dig));

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value Sgn(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Returns -1, 0 or 1 for negative, zero and positive input.
            return new Value(Math.Sign(args[0].Real));
        }

        public static Value Sin(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Sin(args[0].Real));
        }

        public static Value Sqr(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Math.Sqrt returns NaN for a negative argument instead of raising a BASIC error.
            return new Value(Math.Sqrt(args[0].Real));
        }

        public static Value Tan(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Math.Tan(args[0].Real));
        }

        public static Value Asc(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    {
                        parseArguments("$", args);

                        string str = args[0].String;

                        // An empty string returns 0 in the one-argument form, whereas the
                        // two-argument form raises IllegalQuantity for every index into an empty
                        // string.
                        if (str.Length == 0)
                        {
                            return Value.Zero;
                        }
                        return new Value((int)str[0]);
                    }

                case 2:
                    {
                        parseArguments("$#", args);

                        string str = args[0].String;
                        // The index is 1-based and truncated, so ASC("AB", 2) is 66. The result is
                        // the UTF-16 code unit at that position.
                        int index = (int)args[1].Real;

                        if (index < 1 || index > str.Length)
                        {
                            throw new BasicException(BasicError.IllegalQuantity);
                        }
                        return new Value((int)str[index - 1]);
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value ChrS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            if (args.Count == 0)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            // Each argument adds one character in order, so CHR$(72, 105) is "Hi"; fractions are
            // dropped by the cast.
            string result = "";

            for (int i = 0; i < args.Count; ++i)
            {
                if (args[i].Type != ValueType.Real)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }

                // Casting through ushort wraps values outside 0..65535 into the UTF-16 range
                // instead of throwing.
                char ch = (char)(ushort)args[i].Real;
                result += ch.ToString();
            }

            return new Value(result);
        }

        public static Value ConcatS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // Each argument's ToString text is appended in order, reals included, and zero
            // arguments give an empty string. Unlike EXPORT$, nothing is quoted or separated.
            string result = "";

            foreach (Value value in args)
            {
                string strValue = value.ToString();
                result += strValue;
            }

            return new Value(result);
        }

        public static Value ExportS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // Builds one comma-separated record: reals are written bare and strings are quoted.
            // For 1 and the string a"b the result is 1,"a""b", and zero arguments give an empty
            // string.
            string result = "";

            foreach (Value value in args)
            {
                string strValue = value.ToString();
                if (value.Type == ValueType.Real)
                {
                    result += strValue + ",";
                }
                else
                {
                    // Strings are quoted CSV style, with inner quotes doubled. PARSE$ reverses
                    // this step.
                    strValue = strValue.Replace("\"", "\"\"");
                    result += "\"" + strValue + "\",";
                }
            }

            // Delete last comma.
            result = result.TrimEnd(',');

            return new Value(result);
        }

        public static Value Hash(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            // The number comes from Util.Hash on the string.
            return new Value(Util.Hash(args[0].String));
        }

        public static Value Instr(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 2:
                    {
                        parseArguments("$$", args);

                        string source = args[0].String;
                        string search = args[1].String;

                        // The result is 1-based and 0 when absent, so INSTR("hello", "l") is 3.
                        // string.IndexOf(string) compares with the current culture, and an empty
                        // search string matches at the start, giving 1.
                        return new Value(source.IndexOf(search) + 1);
                    }

                case 3:
                    {
                        parseArguments("#$$", args);

                        // The start position is 1-based and truncated, so INSTR(4, "hello", "l")
                        // searches from the second l and returns 4.
                        int startIndex = (int)args[0].Real;
                        string source = args[1].String;
                        string search = args[2].String;

                        // An empty source string skips the range check. IndexOf is then called at
                        // index 0, so an empty search string gives 1 and anything else gives 0.
                        if (source != "")
                        {
                            if (startIndex < 1 || startIndex > source.Length)
                            {
                                throw new BasicException(BasicError.IllegalQuantity);
                            }
                        }
                        // IndexOf returns -1 when there is no match, so adding 1 gives 0 for "not
                        // found" and 1-based positions otherwise.
                        return new Value(source.IndexOf(search, Math.Max(startIndex - 1, 0)) + 1);
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value LCaseS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            // ToLower here and ToUpper in UCASE$ use the current culture's casing rules.
            return new Value(args[0].String.ToLower());
        }

        public static Value LeftS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$#", args);
            string result = args[0].String;
            // LEFT$("hello", 2) is "he". A count of 0 gives an empty string, and a count at or
            // past the length gives the whole string.
            int count = (int)args[1].Real;

            if (count < 0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            if (count >= result.Length)
            {
                return new Value(result);
            }

            return new Value(result.Substring(0, count));
        }

        public static Value Len(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            // Counts UTF-16 code units, the same units that MID$, LEFT$ and INSTR positions use.
            return new Value(args[0].String.Length);
        }

        public static Value LTrimS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    {
                        parseArguments("$", args);

                        string str = args[0].String;
                        // Without a second argument, all leading white space is removed, not only
                        // spaces.
                        return new Value(str.TrimStart());
                    }

                case 2:
                    {
                        parseArguments("$$", args);

                        string str = args[0].String;
                        string trim = args[1].String;

                        // The trim character must be exactly one character. An empty string also
                        // raises StringTooLong.
                        if (trim.Length != 1)
                        {
                            throw new BasicException(BasicError.StringTooLong);
                        }
                        // Every leading copy of the character is removed, so LTRIM$("xxab", "x")
                        // is "ab".
                        return new Value(str.TrimStart(trim[0]));
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value MidS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 2:
                    {
                        parseArguments("$#", args);

                        string result = args[0].String;
                        // MID$("hello", 2) is "ello". A start past the end returns an empty string
                        // instead of an error.
                        int start = (int)args[1].Real;

                        if (start < 1)
                        {
                            throw new BasicException(BasicError.IllegalQuantity);
                        }

                        if (start > result.Length)
                        {
                            return Value.Empty;
                        }

                        return new Value(result.Substring(start - 1));
                    }

                case 3:
                    {
                        parseArguments("$##", args);

                        string result = args[0].String;
                        int start = (int)args[1].Real;
                        int count = (int)args[2].Real;

                        if (start < 1)
                        {
                            throw new BasicException(BasicError.IllegalQuantity);
                        }

                        if (start > result.Length)
                        {
                            return Value.Empty;
                        }

                        // The count is only checked after the start, so MID$("", 1, -1) returns an
                        // empty string rather than raising IllegalQuantity.
                        if (count < 0)
                        {
                            throw new BasicException(BasicError.IllegalQuantity);
                        }

                        // A count that runs past the end returns the rest of the string instead of
                        // failing. Because start is 1-based, this test is one stricter than
                        // needed, but it gives the same result.
                        if (start + count > result.Length)
                        {
                            return new Value(result.Substring(start - 1));
                        }

                        // MID$("hello", 2, 3) is "ell", and a count of 0 gives an empty string.
                        return new Value(result.Substring(start - 1, count));
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value ParseS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$#", args);
            string values = args[0].String;
            int index = (int)args[1].Real;
            // The string is split into fields by Util.SplitText, which is given the comma, the
            // newline and the double quote, and the 1-based index is then checked against the
            // field count. This is the reading side of EXPORT$.
            string[] parts = Util.SplitText(values, ',', '\n', '\"').ToArray();

            if (index < 1 || index > parts.Length)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Every field is unquoted before the requested one is picked. Empty fields are kept
            // as they are.
            for (int i = 0; i < parts.Length; ++i)
            {
                string part = parts[i];

                // Remove delimiters.
                if (part.Length >= 2 && part[0] == '"' && part[part.Length - 1] == '"')
                {
                    // A field wrapped in quotes loses them only when it is at least two characters
                    // long, so a field that is a single quote is left alone.
                    part = part.Substring(1, part.Length - 2);
                }

                // Convert escape sequences.
                part = part.Replace("\"\"", "\"");
                // Doubled quotes become single ones, turning "a""b" back into a"b. This step also
                // runs on fields that were not quoted.
                parts[i] = part;
            }

            // Fields are returned as strings even when they hold numbers; VAL converts them.
            return new Value(parts[index - 1]);
        }

        public static Value ParseCount(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            string value = args[0].String;
            int count = 0;
            // An empty string counts as zero fields, not as one empty field.
            if (value != "")
            {
                // Uses the same split as PARSE$, so for a non-empty string the result is the
                // largest index PARSE$ accepts.
                count = Util.SplitText(value, ',', '\n', '\"').ToArray().Length;
            }
            return new Value(count);
        }

        public static Value RegExpr(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 2:
                    {
                        parseArguments("$$", args);

                        string str = args[0].String;
                        string regex = args[1].String;

                        // The one-second timeout makes a runaway pattern raise
                        // RegexMatchTimeoutException instead of hanging the interpreter.
                        System.Text.RegularExpressions.Regex rg =
                            new System.Text.RegularExpressions.Regex(regex, System.Text.RegularExpressions.RegexOptions.None,
                            TimeSpan.FromSeconds(1));
                        // A new Regex is built on every call, and the match starts at index 0. A
                        // pattern that .NET cannot parse makes the Regex constructor throw
                        // ArgumentException.
                        System.Text.RegularExpressions.Match match = rg.Match(str, 0);

                        // match.Index is 0-based, so a match at the start gives 1 and no match
                        // gives 0, the same convention as INSTR.
                        return new Value((match.Success) ? match.Index + 1 : 0);
                    }

                case 3:
                    {
                        parseArguments("#$$", args);

                        // The BASIC start position is 1-based and the Regex start is 0-based.
                        int startIndex = (int)args[0].Real - 1;
                        string str = args[1].String;
                        string regex = args[2].String;

                        if (str != "")
                        {
                            if (startIndex < 0 || startIndex >= str.Length)
                            {
                                throw new BasicException(BasicError.IllegalQuantity);
                            }
                        }

                        System.Text.RegularExpressions.Regex rg =
                            new System.Text.RegularExpressions.Regex(regex, System.Text.RegularExpressions.RegexOptions.None,
                            TimeSpan.FromSeconds(1));
                        // REGEXPR(3, "a1b2", "[0-9]") starts at the b and finds the 2, returning
                        // 4.
                        System.Text.RegularExpressions.Match result = rg.Match(str, startIndex);

                        return new Value((result.Success) ? result.Index + 1 : 0);
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value RegReplS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$$$", args);

            string str = args[0].String;
            string regex = args[1].String;
            string rep = args[2].String;

            // Every match is replaced. The replacement string uses .NET substitution syntax, so $1
            // inserts the first group and $$ a literal dollar sign. The one-second timeout covers
            // the whole replacement, as in REGEXPR.
            return new Value(System.Text.RegularExpressions.Regex.Replace(str, regex, rep,
                System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1)));
        }

        public static Value RightS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$#", args);
            string result = args[0].String;
            int count = (int)args[1].Real;

            if (count < 0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            if (count >= result.Length)
            {
                return new Value(result);
            }

            // RIGHT$("hello", 3) is "llo"; the Substring starts count characters from the end.
            return new Value(result.Substring(result.Length - count, count));
        }

        public static Value RTrimS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    {
                        parseArguments("$", args);

                        string str = args[0].String;
                        // Removes all trailing white space, as LTRIM$ does at the start.
                        return new Value(str.TrimEnd());
                    }

                case 2:
                    {
                        parseArguments("$$", args);

                        string str = args[0].String;
                        string trim = args[1].String;

                        if (trim.Length != 1)
                        {
                            throw new BasicException(BasicError.StringTooLong);
                        }
                        // The one-character rule of LTRIM$ applies here and in TRIM$, so an empty
                        // or longer trim string raises StringTooLong.
                        return new Value(str.TrimEnd(trim[0]));
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value SpaceS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // The cast truncates toward zero, so SPACE$(2.9) is two spaces, and SPACE$(-0.5)
            // passes the check and gives an empty string.
            if ((int)args[0].Real < 0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            return new Value(new String(' ', (int)args[0].Real));
        }

        public static Value StrDeleteS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$##", args);
            string result = args[0].String;
            // Position and count are truncated and the position is 1-based. STRDELETE$("abcdef",
            // 5, 10) runs past the end and keeps "abcd". A count of 0 returns the string
            // unchanged, since the tail then starts at del.
            int del = (int)args[1].Real;
            int count = (int)args[2].Real;

            if (del < 1)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // The tail is kept only when the deleted span ends before the end of the string.
            // Otherwise everything from del onward is dropped. For example,
            // STRDELETE$("abcdef",2,2) gives "adef".
            if (del + count - 1 < result.Length)
            {
                result = result.Substring(0, del - 1) + result.Substring(del + count - 1);
            }
            else
            {
                result = result.Substring(0, del - 1);
            }

            return new Value(result);
        }

        public static Value StrInsertS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$$#", args);
            string result = args[0].String;
            string ins = args[1].String;
            // The text goes before the character at pos, so STRINSERT$("abc", "X", 2) is "aXbc"
            // and pos 1 puts it at the front.
            int pos = (int)args[2].Real;

            if (pos < 1)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // A position past the end appends the inserted text instead of failing.
            if (pos - 1 < result.Length)
            {
                result = result.Substring(0, pos - 1) + ins + result.Substring(pos - 1);
            }
            else
            {
                result = result + ins;
            }

            return new Value(result);
        }

        public static Value StrRepeatS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$#", args);
            string str = args[0].String;
            // STRREPEAT$("ab", 3) is "ababab", and a count of 0 gives an empty string. The count
            // is truncated first.
            int count = (int)args[1].Real;

            if (count < 0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            StringBuilder sb = new StringBuilder();

            while (count > 0)
            {
                sb.Append(str);
                --count;
            }

            return new Value(sb.ToString());
        }

        public static Value StrReplaceS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$$$", args);

            string str = args[0].String;
            string find = args[1].String;
            string rep = args[2].String;

            // string.Replace(string, string) compares ordinally, so matching is case-sensitive and
            // independent of culture, and every occurrence is replaced.
            return new Value(str.Replace(find, rep));
        }

        public static Value StrReverseS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            // Reverses the characters one by one, so "abc" becomes "cba".
            char[] array = args[0].String.ToCharArray();
            System.Array.Reverse(array);
            return new Value(new string(array));
        }

        public static Value TrimS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 1:
                    {
                        parseArguments("$", args);

                        string str = args[0].String;
                        // Trims white space at both ends.
                        return new Value(str.Trim());
                    }

                case 2:
                    {
                        parseArguments("$$", args);

                        string str = args[0].String;
                        string trim = args[1].String;

                        if (trim.Length != 1)
                        {
                            throw new BasicException(BasicError.StringTooLong);
                        }
                        // TRIM$("--a--", "-") is "a"; both ends lose every copy of the character.
                        return new Value(str.Trim(trim[0]));
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value UCaseS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            return new Value(args[0].String.ToUpper());
        }

        public static Value UsingS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // Checked by hand because the second argument may be either type; only the mask must
            // be a string.
            if (args.Count != 2)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            if (args[0].Type != ValueType.String)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            string format = args[0].String;
            // USING$("##.#", 3.14159) goes through the numeric mask and gives " 3.1", and
            // USING$(">####", "ab") goes through the string mask and gives "   ab".
            Value value = args[1];

            string result = "";

            // The value's type chooses between the numeric and string masks. The same format
            // string will reject characters from the other mask family.
            if (value.Type == ValueType.Real)
            {
                result = printUsing(format, value.Real);
            }
            else
            {
                result = printUsing(format, value.String);
            }

            return new Value(result);
        }

        public static Value DirS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // The filespec is a search pattern for Directory.GetDirectories and GetFiles, so the *
            // and ? wildcards work.
            string filespec = "";
            // Attributes: 1 files, 2 directories, 3 both.
            int attr = 3;

            switch (args.Count)
            {
                case 0:
                    // With no arguments every file and directory is listed, since the default
                    // attribute stays 3.
                    filespec = "*.*";
                    break;

                case 1:
                    {
                        parseArguments("$", args);
                        filespec = args[0].String;
                    }
                    break;

                case 2:
                    {
                        parseArguments("$#", args);
                        filespec = args[0].String;
                        attr = (int)args[1].Real;

                        if (attr < 1 || attr > 3)
                        {
                            throw new BasicException(BasicError.IllegalQuantity);
                        }
                    }
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            // Patterns are matched in the interpreter's current directory, the one CURDIR$
            // returns.
            string path = basicInterpreter.CurrentDirectory;
            string result = "";

            // Directories are listed before files. Names come back comma-separated, relative to
            // the interpreter's current directory.
            if ((attr == 2) || (attr == 3))
            {
                // The .NET calls return full paths, and Path.GetFileName keeps only the last
                // segment. Order inside each group is whatever the file system returns.
                string[] dirs = Directory.GetDirectories(path, filespec);
                foreach (string dir in dirs)
                {
                    string dirName = Path.GetFileName(dir);
                    result += dirName + ",";
                }
            }
            if ((attr == 1) || (attr == 3))
            {
                string[] files = Directory.GetFiles(path, filespec);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    result += fileName + ",";
                }
            }

            // Delete last comma.
            result = result.TrimEnd(',');

            return new Value(result);
        }

        public static Value Exists(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            string filename = args[0].String;
            // The name is resolved through the interpreter's FileManager before the test, and a
            // directory of that name counts as existing too.
            string path = basicInterpreter.FileManager.GetFullPath(filename);

            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return Value.Zero;
            }

            return Value.One;
        }

        public static Value EOF(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);

            // EOF, LOC and LOF share the same checks: the number must be in range and the slot
            // must hold a FileStream, or FileNotOpen is raised.
            int fileno = (int)args[0].Real;

            // File numbers 1 to 256 index Files directly, so slot 0 is never used from BASIC.
            if (fileno < 1 || fileno > BasicInterpreter.MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            BasicInterpreter.FileInfo fileInfo = basicInterpreter.Files[fileno];
            System.IO.FileStream fs = fileInfo.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }

            // End is reported once the position reaches the length, so an empty file is at its end
            // as soon as it is opened.
            if (fs.Position < fs.Length)
            {
                return Value.Zero;
            }

            return Value.One;
        }

        public static Value LOC(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);

            int fileno = (int)args[0].Real;
            if (fileno < 1 || fileno > BasicInterpreter.MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            BasicInterpreter.FileInfo fileInfo = basicInterpreter.Files[fileno];
            System.IO.FileStream fs = fileInfo.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }

            // The stream's byte position, 0 at the start of the file.
            return new Value(fs.Position);
        }

        public static Value LOF(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);

            int fileno = (int)args[0].Real;
            if (fileno < 1 || fileno > BasicInterpreter.MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            BasicInterpreter.FileInfo fileInfo = basicInterpreter.Files[fileno];
            System.IO.FileStream fs = fileInfo.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }

            // The file's length in bytes from FileStream.Length, which does not depend on the
            // current position.
            return new Value(fs.Length);
        }

        public static Value FileOpenS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$$$", args);
            string path = args[0].String;
            string defaultExt = args[1].String;
            string filter = args[2].String;
            // The three strings go to Files.OpenFileDialog as path, default extension and filter,
            // and its string result is returned.
            string result = Files.OpenFileDialog(path, defaultExt, filter);
            // The modal dialog blocks the interpreter. The process time is reset afterwards so the
            // wait is not counted as running time.
            basicInterpreter.Process.LastTime = Program.AtomicClock;
            return new Value(result);
        }

        public static Value FileSaveAsS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$$$", args);
            string path = args[0].String;
            string defaultExt = args[1].String;
            string filter = args[2].String;
            // Mirrors FILEOPEN$, including the LastTime reset after the dialog.
            string result = Files.SaveFileDialog(path, defaultExt, filter);
            basicInterpreter.Process.LastTime = Program.AtomicClock;
            return new Value(result);
        }

        public static Value DBErrorS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int dbid = (int)args[0].Real;
            // The id is truncated and passed on, and the text comes from basicDBError.
            return new Value(basicInterpreter.basicDBError(dbid));
        }

        public static Value DBNamesS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int dbid = (int)args[0].Real;
            // Same pattern as DBERROR$, using basicDBNames.
            return new Value(basicInterpreter.basicDBNames(dbid));
        }

        public static Value EOQ(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int qid = (int)args[0].Real;
            // The value is inverted: 0 when basicEOQ reports true and 1 otherwise.
            return (basicInterpreter.basicEOQ(qid) == true) ? Value.Zero : Value.One;
        }

        //
        // Resident Mode Functions
        //

        public static Value KeyDown(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // 1 while Sprockets.Input.KeyState marks the key as down, 0 otherwise.
            int key = (int)args[0].Real;

            // KeyState is indexed by key code, so only 0 to 255 are accepted.
            if (key < 0 || key > 255)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            if (Sprockets.Input.KeyState[key] == false)
            {
                return Value.Zero;
            }
            return Value.One;
            
        }

        public static Value KeyUp(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int key = (int)args[0].Real;

            if (key < 0 || key > 255)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // The exact opposite of KEYDOWN for the same key.
            if (Sprockets.Input.KeyState[key] == true)
            {
                return Value.Zero;
            }
            return Value.One;

        }

        public static Value KeyPressed(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int key = (int)args[0].Real;

            if (key < 0 || key > 255)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // The answer comes from Sprockets.Input.IsKeyPressed, after the same 0 to 255 check as
            // KEYDOWN.
            if (Sprockets.Input.IsKeyPressed(key) == false)
            {
                return Value.Zero;
            }
            return Value.One;

        }

        public static Value HSV(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // HSV2RGB returns float components through these three variables, which both forms
            // share.
            float red, green, blue;
            switch (args.Count)
            {
                case 3:
                    {
                        parseArguments("###", args);
                        float H = (float)args[0].Real;
                        float S = (float)args[1].Real;
                        float V = (float)args[2].Real;
                        // H, S and V are narrowed to float and passed to HSV2RGB as given; their
                        // ranges are whatever HSV2RGB expects.
                        Sprockets.Color.HSV2RGB(H, S, V, out red, out green, out blue);
                        // The byte casts truncate the components and do not clamp them.
                        byte r = (byte)red;
                        byte g = (byte)green;
                        byte b = (byte)blue;
                        // The three-argument form is fully opaque, with alpha 1.
                        float a = 1f;
                        return new Value((double)Sprockets.Color.Cast(r, g, b, a));
                    }

                case 4:
                    {
                        parseArguments("####", args);
                        float H = (float)args[0].Real;
                        float S = (float)args[1].Real;
                        float V = (float)args[2].Real;
                        // Alpha comes in as 0 to 255 and is scaled to 0 to 1 for Cast.
                        byte A = (byte)args[3].Real;
                        Sprockets.Color.HSV2RGB(H, S, V, out red, out green, out blue);
                        byte r = (byte)red;
                        byte g = (byte)green;
                        byte b = (byte)blue;
                        // Alpha 128 gives 128 / 255, about 0.502, and 255 gives 1.
                        return new Value((double)Sprockets.Color.Cast(r, g, b, A / 255f));
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value RGB(BasicInterpreter basicInterpreter, List<Value> args)
        {
            switch (args.Count)
            {
                case 3:
                    {
                        parseArguments("###", args);
                        // Components are cast to byte, which drops fractions, so RGB(255.9, 0, 0)
                        // is the same as RGB(255, 0, 0). Alpha is 1 here, fully opaque.
                        byte r = (byte)args[0].Real;
                        byte g = (byte)args[1].Real;
                        byte b = (byte)args[2].Real;
                        float a = 1f;
                        return new Value((double)Sprockets.Color.Cast(r, g, b, a));
                    }

                case 4:
                    {
                        parseArguments("####", args);
                        byte r = (byte)args[0].Real;
                        byte g = (byte)args[1].Real;
                        byte b = (byte)args[2].Real;
                        byte A = (byte)args[3].Real;
                        // Alpha uses the same 0 to 255 scale as in HSV and is scaled to 0 to 1 for
                        // Cast.
                        return new Value((double)Sprockets.Color.Cast(r, g, b, A / 255f));
                    }

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
        }

        public static Value GetRed(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // The colour real is converted to uint so that Sprockets.Color can extract one
            // component; GETGREEN, GETBLUE and GETALPHA work the same way.
            return new Value(Sprockets.Color.GetRed((uint)args[0].Real));
        }

        public static Value GetGreen(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Sprockets.Color.GetGreen((uint)args[0].Real));
        }

        public static Value GetBlue(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Sprockets.Color.GetBlue((uint)args[0].Real));
        }

        public static Value GetAlpha(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            return new Value(Sprockets.Color.GetAlpha((uint)args[0].Real));
        }

        public static Value Clut(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$#", args);
            // The name is trimmed and lower-cased, so CLUT(" Name ", 3) looks up "name.3". The
            // index is truncated.
            string name = args[0].String.Trim().ToLower();
            int index = (int)args[1].Real;

            // Lookup key is the lower-cased, trimmed palette name followed by the index, for
            // example "name.3".
            string key = string.Format("{0}.{1}", name, index);
            if (!Sprockets.Color.CLUT.ContainsKey(key))
            {
                throw new BasicException(BasicError.ColorNotFound);
            }
            // A missing entry raises ColorNotFound instead of returning a default colour.
            return new Value(Sprockets.Color.CLUT[key]);
        }

        public static Value ColorPicker(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            // Takes the starting colour in the same packed form that RGB returns and gives back a
            // colour in that form.
            uint cur = (uint)args[0].Real;
            // Stored colours have red and blue in the opposite order from System.Drawing's ARGB,
            // so they are swapped before the dialog and swapped back after it. Cancelling returns
            // the input colour unchanged.
            cur = Sprockets.Color.SwapRedBlue(cur);

            // AllowFullOpen set to false disables the custom colour editor, so the choice is
            // limited to the dialog's basic colours; ShowHelp adds a Help button.
            ColorDialog colorDialog = new ColorDialog()
            {
                AllowFullOpen = false,
                ShowHelp = true,
                Color = System.Drawing.Color.FromArgb((int)cur)
            };

            // Only OK replaces the colour; Cancel or closing the dialog keeps cur.
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                cur = (uint)colorDialog.Color.ToArgb();
            }

            cur = Sprockets.Color.SwapRedBlue(cur);

            // Resets LastTime after the modal dialog, as FILEOPEN$ does.
            basicInterpreter.Process.LastTime = Program.AtomicClock;
            return new Value((double)cur);
        }

        public static Value TileMapColumns(BasicInterpreter basicInterpreter, List<Value> args)
        {
            int result = 0;
            switch (args.Count)
            {
                case 0:
                    // With no argument the current column count is read. With one, the truncated
                    // number goes to the one-argument TileMapColumns and its return value is
                    // passed back. TILEMAPROWS, SHIFTX, SHIFTY, BITMAPWIDTH and BITMAPHEIGHT
                    // follow this same pattern.
                    result = basicInterpreter.BasicView.TileMapColumns();
                    break;

                case 1:
                    parseArguments("#", args);
                    int columns = (int)args[0].Real;
                    result = basicInterpreter.BasicView.TileMapColumns(columns);
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            return new Value(result);
        }

        public static Value TileMapRows(BasicInterpreter basicInterpreter, List<Value> args)
        {
            int result = 0;
            switch (args.Count)
            {
                case 0:
                    result = basicInterpreter.BasicView.TileMapRows();
                    break;

                case 1:
                    parseArguments("#", args);
                    int rows = (int)args[0].Real;
                    result = basicInterpreter.BasicView.TileMapRows(rows);
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            return new Value(result);
        }

        public static Value Char(BasicInterpreter basicInterpreter, List<Value> args)
        {
            // Checked by hand because the single argument may be a real or a string.
            if (args.Count != 1)
            {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            // Takes either a character code or a one-character string. Both end up as the same int
            // code.
            if (args[0].Type == ValueType.Real)
            {
                int ascii = (int)args[0].Real;
                // CHAR(65) passes 65 straight to BasicView.Char, and CHAR("A") passes the same
                // code.
                return new Value(basicInterpreter.BasicView.Char(ascii));
            }
            else if (args[0].Type == ValueType.String)
            {
                string s = args[0].String;
                if (s.Length != 1)
                {
                    // The string form needs exactly one character, so an empty or longer string
                    // raises IllegalQuantity.
                    throw new BasicException(BasicError.IllegalQuantity);
                }

                char ch = s[0];
                return new Value(basicInterpreter.BasicView.Char((int)ch));
            }

            throw new BasicException(BasicError.TypeMismatch);
        }

        public static Value CharS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("$", args);
            string s = args[0].String;
            // The whole string goes to the string overload of BasicView.Char, with no length check
            // here.
            return new Value(basicInterpreter.BasicView.Char(s));
        }

        public static Value PeekTile(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int index = (int)args[0].Real;
            // PEEKTILE, PEEKINK and PEEKHIGHLIGHT truncate the index and forward it to the view
            // method of the same name.
            return new Value(basicInterpreter.BasicView.PeekTile(index));
        }

        public static Value PeekInk(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int index = (int)args[0].Real;
            return new Value(basicInterpreter.BasicView.PeekInk(index));
        }

        public static Value PeekHighlight(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int index = (int)args[0].Real;
            return new Value(basicInterpreter.BasicView.PeekHighlight(index));
        }

        public static Value GetTile(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            int col = (int)args[0].Real;
            int row = (int)args[1].Real;
            // Column, then row, both truncated, go to BasicView.GetTile.
            return new Value(basicInterpreter.BasicView.GetTile(col, row));
        }

        public static Value ShiftX(BasicInterpreter basicInterpreter, List<Value> args)
        {
            int result = 0;
            switch (args.Count)
            {
                case 0:
                    result = basicInterpreter.BasicView.ShiftX();
                    break;

                case 1:
                    parseArguments("#", args);
                    int number = (int)args[0].Real;
                    result = basicInterpreter.BasicView.ShiftX(number);
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            return new Value(result);
        }

        public static Value ShiftY(BasicInterpreter basicInterpreter, List<Value> args)
        {
            int result = 0;
            switch (args.Count)
            {
                case 0:
                    result = basicInterpreter.BasicView.ShiftY();
                    break;

                case 1:
                    parseArguments("#", args);
                    int number = (int)args[0].Real;
                    result = basicInterpreter.BasicView.ShiftY(number);
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            return new Value(result);
        }

        public static Value BitmapWidth(BasicInterpreter basicInterpreter, List<Value> args)
        {
            int result = 0;
            switch (args.Count)
            {
                case 0:
                    result = basicInterpreter.BasicView.BitmapWidth();
                    break;

                case 1:
                    parseArguments("#", args);
                    int bitmap = (int)args[0].Real;
                    result = basicInterpreter.BasicView.BitmapWidth(bitmap);
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            return new Value(result);
        }

        public static Value BitmapHeight(BasicInterpreter basicInterpreter, List<Value> args)
        {
            int result = 0;
            switch (args.Count)
            {
                case 0:
                    result = basicInterpreter.BasicView.BitmapHeight();
                    break;

                case 1:
                    parseArguments("#", args);
                    int bitmap = (int)args[0].Real;
                    result = basicInterpreter.BasicView.BitmapHeight(bitmap);
                    break;

                default:
                    throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            return new Value(result);
        }

        public static Value Peek(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int index = (int)args[0].Real;
            // The truncated index goes to BasicView.Peek.
            return new Value(basicInterpreter.BasicView.Peek(index));
        }

        public static Value Point(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            int x = (int)args[0].Real;
            int y = (int)args[1].Real;
            // Both coordinates are truncated to int, unlike SAMPLE, which passes them as doubles.
            return new Value(basicInterpreter.BasicView.Point(x, y));
        }

        public static Value Sample(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            double x = args[0].Real;
            double y = args[1].Real;
            // The doubles are passed unchanged, so fractional positions reach BasicView.Sample.
            return new Value(basicInterpreter.BasicView.Sample(x, y));
        }

        public static Value CopyS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("####", args);
            int x = (int)args[0].Real;
            int y = (int)args[1].Real;
            int w = (int)args[2].Real;
            int h = (int)args[3].Real;
            // x, y, w and h are truncated and passed to BasicView.Copy in that order, and its
            // result comes back wrapped in a Value.
            return new Value(basicInterpreter.BasicView.Copy(x, y, w, h));
        }

        public static Value SheetNamesS(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int bitmap = (int)args[0].Real;
            // Forwards the truncated bitmap number to BasicView.BitmapSheetNames.
            return new Value(basicInterpreter.BasicView.BitmapSheetNames(bitmap));
        }

        public static Value SpriteX(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int sprite = (int)args[0].Real;
            // SPRITEX and SPRITEY forward the truncated sprite number to the view.
            return new Value(basicInterpreter.BasicView.SpriteX(sprite));
        }

        public static Value SpriteY(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int sprite = (int)args[0].Real;
            return new Value(basicInterpreter.BasicView.SpriteY(sprite));
        }

        public static Value Inside(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            int sprite = (int)args[0].Real;
            int otherSprite = (int)args[1].Real;
            // INSIDE, INTERSECT and TOUCH each take two sprite numbers and turn the view's bool
            // into 1 or 0. The geometry is decided by SpriteInside, SpriteIntersect and
            // SpriteTouch.
            return (basicInterpreter.BasicView.SpriteInside(sprite, otherSprite)) ?
                Value.One : Value.Zero;
        }

        public static Value Intersect(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            int sprite = (int)args[0].Real;
            int otherSprite = (int)args[1].Real;
            return (basicInterpreter.BasicView.SpriteIntersect(sprite, otherSprite)) ?
                Value.One : Value.Zero;
        }

        public static Value Touch(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("##", args);
            int sprite = (int)args[0].Real;
            int otherSprite = (int)args[1].Real;
            return (basicInterpreter.BasicView.SpriteTouch(sprite, otherSprite)) ?
                Value.One : Value.Zero;
        }

        public static Value Hover(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int sprite = (int)args[0].Real;
            // HOVER and CLICKED test one sprite and give 1 or 0 from the view's SpriteHover or
            // SpriteClicked.
            return (basicInterpreter.BasicView.SpriteHover(sprite)) ?
                Value.One : Value.Zero;
        }

        public static Value Clicked(BasicInterpreter basicInterpreter, List<Value> args)
        {
            parseArguments("#", args);
            int sprite = (int)args[0].Real;
            return (basicInterpreter.BasicView.SpriteClicked(sprite)) ?
                Value.One : Value.Zero;
        }

    }
}
