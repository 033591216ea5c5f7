/*
 * Handles the interpreter's program-management side. It turns error codes into message text, reads
 * queued keys and mouse-wheel steps, and prints warnings, errors and syntax-highlighted lines
 * while saving and restoring the text view's attributes. The program is a sorted list from line
 * number to statement text. Files on disk hold only the statements: load numbers them 10, 20 and
 * so on, save writes them back without numbers, and run and chain join the list into "number
 * statement" lines for runCode. Typed input enters through runDirectCode, which either edits a
 * program line or dispatches an immediate command. pushStackFrame and popStackFrame save and
 * restore constants, variables, FOR state and the error trap, and pair the object pool's Copy and
 * Free calls for arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Maps each BasicError to the text shown to the user. Any value without its own case falls
        /// to the default and reads "Unknown", the same as BasicError.Unknown. The FileNotFound
        /// text keeps a literal '*', and this method puts nothing in its place.
        /// </summary>
        private static string getErrorText(BasicError error)
        {
            switch (error)
            {
                case BasicError.None:
                    return "None";

                case BasicError.Unknown:
                    return "Unknown";

                case BasicError.AssertionFailed:
                    return "Assertion Failed";

                case BasicError.InputStatementNotAllowed:
                    return "Input Statement Not Allowed";

                case BasicError.PrintStatementNotAllowed:
                    return "Print Statement Not Allowed";

                case BasicError.EndOfLineExpected:
                    return "End Of Line Expected";

                case BasicError.UnexpectedEndOfProgram:
                    return "Unexpected End Of Program";

                case BasicError.ClosingQuoteExpected:
                    return "Closing Quote Expected";

                case BasicError.InvalidHexData:
                    return "Invalid Hex Data";

                case BasicError.InvalidDelimiter:
                    return "Invalid Delimiter";

                case BasicError.InvalidOperator:
                    return "Invalid Operator";

                case BasicError.SyntaxError:
                    return "Syntax";

                case BasicError.ValidLineNumberExpected:
                    return "Valid Line Number Expected";

                case BasicError.ValidLineRangeExpected:
                    return "Valid Line Range Expected";

                case BasicError.ValidLineIncrementExpected:
                    return "Valid Line Increment Expected";

                case BasicError.DuplicateLabel:
                    return "Duplicate Label";

                case BasicError.CannotFindLabel:
                    return "Cannot Find Label";

                case BasicError.IllegalDirect:
                    return "Illegal Direct";

                case BasicError.IllegalQuantity:
                    return "Illegal Quantity";

                case BasicError.DuplicateIdentifier:
                    return "Duplicate Identifier";

                case BasicError.UndeclaredVariable:
                    return "Undeclared Variable";

                case BasicError.VariableIsReadOnly:
                    return "Variable Is Read Only";

                case BasicError.VariableIsArray:
                    return "Variable Is Array";

                case BasicError.VariableIsNotArray:
                    return "Variable Is Not Array";

                case BasicError.ArrayNotDimensioned:
                    return "Array Not Dimensioned";

                case BasicError.ArrayAlreadyDimensioned:
                    return "Array Already Dimensioned";

                case BasicError.ArrayIsNotOneDimension:
                    return "Array Is Not One Dimension";

                case BasicError.BadSubscript:
                    return "Bad Subscript";

                case BasicError.TypeMismatch:
                    return "Type Mismatch";

                case BasicError.DivisionByZero:
                    return "Division By Zero";

                case BasicError.StringTooLong:
                    return "String Too Long";

                case BasicError.OutOfData:
                    return "Out Of Data";

                case BasicError.BadGoto:
                    return "Bad GOTO";

                case BasicError.BadRestore:
                    return "Bad RESTORE";

                case BasicError.BadData:
                    return "Bad DATA";

                case BasicError.BadTrap:
                    return "Bad TRAP";

                case BasicError.GosubStackOverflow:
                    return "GOSUB Stack Overflow";

                case BasicError.GosubStackEmpty:
                    return "GOSUB Stack Empty";

                case BasicError.CallStackOverflow:
                    return "CALL Stack Overflow";

                case BasicError.CallStackEmpty:
                    return "CALL Stack Empty";

                case BasicError.ReturnWithoutGosub:
                    return "RETURN Without GOSUB";

                case BasicError.IfWithoutEndIf:
                    return "IF Without END IF";

                case BasicError.ElseWithoutIf:
                    return "ELSE Without IF";

                case BasicError.EndIfWithoutIf:
                    return "END IF Without IF";

                case BasicError.ExitIfWithoutIf:
                    return "EXIT IF Without IF";

                case BasicError.SelectWithoutEndSelect:
                    return "SELECT Without END SELECT";

                case BasicError.CaseWithoutSelect:
                    return "CASE Without SELECT";

                case BasicError.EndSelectWithoutSelect:
                    return "END SELECT Without SELECT";

                case BasicError.ExitSelectWithoutSelect:
                    return "EXIT SELECT Without SELECT";

                case BasicError.WhileWithoutWend:
                    return "WHILE Without WEND";

                case BasicError.WendWithoutWhile:
                    return "WEND Without WHILE";

                case BasicError.ExitWhileWithoutWhile:
                    return "EXIT WHILE Without WHILE";

                case BasicError.DoWithoutLoop:
                    return "DO Without LOOP";

                case BasicError.LoopWithoutDo:
                    return "LOOP Without DO";

                case BasicError.ExitDoWithoutDo:
                    return "EXIT DO Without DO";

                case BasicError.ForWithoutNext:
                    return "FOR Without NEXT";

                case BasicError.NextWithoutFor:
                    return "NEXT Without FOR";

                case BasicError.ExitForWithoutFor:
                    return "EXIT FOR Without FOR";

                case BasicError.ResumeWithoutTrap:
                    return "RESUME Without TRAP";

                case BasicError.UndeclaredFunction:
                    return "Undeclared Function";

                case BasicError.CannotNestFunctions:
                    return "Cannot Nest Functions";

                case BasicError.InvalidNumberOfArguments:
                    return "Invalid Number Of Arguments";

                case BasicError.ExitFunctionWithoutFunction:
                    return "EXIT FUNCTION Without FUNCTION";

                case BasicError.EndFunctionWithoutFunction:
                    return "END FUNCTION Without FUNCTION";

                case BasicError.ValidModifierExpected:
                    return "Valid Modifier Expected";

                case BasicError.ValidFilenameExpected:
                    return "Valid Filename Expected";

                case BasicError.FileNotFound:
                    return "File * Not Found";

                case BasicError.FileOpen:
                    return "File Open";

                case BasicError.FileNotOpen:
                    return "File Not Open";

                case BasicError.AccessDenied:
                    return "Access Denied";

                case BasicError.UnableToOpenFile:
                    return "Unable To Open File";

                case BasicError.UnableToSeekInFile:
                    return "Unable To Seek In File";

                case BasicError.UnableToGetFromFile:
                    return "Unable To Get From File";

                case BasicError.UnableToPutToFile:
                    return "Unable To Put To File";

                case BasicError.UnableToReadFromFile:
                    return "Unable To Read From File";

                case BasicError.UnableToWriteToFile:
                    return "Unable To Write To File";

                case BasicError.UnableToInputFromFile:
                    return "Unable To Input From File";

                case BasicError.UnableToPrintToFile:
                    return "Unable To Print To File";

                case BasicError.UnableToCloseFile:
                    return "Unable To Close File";

                case BasicError.UnableToMoveFile:
                    return "Unable To Move File";

                case BasicError.UnableToCopyFile:
                    return "Unable To Copy File";

                case BasicError.UnableToDeleteFile:
                    return "Unable To Delete File";

                case BasicError.DirectoryNotFound:
                    return "Directory Not Found";

                case BasicError.DirectoryAlreadyExists:
                    return "Directory Already Exists";

                case BasicError.UnableToChangeDirectory:
                    return "Unable To Change Directory";

                case BasicError.UnableToMakeDirectory:
                    return "Unable To Make Directory";

                case BasicError.UnableToRemoveDirectory:
                    return "Unable To Remove Directory";

                case BasicError.DatabaseOpen:
                    return "Database Open";

                case BasicError.DatabaseNotOpen:
                    return "Database Not Open";

                case BasicError.UnableToOpenDatabase:
                    return "Unable To Open Database";

                case BasicError.UnableToCloseDatabase:
                    return "Unable to Close Database";

                case BasicError.NoPalette:
                    return "No Palette";

                case BasicError.NoTileSet:
                    return "No TileSet";

                case BasicError.NoTileMap:
                    return "No TileMap";

                case BasicError.NoFont:
                    return "No Font";

                case BasicError.NoBitmap:
                    return "No Bitmap";

                case BasicError.NoPattern:
                    return "No Pattern";

                case BasicError.NoLayer:
                    return "No Layer";

                case BasicError.NoSprite:
                    return "No Sprite";

                case BasicError.NoSound:
                    return "No Sound";

                case BasicError.NoVoice:
                    return "No Voice";

                case BasicError.ColorNotFound:
                    return "Color Not Found";

                case BasicError.TileTooSmall:
                    return "Tile Too Small";

                case BasicError.TileTooBig:
                    return "Tile Too Big";

                case BasicError.TileSetIsReadOnly:
                    return "TileSet Is Read-Only";

                case BasicError.TileMapTooSmall:
                    return "TileMap Too Small";

                case BasicError.TileMapTooBig:
                    return "TileMap Too Big";

                case BasicError.TileMapSingleBuffer:
                    return "TileMap Single Buffer";

                case BasicError.BitmapTooSmall:
                    return "Bitmap Too Small";

                case BasicError.BitmapTooBig:
                    return "Bitmap Too Big";

                case BasicError.BitmapSingleBuffer:
                    return "Bitmap Single Buffer";

                case BasicError.PatternIsReadOnly:
                    return "Pattern Is Read-Only";

                case BasicError.PatternWrongSize:
                    return "Pattern Wrong Size";

                case BasicError.DuplicateSubtexture:
                    return "Duplicate Subtexture";

                case BasicError.SubtextureNotFound:
                    return "Subtexture Not Found";

                case BasicError.ModifierNotForSubtextures:
                    return "Modifier Not For Subtextures";

                case BasicError.NoCopilot:
                    return "No Copilot";

                case BasicError.IllegalOperation:
                    return "Illegal Operation";

                case BasicError.UnableToGenerateImage:
                    return "Unable To Generate Image";

                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Drops every queued key, so a later GetKey sees only keys that arrive after this call.
        /// </summary>
        public void ClearKeyboardBuffer()
        {
            keyboardBuffer.Clear();
        }

        /// <summary>
        /// Returns the oldest queued key (the queue is first-in, first-out) or 0 when none is
        /// waiting, so callers treat 0 as "no key". outputText polls it this way while a page
        /// prompt is shown.
        /// </summary>
        public int GetKey()
        {
            if (keyboardBuffer.Count == 0)
            {
                return (0);
            }
            return (keyboardBuffer.Dequeue());
        }

        public void ClearMouseWheelBuffer()
        {
            mouseWheelBuffer.Clear();
        }

        /// <summary>
        /// Same contract as GetKey for wheel steps: oldest entry first, and 0 when the queue is
        /// empty.
        /// </summary>
        public int GetMouseWheel()
        {
            if (mouseWheelBuffer.Count == 0)
            {
                return (0);
            }
            return (mouseWheelBuffer.Dequeue());
        }

        /// <summary>
        /// Saves the current text attributes, which also resets the view to the defaults through
        /// saveColors. In edit mode it shows the editor again. stop calls this when a program ends.
        /// </summary>
        private void fadeIn()
        {
            saveColors();
            if (basicView.EditMode == true)
            {
                basicView.ShowEditor();
            }
        }

        /// <summary>
        /// Counterpart of fadeIn for edit mode; it hides the editor and leaves text attributes
        /// alone.
        /// </summary>
        private void fadeOut()
        {
            if (basicView.EditMode == true)
            {
                basicView.HideEditor();
            }
        }

        /// <summary>
        /// Writes the default look into the saved slots without touching the view, so the next
        /// restoreColors applies the defaults instead of whatever was on screen.
        /// </summary>
        private void defaultColors()
        {
            savedInk = TEXT_COLOR;
            savedHighlight = 0;
            savedBlink = false;
            savedBold = false;
            savedUnderline = false;
        }

        /// <summary>
        /// Applies the default ink and attributes straight to the view; the saved slots are not
        /// changed.
        /// </summary>
        private void resetColors()
        {
            basicView.TextInk(TEXT_COLOR);
            basicView.TextHighlight(0);
            basicView.TextBlink(false);
            basicView.TextBold(false);
            basicView.TextUnderline(false);
        }

        /// <summary>
        /// There is only one set of saved slots, so a second saveColors before restoreColors
        /// overwrites the first capture. After this call the view shows the defaults, and
        /// restoreColors brings back the caller's look.
        /// </summary>
        private void saveColors()
        {
            savedInk = basicView.Ink;
            savedHighlight = basicView.Highlight;
            savedBlink = basicView.IsBlink;
            savedBold = basicView.IsBold;
            savedUnderline = basicView.IsUnderline;
            resetColors();
        }

        private void restoreColors()
        {
            basicView.TextInk(savedInk);
            basicView.TextHighlight(savedHighlight);
            basicView.TextBlink(savedBlink);
            basicView.TextBold(savedBold);
            basicView.TextUnderline(savedUnderline);
        }

        /// <summary>
        /// Prints the text on a fresh line in a fixed ink, then puts the caller's attributes back,
        /// so the program's colours are unchanged after the message.
        /// </summary>
        private void printWarning(string text)
        {
            saveColors();
            basicView.TextNewLine();
            basicView.TextInk(0xFF00FFFF);
            basicView.TextPrintLine(text);
            restoreColors();
        }

        private void printError(string text)
        {
            saveColors();
            basicView.TextNewLine();
            basicView.TextInk(0xFF0000FF);
            basicView.TextPrintLine(text);
            restoreColors();
        }

        /// <summary>
        /// Prints a program line with its number padded to five digits (42 becomes "00042 ").
        /// linePosition is 1-based: the text before it is printed plain and the rest is
        /// highlighted. For "PRINT X+" at position 7, "PRINT " is plain and "X+" is highlighted. A
        /// position of 0 or less highlights the whole line.
        /// </summary>
        private void printError(int lineNumber, string line, int linePosition)
        {
            saveColors();
            basicView.TextNewLine();
            basicView.TextInk(0xFF0080FF);
            basicView.TextPrint(string.Format("{0:D5} ", lineNumber));
            basicView.TextInk(TEXT_COLOR);
            if (linePosition > 0)
            {
                string left = line.Substring(0, linePosition - 1);
                string right = line.Substring(linePosition - 1);
                basicView.TextPrint(left);
                basicView.TextHighlight(0xFF0000FF);
                basicView.TextPrintLine(right);
            }
            else
            {
                basicView.TextHighlight(0xFF0000FF);
                basicView.TextPrintLine(line);
            }
            restoreColors();
        }

        /// <summary>
        /// Reports an exception with a blinking banner, then prints its message and stack trace.
        /// Attributes are saved first and restored after.
        /// </summary>
        private void printFatalError(Exception ex)
        {
            saveColors();
            basicView.TextNewLine();
            basicView.TextBlink(true);
            basicView.TextPrintLine();
            basicView.TextCenter("Guru Meditation Error!", 0xFF0000EE);
            basicView.TextPrintLine();
            basicView.TextBlink(false);
            basicView.TextPrintLine(ex.Message);
            basicView.TextPrintLine(ex.StackTrace);
            basicView.TextPrintLine();
            restoreColors();
        }

        /// <summary>
        /// Prints one line with a colour and keyword flag per character from the highlighter; a
        /// lineNumber of -1 leaves out the number prefix. Highlight is given the inclusive range
        /// 0..length-1. Characters flagged as keywords are upper-cased only on output, so the
        /// stored text keeps whatever case was typed.
        /// </summary>
        private void printHighlightLine(SyntaxHighlighter syntaxHighlighter, int lineNumber, string statement)
        {
            if (lineNumber != -1)
            {
                basicView.TextInk(0xFF288CDC);
                basicView.TextPrint(string.Format("{0:D5} ", lineNumber));
            }
            int length = statement.Length;
            bool[] isKeyword;
            uint[] colors;
            syntaxHighlighter.Highlight(statement, 0, length - 1, out isKeyword, out colors);
            for (int i = 0; i < length; ++i)
            {
                char ch = statement[i];
                if (isKeyword[i] == true)
                {
                    ch = char.ToUpper(ch);
                }
                basicView.TextInk(colors[i]);
                basicView.TextPrint(ch, true);
            }
            basicView.TextPrintLine();
        }

        /// <summary>
        /// Bitmap version of printHighlightLine: each character is stamped as a tile from the
        /// bitmap's own tile set, and x moves by one glyph width per character. The five-digit
        /// number plus its space takes six glyph widths. This method uses the syntaxHighlighter
        /// field rather than taking a highlighter as a parameter.
        /// </summary>
        public void PrintHighlightLine(Bitmap b, int x, ref int y, int lineNumber, string statement)
        {
            TileSet charset = b.TileSet;
            if (lineNumber != -1)
            {
                b.Ink = 0xFF288CDC;
                b.StampTiles(x, y, charset.LookupChar(string.Format("{0:D5} ", lineNumber)), HorizontalAlignment.Left, VerticalAlignment.Top);
                x += charset.PixelWidth * 6;
            }
            int length = statement.Length;
            bool[] isKeyword;
            uint[] colors;
            syntaxHighlighter.Highlight(statement, 0, length - 1, out isKeyword, out colors);
            for (int i = 0; i < length; ++i)
            {
                char ch = statement[i];
                if (isKeyword[i] == true)
                {
                    ch = char.ToUpper(ch);
                }
                b.Ink = colors[i];
                b.StampTile(x, y, charset.LookupChar(ch), HorizontalAlignment.Left, VerticalAlignment.Top);
                x += charset.PixelWidth;
            }
        }

        /// <summary>
        /// Rejects any name that contains path separators or characters reserved on Windows, so
        /// that a name cannot point outside the folder fileManager resolves against. The extension
        /// is added when it is missing, whatever its case. The method either returns
        /// true or throws.
        /// </summary>
        private bool parseFileSpec(string filename, out string path, string extension)
        {
            path = "";
            char[] invalidChars = { '\\', '/', ':', '*', '?', '\"', '<', '>', '|' };
            for (int i = 0; i < invalidChars.Length; ++i)
            {
                char illegalChar = invalidChars[i];
                // Counts the occurrences of the current reserved character; one is enough to
                // reject the name.
                int count = (from ch in filename
                             where ch == illegalChar
                             select ch).Count();
                if (count > 0)
                {
                    throw new BasicException(BasicError.ValidFilenameExpected);
                }

            }
            // The name is resolved through fileManager only after the character check, so the
            // resolved path can hold separators while the user's name cannot.
            path = fileManager.GetFullPath(filename);
            // The comparison ignores case. With an extension of ".bas", "game.BAS" is kept as it
            // is and "game" becomes "game.bas".
            if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) == true)
            {
                path = path + extension;
            }
            return true;
        }

        /// <summary>
        /// Stored files hold only the statements, so the lines are numbered on loading as 10, 20,
        /// and so on. The previous program is cleared even when the file turns out to be empty.
        /// </summary>
        private void load(string path, bool print = true, bool chdir = true)
        {
            // Throws with only the file name, not the full path, as the error argument.
            if (!File.Exists(path) == true)
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }
            // programPath and the program list change only after the existence check, so a missing
            // file leaves the current program in place.
            programPath = path;
            program.Clear();
            int number = 10;
            using (StreamReader sr = new StreamReader(path))
            {
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    // Line numbers rise by 10 on every read, so Add never meets a key already in
                    // the list. A file of three lines loads as 10, 20 and 30.
                    program.Add(number, line);
                    number += 10;
                }
            }
            if (print == true)
            {
                resetColors();
                basicView.TextNewLine();
                basicView.TextPrintLine("Loaded \"" + Path.GetFileName(path) + "\"");
            }

            // When chdir is true, the process's current directory becomes the folder of the loaded
            // file; chainReturn passes false to leave it as it is.
            string dirpath = Path.GetDirectoryName(path);
            if (chdir == true)
            {
                process.SetCurrentDirectory(dirpath);
            }
        }

        /// <summary>
        /// programPath is updated before the file is written, so it names the target even if the
        /// write throws.
        /// </summary>
        private void save(string path, bool print = true)
        {
            programPath = path;
            using (StreamWriter sw = new StreamWriter(path))
            {
                // The list is written in ascending line order, and only the statements are
                // written. A program numbered 5, 7 and 100 therefore loads back as 10, 20 and 30.
                foreach (KeyValuePair<int, string> kvp in program)
                {
                    string line = kvp.Value;
                    sw.WriteLine(line);
                }
            }
            if (print == true)
            {
                resetColors();
                basicView.TextNewLine();
                basicView.TextPrintLine("Saved \"" + Path.GetFileName(path) + "\"");
            }
        }

        /// <summary>
        /// Expects an integral numeric token as the current token and consumes it. Anything else,
        /// or a value outside 0..65535, throws ValidLineNumberExpected; otherwise the method
        /// returns true.
        /// </summary>
        private bool parseLineNumber(out int number)
        {
            number = 0;
            if (currToken == Token.Value)
            {
                FatToken numberToken = scanner.GetFatToken();
                if (numberToken.Value.Type != ValueType.Real || numberToken.IsInt == false)
                {
                    throw new BasicException(BasicError.ValidLineNumberExpected);
                }
                number = (int)numberToken.Value.Real;
                GetNextToken();
            }
            else
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }
            if (number < 0 || number > 65535)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }
            return true;
        }

        /// <summary>
        /// Parses an optional range. Nothing gives 0..65535, "N" gives N..N, "N-" gives N..65535,
        /// "-M" gives 0..M, and "N-M" gives N..M. For example, "100-" sets startLine to 100, sees
        /// Subtract and then EOL, so endLine stays 65535.
        /// </summary>
        private bool parseLineRange(out int startLine, out int endLine)
        {
            startLine = 0;
            endLine = 65535;
            if (currToken != Token.EOL)
            {
                if (currToken == Token.Value)
                {
                    FatToken startToken = scanner.GetFatToken();
                    if (startToken.Value.Type != ValueType.Real || startToken.IsInt == false)
                    {
                        throw new BasicException(BasicError.ValidLineRangeExpected);
                    }
                    startLine = (int)startToken.Value.Real;
                    GetNextToken();
                }
                if (currToken == Token.Subtract)
                {
                    GetNextToken();
                    if (currToken == Token.Value)
                    {
                        FatToken endToken = scanner.GetFatToken();
                        if (endToken.Value.Type != ValueType.Real || endToken.IsInt == false)
                        {
                            throw new BasicException(BasicError.ValidLineRangeExpected);
                        }
                        endLine = (int)endToken.Value.Real;
                        GetNextToken();
                    }
                    else
                    if (currToken != Token.EOL)
                    {
                        throw new BasicException(BasicError.ValidLineRangeExpected);
                    }
                }
                else
                {
                    // With no dash, a single number names one line, so "LIST 50" covers 50..50.
                    endLine = startLine;
                }
            }
            // Numbers outside the allowed range give the line-number error, while a reversed pair
            // such as "50-10" gives the range error below.
            if (startLine < 0 || startLine > 65535 || endLine < 0 || endLine > 65535)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }
            if (startLine > endLine)
            {
                throw new BasicException(BasicError.ValidLineRangeExpected);
            }
            // The range must end the statement; Match checks that nothing follows it.
            Match(Token.EOL);
            return true;
        }

        /// <summary>
        /// Repaints the line just entered, in place and with syntax colours, then puts the cursor
        /// back where it was.
        /// </summary>
        private void highlightLine(int lineNumber, string statement)
        {
            int cx = basicView.CursorX;
            int cy = basicView.CursorY;
            int startRow = 1;
            int x = 0;
            int y = basicView.CursorY - 1;
            // Moves up while the row above is flagged in LogicalLine, to reach the first screen
            // row of a wrapped input line.
            while (y > 0 && basicView.LogicalLine[y - 1] == true)
            {
                ++startRow;
                --y;
            }
            // Skips the leading blanks and wraps to the next row at the column limit, so the
            // repaint starts where the typed text starts.
            while (basicView.TextGetChar(x, y) == ' ')
            {
                ++x;
                if (x == basicView.Columns)
                {
                    x = 0;
                    ++y;
                }
            }
            basicView.TextLocate(x, y);
            printHighlightLine(syntaxHighlighter, lineNumber, statement);
            basicView.TextLocate(cx, cy);
        }

        /// <summary>
        /// Handles a typed line that starts with a digit. It splits at the first space, so "120
        /// print x" gives "120" and "print x". Only the first space is consumed: "120   print"
        /// stores "  print", which keeps the indentation.
        /// </summary>
        private void lineEdit(string code)
        {
            int pos = code.IndexOf(' ');
            string lineNumber = "";
            string statement = "";
            if (pos == -1)
            {
                lineNumber = code;
            }
            else
            {
                lineNumber = code.Substring(0, pos);
                statement = code.Substring(pos + 1);
            }
            int number = 0;
            // Non-numeric prefixes such as "12a" fail TryParse and are reported as a bad line
            // number.
            if (int.TryParse(lineNumber, out number) == false)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }
            if (number < 0 || number > 65535)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }
            // A bare number deletes that line, and removing a line that doesn't exist is not an
            // error. It also turns auto-numbering off, so typing just the offered number ends AUTO
            // mode.
            if (statement == "")
            {
                program.Remove(number);
                autoIncrement = 0;
            }
            else
            {
                // The indexer adds a new line or replaces an existing one with the same number.
                program[number] = statement;
            }

            highlightLine(number, statement);

            // In auto mode, this offers the next number and repeats the leading spaces of the line
            // just entered. With an increment of 10 after "120   print x" (two spaces stored), it
            // prints "00130" followed by three spaces: the separator space plus the two
            // indentation spaces.
            if (autoIncrement > 0)
            {
                basicView.TextInk(0xFF288CDC);
                basicView.TextHighlight(0);
                basicView.TextBlink(false);
                basicView.TextBold(false);
                basicView.TextUnderline(false);
                int indentLevel = 0;
                for (int i = 0; i < statement.Length; ++i)
                {
                    if (statement[i] != ' ')
                    {
                        break;
                    }
                    ++indentLevel;
                }
                if (indentLevel == 0)
                {
                    basicView.TextPrint(string.Format("{0:D5} ", number + autoIncrement));
                }
                else
                {
                    basicView.TextPrint(string.Format("{0:D5} {1}", number + autoIncrement, new string(' ', indentLevel)));
                }
            }
        }

        /// <summary>
        /// Gives the lines, in their current order, the numbers startLine, startLine + increment,
        /// and so on; start 100 with increment 10 over three lines gives 100, 110 and 120.
        /// Statements are copied unchanged; only their keys change. The check runs after each
        /// assignment, so one line at start 65530 with increment 10 throws. Because the list is
        /// replaced only at the end, a throw leaves the program as it was.
        /// </summary>
        private void renumber(int startLine, int increment)
        {
            SortedList<int, string> renumbered = new SortedList<int, string>();
            int newLine = startLine;
            foreach (KeyValuePair<int, string> kvp in program)
            {
                string line = kvp.Value;
                renumbered[newLine] = line;
                newLine += increment;
                if (newLine > 65535)
                {
                    throw new BasicException(BasicError.ValidLineNumberExpected);
                }
            }
            program = renumbered;
        }

        /// <summary>
        /// Rebuilds the program from the code editor's lines with the same numbering scheme as
        /// renumber; blank editor lines become empty statements. When editorProgramPath is set, the
        /// result is saved there, which through save also updates programPath.
        /// </summary>
        private void syncEditor(int startLine, int increment)
        {
            string[] lines = basicView.CodeEditor.Code.GetLines();
            SortedList<int, string> renumbered = new SortedList<int, string>();
            foreach (string line in lines)
            {
                renumbered[startLine] = line;
                startLine += increment;
                if (startLine > 65535)
                {
                    throw new BasicException(BasicError.ValidLineNumberExpected);
                }
            }
            program = renumbered;
            if (editorProgramPath != "")
            {
                save(editorProgramPath);
            }
        }

        /// <summary>
        /// Rebuilds the constant table from scratch on each call (run and chain both call it), so
        /// every entry goes back to its value listed here. Key codes and pixel-operator values are
        /// stored as doubles, the same numeric form as the other numeric constants here.
        /// </summary>
        private void initConstants()
        {
            constants = new Dictionary<string, Value>
            {
                { "version$", new Value(3.07.ToString("0.00")) },
                { "true", Value.One },
                { "false", Value.Zero },
                { "empty$", Value.Empty },
                { "pi", new Value(Math.PI) },
                { "flick", new Value( 1.0 / 705600000.0) },
                { "vk_insert", new Value( (double)LiquidKey.Insert ) },
                { "vk_delete", new Value( (double)LiquidKey.Delete ) },
                { "vk_home", new Value( (double)LiquidKey.Home ) },
                { "vk_end", new Value( (double)LiquidKey.End ) },
                { "vk_pageup", new Value( (double)LiquidKey.PageUp ) },
                { "vk_pagedown", new Value( (double)LiquidKey.PageDown ) },
                { "vk_backspace", new Value( (double)LiquidKey.Backspace ) },
                { "vk_tab", new Value( (double)LiquidKey.Tab ) },
                { "vk_linefeed", new Value( (double)LiquidKey.LineFeed ) },
                { "vk_shifttab", new Value( (double)LiquidKey.ShiftTab ) },
                { "vk_enter", new Value( (double)LiquidKey.Enter ) },
                { "vk_left", new Value( (double)LiquidKey.Left ) },
                { "vk_right", new Value( (double)LiquidKey.Right ) },
                { "vk_up", new Value( (double)LiquidKey.Up ) },
                { "vk_down", new Value( (double)LiquidKey.Down ) },
                { "vk_f1", new Value( (double)LiquidKey.F1 ) },
                { "vk_f2", new Value( (double)LiquidKey.F2 ) },
                { "vk_f3", new Value( (double)LiquidKey.F3 ) },
                { "vk_f4", new Value( (double)LiquidKey.F4 ) },
                { "vk_f5", new Value( (double)LiquidKey.F5 ) },
                { "vk_f6", new Value( (double)LiquidKey.F6 ) },
                { "vk_f7", new Value( (double)LiquidKey.F7 ) },
                { "vk_f8", new Value( (double)LiquidKey.F8 ) },
                { "vk_f9", new Value( (double)LiquidKey.F9 ) },
                { "vk_esc", new Value( (double)LiquidKey.Escape ) },
                { "vk_f10", new Value( (double)LiquidKey.F10 ) },
                { "vk_f11", new Value( (double)LiquidKey.F11 ) },
                { "vk_f12", new Value( (double)LiquidKey.F12 ) },
                { "vk_space", new Value((double)LiquidKey.Space) },
                { "pxo_write", new Value( (double)PixelOperator.Write ) },
                { "pxo_blend", new Value( (double)PixelOperator.Blend ) },
                { "pxo_min", new Value( (double)PixelOperator.Min ) },
                { "pxo_max", new Value( (double)PixelOperator.Max ) },
                { "pxo_and", new Value( (double)PixelOperator.And ) },
                { "pxo_or", new Value( (double)PixelOperator.Or ) },
                { "pxo_xor", new Value( (double)PixelOperator.Xor ) },
                { "pxo_add", new Value( (double)PixelOperator.Add ) },
                { "pxo_sub", new Value( (double)PixelOperator.Sub ) },
                { "pxo_avg", new Value( (double)PixelOperator.Avg ) },
                { "pxo_mult", new Value( (double)PixelOperator.Mult ) },
                { "pxo_zero", new Value( (double)PixelOperator.Zero ) },
                { "pxo_replace", new Value( (double)PixelOperator.Replace ) },
                { "pxo_alphatest", new Value( (double)PixelOperator.AlphaTest ) }
            };
        }

        /// <summary>
        /// Arrays go back to the object pool before the dictionary is emptied, because once the
        /// entries are gone there is nothing left to free. The event then tells listeners that the
        /// variables were cleared.
        /// </summary>
        private void clearVariables()
        {
            freeArrays();
            variables.Clear();
            BroadcastEvent("clearVariables", "");
        }

        /// <summary>
        /// Names are collected first and removed afterwards, because removing entries from a
        /// Dictionary during foreach throws InvalidOperationException.
        /// </summary>
        private void clearLocalVariables()
        {
            Queue<string> killList = new Queue<string>();
            foreach (KeyValuePair<string, Variable> kvp in variables)
            {
                if (kvp.Value.Local == true)
                {
                    killList.Enqueue(kvp.Key);
                }
            }
            while (killList.Count != 0)
            {
                string name = killList.Dequeue();
                variables.Remove(name);
            }
        }

        private void closeFiles()
        {
            // Starts at slot 1, so slot 0 is never closed here. Each slot with an open stream is
            // closed and replaced by a new FileInfo.
            for (int i = 1; i < files.Length; ++i)
            {
                FileInfo fileInfo = files[i];
                System.IO.FileStream file = fileInfo.FileStream;
                if (file != null)
                {
                    file.Close();
                    files[i] = new FileInfo();
                }
            }
        }

        /// <summary>
        /// Returns each open database to the object pool and nulls its slot; empty slots are
        /// skipped.
        /// </summary>
        private void clearDatabases()
        {
            for (int i = 0; i < databases.Length; ++i)
            {
                Database database = databases[i];
                if (database != null)
                {
                    sandbox.ObjectPool.Free(database);
                    database = null;
                    databases[i] = null;
                }
            }
        }

        /// <summary>
        /// Calls the pool's Copy for every array variable. pushStackFrame calls this before the
        /// variable dictionary is shallow-copied into the frame, so both dictionaries refer to the
        /// same arrays.
        /// </summary>
        private void copyArrays()
        {
            foreach (KeyValuePair<string, Variable> kvp in variables)
            {
                Variable variable = kvp.Value;
                if (variable.IsArray == true)
                {
                    sandbox.ObjectPool.Copy(variable.Array);
                }
            }
        }

        /// <summary>
        /// Calls the pool's Free for every array in the current dictionary; clearVariables and
        /// popStackFrame depend on it.
        /// </summary>
        private void freeArrays()
        {
            foreach (KeyValuePair<string, Variable> kvp in variables)
            {
                Variable variable = kvp.Value;
                if (variable.IsArray == true)
                {
                    sandbox.ObjectPool.Free(variable.Array);
                }
            }
        }

        /// <summary>
        /// Saves the caller's state for a call. The callee starts with the same constants and
        /// variables in new dictionaries, a cloned set of FOR loops, the error trap set to TRAP_OFF
        /// and inErrorHandler false. The caller's trap settings come back in popStackFrame.
        /// </summary>
        private void pushStackFrame()
        {
            copyArrays();
            StackFrame stackFrame = new StackFrame();
            stackFrame.Constants = new Dictionary<string, Value>(constants);    // make a copy
            stackFrame.Variables = new Dictionary<string, Variable>(variables);    // make a copy
            stackFrame.ReturnValue = returnValue;
            stackFrame.ForLoops = forLoops.Clone();
            stackFrame.ErrorHandler = errorHandler;
            stackFrame.InErrorHandler = inErrorHandler;
            stackFrames.Push(stackFrame);
            errorHandler = TRAP_OFF;
            inErrorHandler = false;
        }

        /// <summary>
        /// Frees the arrays of the dictionary being left, then restores the caller's tables. A name
        /// that is non-local in both the caller's and the callee's dictionaries takes the callee's
        /// entry, so global changes made during the call survive. Locals, names created only inside
        /// the call, and caller globals the callee shadowed with a local all fall back to the
        /// caller's version.
        /// </summary>
        private void popStackFrame()
        {
            freeArrays();
            StackFrame stackFrame = stackFrames.Pop();
            constants = stackFrame.Constants;
            Dictionary<string, Variable> oldVariables = variables;
            variables = stackFrame.Variables;
            // Names are gathered first so that the restored dictionary is not changed while it is
            // being enumerated.
            Queue<string> keepList = new Queue<string>();
            foreach (KeyValuePair<string, Variable> kvp in variables)
            {
                string name = kvp.Key;
                Variable variable = kvp.Value;
                if (variable.Local == false)
                {
                    keepList.Enqueue(name);
                }
            }
            foreach (string name in keepList)
            {
                if (oldVariables.ContainsKey(name) == true)
                {
                    if (oldVariables[name].Local == false)
                    {
                        variables[name] = oldVariables[name];
                    }
                }
            }
            returnValue = stackFrame.ReturnValue;
            forLoops = stackFrame.ForLoops;
            errorHandler = stackFrame.ErrorHandler;
            inErrorHandler = stackFrame.InErrorHandler;
        }

        /// <summary>
        /// A name counts as taken if any of the four tables holds it: constants, variables,
        /// reserved variables or standard functions.
        /// </summary>
        public bool IsIdentifierInUse(string name)
        {
            return constants.ContainsKey(name) || variables.ContainsKey(name) ||
                   reservedVariables.ContainsKey(name) || standardFunctions.ContainsKey(name);
        }

        /// <summary>
        /// Builds the whole program as one source text of "number statement" lines and runs it from
        /// a fresh state. An empty program only clears the pending run request.
        /// </summary>
        private void run()
        {
            // The run request is cleared before the empty check, so an empty program does not
            // leave it pending.
            runFlag = false;
            if (program.Count == 0)
            {
                return;
            }
            // Constants, variables and stack frames are reset before the code is built, so a run
            // never sees state left from direct mode or an earlier run.
            initConstants();
            clearVariables();
            stackFrames.Clear();
            basicView.ShowCursor = false;
            ctrlC = false;
            directMode = false;
            string code = "";
            // Joins the lines in ascending order; {10: "PRINT X", 20: "END"} becomes "10 PRINT
            // X\n20 END\n".
            foreach (KeyValuePair<int, string> kvp in program)
            {
                int number = kvp.Key;
                string statement = kvp.Value;
                code += number.ToString() + " " + statement + "\n";
            }
            // Keys and wheel steps queued before the run are dropped, so the program's GetKey sees
            // only new input.
            ClearKeyboardBuffer();
            ClearMouseWheelBuffer();
            basicView.TextEndInput();
            runCode(code);
            GetNextToken();
        }

        /// <summary>
        /// Loads another program and starts it without the full reset that run does: stack frames
        /// are kept, and variables survive unless clr is true. With ret set, the current path is
        /// pushed first, because load overwrites programPath.
        /// </summary>
        private void chain(string path, bool clr = false, bool ret = false, bool chdir = true)
        {
            if (ret == true)
            {
                chainedPrograms.Push(programPath);
            }

            load(path, false, chdir);
            // load has already cleared the old program, so an empty file stops here with nothing
            // running.
            if (program.Count == 0)
            {
                return;
            }
            initConstants();
            if (clr == true)
            {
                clearVariables();
            }
            basicView.ShowCursor = false;
            ctrlC = false;
            directMode = false;
            string code = "";
            foreach (KeyValuePair<int, string> kvp in program)
            {
                int number = kvp.Key;
                string statement = kvp.Value;
                code += number.ToString() + " " + statement + "\n";
            }
            ClearKeyboardBuffer();
            ClearMouseWheelBuffer();
            basicView.TextEndInput();

            runCode(code);
        }

        /// <summary>
        /// Goes back to the program saved by a returning chain. Variables are cleared, nothing is
        /// pushed again, and the current directory is left as it is. If the stack is empty, nothing
        /// happens.
        /// </summary>
        private void chainReturn()
        {
            if (chainedPrograms.Count != 0)
            {
                string path = chainedPrograms.Pop();
                chain(path, true, false, false);
                GetNextToken();
            }
        }

        /// <summary>
        /// Ends execution: it drops queued input, restores the editor through fadeIn, and clears
        /// every run-state flag. The chain stack is left alone; StopProgram also empties it.
        /// </summary>
        private void stop()
        {
            basicView.TextEndInput();
            keyboardBuffer.Clear();
            mouseWheelBuffer.Clear();
            fadeIn();
            done = true;
            isRunning = false;
            isPaused = false;
            isSingleStepping = false;
            takeStep = false;
            blitzed = false;
            runFlag = false;
        }

        public void RunProgram()
        {
            run();
        }

        public void StopProgram()
        {
            stop();
            chainedPrograms.Clear();
        }

        /// <summary>
        /// Paged output pump. It returns true while text is still pending or the page prompt is
        /// waiting for a key, so the caller calls it again; it returns false once the queue is
        /// empty.
        /// </summary>
        private bool outputText()
        {
            // print any queued output text
            while (textToOutput.Count > 0 || moreText == true)
            {
                // handle user typing ^C while text pausing
                if (ctrlC == true)
                {
                    // Ctrl-C drops all queued text and resets paging and highlight mode, so the
                    // next output starts a fresh page.
                    ctrlC = false;
                    printError("Break");
                    moreText = false;
                    textToOutput.Clear();
                    lineCount = 0;
                    syntaxHighlight = false;
                    return true;
                }

                // One row is kept for the prompt; with 25 rows, 24 lines are shown per page.
                int visibleRows = basicView.Rows - 1;
                resetColors();
                if (moreText == false)
                {
                    string line = textToOutput[0];
                    textToOutput.RemoveAt(0);
                    if (syntaxHighlight == false)
                    {
                        foreach (char ch in line)
                        {
                            // '\x0080' and '\x0081' are inline markers that switch the ink and
                            // back to TEXT_COLOR; the markers themselves are not printed.
                            if (ch == '\x0080')
                            {
                                basicView.TextInk(0xFF00FF00);
                                continue;
                            }
                            if (ch == '\x0081')
                            {
                                basicView.TextInk(TEXT_COLOR);
                                continue;
                            }
                            basicView.TextPrint(ch);
                        }
                        basicView.TextNewLine();
                    }
                    else
                    {
                        // split line number from image
                        int pos = line.IndexOf(' ');
                        if (pos != -1)
                        {

                            // In listing mode each queued line is "number statement", split at the
                            // first space and printed through the highlighter; a line with no
                            // space is printed in a fixed ink instead.
                            int number = Util.Int(line.Substring(0, pos));
                            string image = line.Substring(pos + 1);
                            printHighlightLine(syntaxHighlighter, number, image);
                        }
                        else
                        {
                            basicView.TextInk(0xFF0080FF);
                            basicView.TextPrint(line);
                        }
                    }
                    ++lineCount;
                    // After a full page it shows the prompt and empties the key queue, so only a
                    // key pressed after the prompt lets output go on.
                    if (lineCount == visibleRows)
                    {
                        basicView.TextInk(0xFF000000);
                        basicView.TextHighlight(0xFF00FFFF);
                        basicView.TextPrint("  Press any key  ");
                        moreText = true;
                        ClearKeyboardBuffer();
                        return (true);
                    }
                }
                else
                {
                    // With no key yet, it returns and waits for the next call. Otherwise the
                    // prompt is overwritten with 17 spaces, the length of "  Press any key  ", and
                    // the page count starts again.
                    int key = GetKey();
                    if (key == 0)
                    {
                        return (true);
                    }
                    basicView.TextLocate(0, visibleRows);
                    basicView.TextPrint("                 ");
                    basicView.TextLocate(0, visibleRows);
                    moreText = false;
                    lineCount = 0;
                }
                restoreColors();
            }
            return (false);
        }

        private void runDirectCode(string code)
        {

            // Only spaces are trimmed; other whitespace stays part of the command.
            code = code.Trim(new [] {' '});
            if (code == "")
            {
                return;
            }
            // A leading digit means a program line to store or delete, not a command to run.
            if (char.IsDigit(code[0]) == true)
            {
                lineEdit(code);
                return;
            }

            // The command is repainted without a line number, then a newline is added so the
            // scanner sees the end of the line.
            highlightLine(-1, code);
            directMode = true;
            code += "\n";
            scanner = new Scanner(this, code);
            BasicError scannerError = scanner.Error;
            // Scanning errors, such as an unclosed quote, are thrown before any token is looked
            // at.
            if (scannerError != BasicError.None)
            {
                throw new BasicException(scannerError);
            }
            GetNextToken();
            // The first token picks an immediate command handled by its own method. Anything else
            // is run as direct code through runCode.
            switch (currToken)
            {
                case Token.Help:
                    basicHelp(); break;
                case Token.Credits:
                    basicCredits(); break;
                case Token.New:
                    basicNew(); break;
                case Token.Run:
                    basicRun(); break;
                case Token.List:
                    basicList(); break;
                case Token.More:
                    basicMore(); break;
                case Token.Dir:
                    basicDir(); break;
                case Token.Home:
                    basicHome(); break;
                case Token.Load:
                    basicLoad(); break;
                case Token.Save:
                    basicSave(); break;
                case Token.Auto:
                    basicAuto(); break;
                case Token.Delete:
                    basicDelete(); break;
                case Token.Renumber:
                    basicRenumber(); break;
                case Token.Edit:
                    basicEdit(); break;
                case Token.Slow:
                    basicSlow(); break;
                case Token.Fast:
                    basicFast(); break;
                case Token.Hard:
                    basicHard(); break;
                case Token.Reset:
                    basicReset(); break;
                case Token.Quit:
                    basicQuit(); break;
                case Token.Debug:
                    basicDebug(); break;
                case Token.Scan:
                    basicScan(); break;
                case Token.Blitz:
                    basicBlitz(blitzed: true); break;
                case Token.Bang:
                    basicBang(); break;
                default:
                    runCode(code);
                    GetNextToken();
                    break;
            }
        }
    }
}
