/*
 * Runs the BASIC statements for leaving blocks and functions, DATA and READ, console input and
 * printing, key waits, numbered file I/O, file and directory commands, and in-place array edits.
 * Each handler parses its own arguments with GetNextToken, Match and the Expr helpers, and leaves
 * currToken on whatever follows. Console input is split in two phases: basicInput, basicLineInput
 * and basicWaitKey print the prompt and set isInputWaiting, isLineInput or waitKey, and a matching
 * parse method later assigns the variables, starting from the identifier the first phase left
 * current. Numbered files share the files array, slots 1 to MAX_FILES. OPEN fills a slot, the #
 * forms check that the slot has a stream and the right mode, and CLOSE resets the slot to default.
 */
using OpenTK.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using OpenAI_API;
using System.Globalization;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using BrivoZo.Sprockets;
using System.Speech.Synthesis;
using System.Security.Cryptography;
using System.Runtime.Remoting.Messaging;
using NAudio.Wave;
using System.Media;
using OpenTK.Graphics.OpenGL;
using System.Runtime.CompilerServices;
using OpenTK;
using System.Management;

namespace BrivoZo.Liquid
{
    public unsafe partial class BasicInterpreter
            : AppletKit
    {
        /// <summary>
        /// Handles EXIT WHILE, EXIT DO or EXIT LOOP, EXIT FOR and EXIT FUNCTION. Starting from the
        /// block around the EXIT, it walks outward one enclosing block at a time, jumping to each
        /// block's end, until it reaches a block of the requested kind. Running out of enclosing
        /// blocks raises the error that matches the requested kind.
        /// </summary>
        private void basicExit()
        {
            // Block.None is only a placeholder, because every token that is not rejected assigns a
            // real block kind.
            Block exitBlock = Block.None;
            switch (currToken)
            {
                case Token.While:
                    exitBlock = Block.While;
                    break;
                case Token.Do:
                case Token.Loop:
                    exitBlock = Block.Do;
                    break;
                case Token.For:
                    exitBlock = Block.For;
                    break;
                case Token.Function:
                    basicExitFunction();
                    return;
                default:
                    throw new BasicException(BasicError.SyntaxError);
            }

            // The innermost block around the EXIT, taken from the scanner before the token
            // advance.
            Block block = scanner.Block;
            GetNextToken();
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }

            // The walk starts at the end of the innermost block and moves outward.
            int marker = jumpEndMarker;
            for (; ; )
            {
                // The scanner is moved before the comparison, so when the loop breaks it already
                // sits at the end of the block being exited. Example, EXIT FOR inside a WHILE
                // inside a FOR: pass one jumps to the WHILE end, sees While rather than For, and
                // fetches the FOR and its end. Pass two jumps there and breaks.
                scanner.Goto(marker);

                if (block == exitBlock)
                {
                    break;
                }
                // An inner FOR that is skipped over on the way out is abandoned, so its loop state
                // is dropped here.
                if (block == Block.For)
                {
                    forLoops.Pop();
                }

                // GetBlock steps to the next enclosing block, and the next pass jumps to its end
                // through GetJumpEnd.
                block = scanner.GetBlock();
                // None means no enclosing block is left, so no block of the requested kind
                // surrounds this EXIT.
                if (block == Block.None)
                {
                    switch (exitBlock)
                    {
                        case Block.While:
                            throw new BasicException(BasicError.ExitWhileWithoutWhile);
                        case Block.Do:
                            throw new BasicException(BasicError.ExitDoWithoutDo);
                        case Block.For:
                            throw new BasicException(BasicError.ExitForWithoutFor);
                        default:
                            throw new BasicException(BasicError.BadGoto);
                    }
                }

                marker = scanner.GetJumpEnd();
            }
            // A FOR loop keeps its state on forLoops, and leaving it by jumping past NEXT skips
            // the normal pop. Without this pop a later NEXT would find the abandoned loop's entry.
            // Each FOR block crossed on the way out was popped in the walk above.
            if (block == Block.For)
            {
                forLoops.Pop();
            }
        }

        /// <summary>
        /// EXIT FUNCTION must stand alone on its statement and must be inside a function call
        /// (inFunction above zero). It moves the scanner to jumpExitFuncMarker instead of unwinding
        /// here.
        /// </summary>
        private void basicExitFunction()
        {
            GetNextToken();
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            if (inFunction == 0)
            {
                throw new BasicException(BasicError.ExitFunctionWithoutFunction);
            }
            scanner.Goto(jumpExitFuncMarker);
            // Setting EOL makes the caller treat the current statement as finished at the new
            // position, so no tokens that follow EXIT are parsed.
            currToken = Token.EOL;
        }

        /// <summary>
        /// RESTORE with no argument resets the DATA read position. RESTORE label resets it to the
        /// label's token instead.
        /// </summary>
        private void basicRestore()
        {
            if (IsEOL())
            {
                scanner.Restore();
                return;
            }

            Match(Token.Identifier);
            // Label names are looked up in lowercase, so RESTORE matching ignores case.
            string labelName = scanner.Identifier.ToLower();
            Dictionary<string, int> labels = scanner.Labels;
            if (!labels.ContainsKey(labelName))
            {
                throw new BasicException(BasicError.CannotFindLabel);
            }
            int pos = labels[labelName];
            scanner.GetNamespace();
            // A label whose token carries a namespace is rejected with BadRestore.
            if (scanner.FatTokens[pos].Namespace != null)
            {
                throw new BasicException(BasicError.BadRestore);
            }
            scanner.Restore(pos);
            GetNextToken();
        }

        /// <summary>
        /// READ #n is forwarded to the binary file reader. Otherwise each comma-separated variable
        /// takes the next raw DATA item from scanner.Read. A name ending in '$' receives the text
        /// unchanged. Any other name needs text that parses as a float, so an item such as abc
        /// raises TypeMismatch.
        /// </summary>
        private void basicRead()
        {
            if (currToken == Token.Hash)
            {
                basicReadHash();
                return;
            }

            do
            {
                Match(Token.Identifier);
                string varName = scanner.Identifier.ToLower();

                // read raw value, not literal
                Value rhs;
                string operand = scanner.Read();
                if (varName[varName.Length - 1] == '$')
                {
                    rhs = new Value(operand);
                }
                else
                {
                    double operandReal;
                    // The en-US culture fixes '.' as the decimal point whatever the system locale,
                    // so "1.5e3" reads as 1500 everywhere.
                    if (double.TryParse(operand, NumberStyles.Float, new CultureInfo("en-US"), out operandReal))
                    {
                        rhs = new Value(operandReal);
                    }
                    else
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                }
                ReadVariable(varName, rhs);

                // A comma after a variable means another variable follows. Any other token ends
                // the READ.
                if (currToken != Token.Comma)
                {
                    break;
                }
                GetNextToken();
            } while (true);
        }

        /// <summary>
        /// Execution jumps over DATA lines without evaluating them. Their items are consumed only
        /// through scanner.Read in basicRead.
        /// </summary>
        private void basicData()
        {
            ReadUntilEOL();
        }

        private void basicBeep()
        {
            BrivoZo.Sprockets.Audio.Beep();
        }

        /// <summary>
        /// PAUSE does not block. It sets isSleeping and an alarm time, measured as an offset from
        /// Program.SystemClock, and returns at once.
        /// </summary>
        private void basicPause()
        {
            // Value
            Value value = ExprReal(0);
            // The duration is truncated toward zero, so PAUSE 2.9 waits 2 units. A negative result
            // is rejected.
            int duration = (int)value.Real;
            if (duration < 0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            isSleeping = true;
            alarm = Program.SystemClock + duration;
        }

        /// <summary>
        /// RANDOMIZE n replaces the generator with one seeded by n truncated to an int, so the same
        /// seed repeats the same sequence. The seed is also kept in the seed field.
        /// </summary>
        private void basicRandomize()
        {
            // Value
            Value value = ExprReal(0);
            int randomSeed = (int)value.Real;

            // Initialize
            rng = new System.Random(randomSeed);
            seed = randomSeed;
        }

        /// <summary>
        /// CHAIN [CLR] file [RESTORE] loads another program through chain. CLR and RESTORE are
        /// optional flags that are read before and after the file expression.
        /// </summary>
        private void basicChain()
        {
            // CLR Modifier
            bool clearState = false;
            if (currToken == Token.Clr)
            {
                clearState = true;
                GetNextToken();
            }

            // File
            Value value = ExprString(0);
            string fileName = value.String;
            string fullName;
            // When parseFileSpec fails, the statement returns without chaining. The ".bas"
            // argument is passed along with the name.
            if (!parseFileSpec(fileName, out fullName, ".bas"))
            {
                return;
            }

            // Restore Modifier
            bool restore = false;
            if (currToken == Token.Restore)
            {
                restore = true;
                GetNextToken();
            }

            // Commit
            chain(fullName, clearState, restore, true);
            // After chaining, the rest of the current line must not be parsed, so the statement is
            // ended here.
            currToken = Token.EOL;
        }

        /// <summary>
        /// STOP has an effect only while a program runs. It sets ctrlC and done together. Outside a
        /// run it does nothing.
        /// </summary>
        private void basicStop()
        {
            if (isRunning)
            {
                ctrlC = true;
                done = true;
            }
        }

        /// <summary>
        /// END IF and END SELECT only consume their keyword. END FUNCTION returns from a function.
        /// A bare END stops the program, empties the FOR stack, closes every numbered file and
        /// clears the databases.
        /// </summary>
        private void basicEnd()
        {
            switch (currToken)
            {
                case Token.If:
                case Token.Select:
                    GetNextToken();
                    break;
                case Token.Function:
                    basicEndFunction();
                    break;
                default:
                    done = true;
                    forLoops.Clear();
                    closeFiles();
                    clearDatabases();
                    break;
            }
        }

        /// <summary>
        /// END FUNCTION [TO var]. It finishes the function in the scanner, drops the call's stack
        /// frame and lowers inFunction. The optional TO stores the result.
        /// </summary>
        private void basicEndFunction()
        {
            if (inFunction == 0)
            {
                throw new BasicException(BasicError.EndFunctionWithoutFunction);
            }

            scanner.EndFunction();
            // The result is read before popStackFrame. The TO variable is assigned only after the
            // frame has been popped.
            Value resultValue = returnValue;
            popStackFrame();
            inFunction--;

            GetNextToken();
            if (currToken == Token.To)
            {
                GetNextToken();
                Match(Token.Identifier);
                string varName = scanner.Identifier.ToLower();
                SetVariable(varName, resultValue, false);
                GetNextToken();
            }
        }

        private void basicCls()
        {
            basicView.TextCls();
        }

        /// <summary>
        /// LOCATE x, y moves the text cursor. Both values are truncated toward zero before being
        /// passed to TextLocate.
        /// </summary>
        private void basicLocate()
        {
            Value value = ExprReal(0);
            int x = (int)value.Real;

            Match(Token.Comma);
            GetNextToken();

            value = ExprReal(0);
            int y = (int)value.Real;

            basicView.TextLocate(x, y);
        }

        /// <summary>
        /// INPUT [prompt ; or ,] var, ... prints the prompt, then requests a line and returns.
        /// basicInputParse assigns the values once the line arrives. INPUT #n goes to the file
        /// reader, and that form is allowed in direct mode, while console INPUT is not.
        /// </summary>
        private void basicInput()
        {
            if (!HasInput)
            {
                throw new BasicException(BasicError.InputStatementNotAllowed);
            }

            if (currToken == Token.Hash)
            {
                basicInputHash();
                return;
            }

            if (directMode)
            {
                throw new BasicException(BasicError.IllegalDirect);
            }

            bool showQuestionMark = true;
            // A first token that is not an identifier is treated as a prompt expression.
            if (currToken != Token.Identifier)
            {
                Value value = ExprString(0);
                string prompt = value.String;
                basicView.TextPrint(prompt, false);
                // A comma after the prompt suppresses the "? " that a semicolon keeps.
                if (currToken == Token.Comma)
                {
                    showQuestionMark = false;
                }
                else
                {
                    Match(Token.Semicolon);
                }
                GetNextToken();

                // currToken must be left on the first variable, because basicInputParse begins
                // with Match(Token.Identifier) at that spot.
                Match(Token.Identifier);
            }
            if (showQuestionMark)
            {
                basicView.TextPrint("? ", false);
            }
            basicView.TextInputLine();

            isInputWaiting = true;
            isLineInput = false;
        }

        /// <summary>
        /// Prints "?? " and waits for another line. isInputWaiting stays true, so basicInputParse
        /// runs again from the variable currToken now points at.
        /// </summary>
        private void basicInputAgain()
        {
            basicView.TextPrint("?? ", false);
            basicView.TextInputLine();

            isInputWaiting = true;
            isLineInput = false;
        }

        /// <summary>
        /// Splits the typed line into items and assigns them to the INPUT variables in order,
        /// taking each item from the front of the list. A numeric variable whose item does not
        /// parse prints the RedoFromStart warning and prompts again. More variables than items
        /// prompts with "??" for the rest. Surplus items are dropped with a warning.
        /// </summary>
        private void basicInputParse()
        {
            Value rhs;
            // SplitText is called with ',', '\n' and '"' to break the input buffer into the items.
            List<string> operands = Util.SplitText(basicView.InputBuffer, ',', '\n', '"').ToList();
            do
            {
                Match(Token.Identifier);
                string varName = scanner.Identifier.ToLower();
                string operand = operands[0];
                operands.RemoveAt(0);
                if (varName[varName.Length - 1] == '$')
                {
                    rhs = new Value(operand);
                }
                else
                {
                    double operandReal;
                    if (double.TryParse(operand, NumberStyles.Float, new CultureInfo("en-US"), out operandReal))
                    {
                        rhs = new Value(operandReal);
                    }
                    else
                    {
                        // currToken still points at this variable and nothing was assigned to it,
                        // so the retry continues from here. Variables already filled keep their
                        // values.
                        string text = GetWarningText(BasicWarning.RedoFromStart);
                        printWarning(text);
                        basicInputAgain();
                        return;
                    }
                }

                ReadVariable(varName, rhs);
                if (currToken != Token.Comma)
                {
                    break;
                }
                GetNextToken();
                if (operands.Count == 0)
                {
                    basicInputAgain();
                    return;
                }
            } while (true);

            if (operands.Count > 0)
            {
                string text = GetWarningText(BasicWarning.ExtraIgnored);
                printWarning(text);
            }

            // Clearing both flags ends the input wait, so execution continues after the INPUT.
            isInputWaiting = false;
            isLineInput = false;
        }

        /// <summary>
        /// LINE INPUT [prompt;] var takes a whole line into a single variable. It skips one token
        /// first. Unlike INPUT it prints no "?" and accepts only ';' after the prompt. isLineInput
        /// = true sends the later parse to basicLineInputParse.
        /// </summary>
        private void basicLineInput()
        {
            if (!HasInput)
            {
                throw new BasicException(BasicError.InputStatementNotAllowed);
            }
            if (directMode)
            {
                throw new BasicException(BasicError.IllegalDirect);
            }

            GetNextToken();
            if (currToken != Token.Identifier)
            {
                Value value = ExprString(0);
                string prompt = value.String;
                basicView.TextPrint(prompt, false);
                Match(Token.Semicolon);
                GetNextToken();

                Match(Token.Identifier);
            }

            basicView.TextInputLine();

            isInputWaiting = true;
            isLineInput = true;
        }

        /// <summary>
        /// Assigns the whole input buffer, commas included, to the variable that basicLineInput
        /// left in scanner.Identifier. A numeric variable needs the complete line to parse as a
        /// number. Otherwise TypeMismatch is thrown at once instead of asking again.
        /// </summary>
        private void basicLineInputParse()
        {
            Value rhs;

            string operand = basicView.InputBuffer;
            string varName = scanner.Identifier.ToLower();

            if (varName[varName.Length - 1] == '$')
            {
                rhs = new Value(operand);
            }
            else
            {
                double operandReal;
                if (double.TryParse(operand, NumberStyles.Float, new CultureInfo("en-US"), out operandReal))
                {
                    rhs = new Value(operandReal);
                }
                else
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }
            }

            ReadVariable(varName, rhs);

            isInputWaiting = false;
            isLineInput = false;
        }

        /// <summary>
        /// PRINT: a semicolon joins items and a comma advances to the next 10-wide column. A line
        /// ending in a semicolon does not emit a newline.
        /// </summary>
        private void basicPrint()
        {
            if (!HasPrint)
            {
                throw new BasicException(BasicError.PrintStatementNotAllowed);
            }

            switch (currToken)
            {
                case Token.Center:
                    basicPrintCenter();
                    return;
                case Token.WordWrap:
                    basicPrintWordWrap();
                    return;
                case Token.Hash:
                    basicPrintHash();
                    return;
            }

            do
            {
                // At the end of the statement, a newline is emitted unless the last token was ';'.
                // So PRINT "A"; keeps the cursor on the same line, while a trailing comma pads and
                // then still ends the line.
                if (IsEOL())
                {
                    if (prevToken != Token.Semicolon)
                    {
                        basicView.TextPrintLine();
                    }
                    break;
                }
                switch (currToken)
                {
                    case Token.Semicolon:
                        GetNextToken();
                        continue;
                    case Token.Comma:
                        // Pads to the next column multiple. With CursorX 13, 10 - 13 % 10 = 7
                        // spaces moves the cursor to 20. A cursor already on a boundary still
                        // moves a full column.
                        int count = 10 - basicView.CursorX % 10;
                        string space = new string(' ', count);
                        basicView.TextPrint(space, false);
                        GetNextToken();
                        continue;
                    // SPC(n) prints n spaces. A negative n raises IllegalQuantity.
                    case Token.Spc:
                        {
                            GetNextToken();
                            Match(Token.OpenParen);
                            GetNextToken();
                            int spaces = (int)ExprReal(0).Real;
                            Match(Token.CloseParen);
                            if (spaces < 0)
                            {
                                throw new BasicException(BasicError.IllegalQuantity);
                            }
                            string spc = new string(' ', spaces);
                            basicView.TextPrint(spc, false);
                            GetNextToken();
                            continue;
                        }
                    // TAB(n) moves to column n, which must lie in 0 to Columns - 1.
                    case Token.Tab:
                        {
                            GetNextToken();
                            Match(Token.OpenParen);
                            GetNextToken();
                            int pos = (int)ExprReal(0).Real;
                            Match(Token.CloseParen);
                            if (pos < 0 || pos >= basicView.Columns)
                            {
                                throw new BasicException(BasicError.IllegalQuantity);
                            }
                            basicView.TextPrintTab(pos);
                            GetNextToken();
                            continue;
                        }
                    default:
                        // Items sit side by side with no separator. The break below leaves only
                        // the switch, so the do-loop goes on to the next item.
                        string rawstr = Expr(0).ToString();
                        basicView.TextPrint(rawstr, false);
                        break;
                }
            } while (true);
        }

        /// <summary>
        /// PRINT CENTER expr [, n] centres the text. The optional second value is truncated and
        /// cast to uint before being passed to TextCenter.
        /// </summary>
        private void basicPrintCenter()
        {
            if (!HasPrint)
            {
                throw new BasicException(BasicError.PrintStatementNotAllowed);
            }

            GetNextToken();
            Value value = Expr(0);
            string text = value.ToString();
            if (currToken != Token.Comma)
            {
                basicView.TextCenter(text);
                return;
            }

            GetNextToken();
            value = ExprReal(0);
            uint reduction = (uint)value.Real;

            basicView.TextCenter(text, reduction);
        }

        /// <summary>
        /// PRINT WORDWRAP expr [, offset] prints wrapped text, passing the optional offset to
        /// TextWordWrap. A trailing ';' keeps the cursor on the line. Otherwise a newline follows.
        /// </summary>
        private void basicPrintWordWrap()
        {
            if (!HasPrint)
            {
                throw new BasicException(BasicError.PrintStatementNotAllowed);
            }

            GetNextToken();
            Value value = Expr(0);
            string text = value.ToString();

            if (currToken != Token.Comma)
            {
                basicView.TextWordWrap(text);
            }
            else
            {
                GetNextToken();
                value = ExprReal(0);
                int offset = (int)value.Real;

                basicView.TextWordWrap(text, offset);
            }

            if (currToken == Token.Semicolon)
            {
                GetNextToken();
            }
            else
            {
                basicView.TextPrintLine();
            }
        }

        /// <summary>
        /// Emptying the keyboard buffer first means only a key pressed after WAITKEY ends the wait.
        /// basicWaitKeyParse later stores the key.
        /// </summary>
        private void basicWaitKey()
        {
            ClearKeyboardBuffer();
            waitKey = true;
        }

        /// <summary>
        /// Stores the waited-for key as a one-character string. For example, key code 65 becomes
        /// "A". A numeric variable raises TypeMismatch.
        /// </summary>
        private void basicWaitKeyParse(int key)
        {
            Match(Token.Identifier);
            string varName = scanner.Identifier.ToLower();

            Value value;
            if (varName[varName.Length - 1] == '$')
            {
                string keyString = ((char)key).ToString();
                value = new Value(keyString);
            }
            else
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            ReadVariable(varName, value);

            waitKey = false;
        }

        /// <summary>
        /// Returns the lowest slot number from 1 upward that has no open stream, or 0 when every
        /// slot is in use. Slot 0 is never returned.
        /// </summary>
        public int basicFreeFile()
        {
            for (int i = 1; i < files.Length; i++)
            {
                FileInfo info = files[i];
                if (info.FileStream == null)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// OPEN path FOR INPUT|OUTPUT|APPEND|BINARY AS [#]n binds a file to slot n. In direct mode,
        /// a bare OPEN shows a file dialog instead, and chains the chosen program with state
        /// cleared. A cancelled dialog (empty name) does nothing.
        /// </summary>
        private void basicOpen()
        {
            if (directMode)
            {
                if (currToken == Token.EOL)
                {
                    string fileName = Program.OpenFileDialog_BASIC(true, Program.LiquidBasicPath);
                    if (fileName != "")
                    {
                        chain(fileName, true, false, true);
                        return;
                    }
                }
                else
                {
                    throw new BasicException(BasicError.EndOfLineExpected);
                }
                return;
            }

            Value value = ExprString(0);
            string path = fileManager.GetFullPath(value.String);

            Match(Token.For);
            GetNextToken();
            // The modes here are Input, Output, Append and Binary, so FileAccess is the
            // interpreter's own mode type, not System.IO.FileAccess.
            FileAccess fileAccess = FileAccess.None;
            switch (currToken)
            {
                case Token.Input:
                    fileAccess = FileAccess.Input;
                    break;
                case Token.Output:
                    fileAccess = FileAccess.Output;
                    break;
                case Token.Append:
                    fileAccess = FileAccess.Append;
                    break;
                case Token.Binary:
                    fileAccess = FileAccess.Binary;
                    break;
                default:
                    throw new BasicException(BasicError.SyntaxError);
            }

            GetNextToken();
            Match(Token.As);
            GetNextToken();
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            value = ExprReal(0);
            int fileNo = (int)value.Real;
            // Slots are numbered 1 to MAX_FILES. Slot 0 and higher numbers are rejected.
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            System.IO.FileStream fs = info.FileStream;
            if (fs != null)
            {
                throw new BasicException(BasicError.FileOpen);
            }

            // Only INPUT needs an existing file. The other modes create the file if it is missing.
            if (fileAccess == FileAccess.Input && !File.Exists(path))
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }

            try
            {
                switch (fileAccess)
                {
                    case FileAccess.Input:
                        fs = File.OpenRead(path);
                        break;
                    case FileAccess.Output:
                        // OUTPUT truncates an existing file to empty.
                        fs = File.Open(path, FileMode.Create);
                        break;
                    case FileAccess.Append:
                        fs = File.Open(path, FileMode.Append);
                        break;
                    case FileAccess.Binary:
                        // BINARY opens for read and write without truncating, so GET, PUT, READ #,
                        // WRITE # and SEEK all work on the same stream.
                        fs = File.Open(path, FileMode.OpenOrCreate);
                        break;
                }
            }
            catch
            {
                throw new BasicException(BasicError.UnableToOpenFile);
            }

            // The slot is filled only after a successful open, so a failed OPEN leaves it free.
            info.FileAccess = fileAccess;
            info.FileStream = fs;
            files[fileNo] = info;
        }

        /// <summary>
        /// SEEK [#]n, offset [, origin] repositions a BINARY file. With no origin, or a negative
        /// one, the offset counts from the start. 0 counts from the current position, and a
        /// positive value counts from the end. Example: SEEK #1, -4, 1 lands four bytes before the
        /// end.
        /// </summary>
        private void basicSeek()
        {
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Binary)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);
            GetNextToken();
            value = ExprReal(0);
            int offset = (int)value.Real;

            SeekOrigin seekOrigin = SeekOrigin.Begin;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                value = ExprReal(0);
                int origin = (int)value.Real;
                if (origin == 0)
                {
                    seekOrigin = SeekOrigin.Current;
                }
                else if (origin > 0)
                {
                    seekOrigin = SeekOrigin.End;
                }
            }

            try
            {
                // Any exception from Seek, such as a position before the start, becomes
                // UnableToSeekInFile.
                fs.Seek(offset, seekOrigin);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToSeekInFile);
            }
        }

        /// <summary>
        /// GET #n, var [, var...] reads one byte per numeric variable from a BINARY file. At end of
        /// file ReadByte yields -1, and that value is stored as is.
        /// </summary>
        private void basicGetHash()
        {
            Match(Token.Hash);
            GetNextToken();
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Binary)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);

            // GetNextToken at the top of each pass steps over the comma before the next variable.
            do
            {
                GetNextToken();
                Match(Token.Identifier);
                string varName = scanner.Identifier.ToLower();
                if (varName[varName.Length - 1] == '$')
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }

                int getData = 0;
                try
                {
                    getData = fs.ReadByte();
                }
                catch
                {
                    throw new BasicException(BasicError.UnableToGetFromFile);
                }
                value = new Value((double)getData);
                ReadVariable(varName, value);
            } while (currToken == Token.Comma);
        }

        /// <summary>
        /// PUT #n, value [, value...] writes one byte per value to a BINARY file. Each value is
        /// truncated and must lie in 0 to 255. Bytes written before a bad value stay in the file.
        /// </summary>
        private void basicPutHash()
        {
            GetNextToken();
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Binary)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);

            do
            {
                GetNextToken();

                value = ExprReal(0);
                int putData = (int)value.Real;
                if (putData < 0 || putData > 255)
                {
                    throw new BasicException(BasicError.IllegalQuantity);
                }
                try
                {
                    fs.WriteByte((byte)putData);
                }
                catch
                {
                    throw new BasicException(BasicError.UnableToPutToFile);
                }
            } while (currToken == Token.Comma);
        }

        /// <summary>
        /// READ #n, var [, var...] reads the layout that WRITE # produces. A numeric variable takes
        /// an 8-byte double. A string variable takes a 4-byte length followed by that many ASCII
        /// bytes. Short or damaged data becomes UnableToReadFromFile.
        /// </summary>
        private void basicReadHash()
        {
            GetNextToken();
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Binary)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);

            do
            {
                GetNextToken();
                Match(Token.Identifier);
                string varName = scanner.Identifier.ToLower();

                if (varName[varName.Length - 1] != '$')
                {
                    try
                    {
                        // The reader is built with leaveOpen true, so disposing it after each
                        // value does not close the slot's stream.
                        using (BinaryReader br = new BinaryReader(fs, Encoding.Default, true))
                        {
                            double getData = br.ReadDouble();
                            value = new Value(getData);
                        }
                    }
                    catch
                    {
                        throw new BasicException(BasicError.UnableToReadFromFile);
                    }
                }
                else
                {
                    try
                    {
                        using (BinaryReader br = new BinaryReader(fs, Encoding.Default, true))
                        {
                            int strlen = br.ReadInt32();
                            // ReadBytes returns fewer bytes than asked when the file ends early,
                            // so a truncated string is read short instead of failing.
                            string getData = Encoding.ASCII.GetString(br.ReadBytes(strlen));
                            value = new Value(getData);
                        }
                    }
                    catch
                    {
                        throw new BasicException(BasicError.UnableToReadFromFile);
                    }
                }

                ReadVariable(varName, value);
            } while (currToken == Token.Comma);
        }

        /// <summary>
        /// WRITE #n, expr [, expr...] writes binary data. A real becomes 8 bytes. Any other value
        /// becomes its character count as a 4-byte int, followed by its ASCII bytes. Example: "HI"
        /// is written as the count 2 and then two bytes.
        /// </summary>
        private void basicWriteHash()
        {
            Match(Token.Hash);
            GetNextToken();
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Binary)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);

            do
            {
                GetNextToken();

                value = Expr(0);
                if (value.Type == ValueType.Real)
                {
                    try
                    {
                        // leaveOpen true keeps the slot's stream open after each writer is
                        // disposed.
                        using (BinaryWriter bw = new BinaryWriter(fs, Encoding.Default, true))
                        {
                            bw.Write(value.Real);
                            bw.Flush();
                        }
                    }
                    catch
                    {
                        throw new BasicException(BasicError.UnableToWriteToFile);
                    }
                }
                else
                {
                    try
                    {
                        using (BinaryWriter bw = new BinaryWriter(fs, Encoding.Default, true))
                        {
                            string str = value.String;
                            int strlen = str.Length;
                            bw.Write(strlen);
                            // ASCII encoding writes '?' for characters outside ASCII, so the bytes
                            // follow the character count that was written first.
                            byte[] strdata = Encoding.ASCII.GetBytes(str);
                            bw.Write(strdata);
                            bw.Flush();
                        }
                    }
                    catch
                    {
                        throw new BasicException(BasicError.UnableToWriteToFile);
                    }
                }
            } while (currToken == Token.Comma);
        }

        /// <summary>
        /// INPUT #n, var [, var...] reads one text line per variable from a file opened FOR INPUT.
        /// Each byte becomes one char with no decoding. Line feeds are dropped, and ENTER or end of
        /// file ends the line. At end of file the line is empty, so a string variable gets "" and a
        /// numeric one raises TypeMismatch.
        /// </summary>
        private void basicInputHash()
        {
            GetNextToken();
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Input)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);

            do
            {
                GetNextToken();
                Match(Token.Identifier);
                string varName = scanner.Identifier.ToLower();

                StringBuilder sb = new StringBuilder();
                string line;
                try
                {
                    int b = 0;
                    while (b != ENTER)
                    {
                        b = fs.ReadByte();
                        if (b == -1)
                        {
                            break;
                        }
                        switch (b)
                        {
                            case LINEFEED:
                                // continue restarts the while loop, so the line feed byte is
                                // skipped.
                                continue;
                            case ENTER:
                                // This break leaves only the switch. The while condition then sees
                                // ENTER and ends the line.
                                break;
                            default:
                                sb.Append((char)b);
                                break;
                        }
                    }
                }
                catch
                {
                    throw new BasicException(BasicError.UnableToInputFromFile);
                }
                line = sb.ToString();

                if (varName[varName.Length - 1] == '$')
                {
                    value = new Value(line);
                }
                else
                {
                    double operandReal;
                    if (double.TryParse(line, NumberStyles.Float, new CultureInfo("en-US"), out operandReal))
                    {
                        value = new Value(operandReal);
                    }
                    else
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                }
                ReadVariable(varName, value);
            } while (currToken == Token.Comma);
        }

        /// <summary>
        /// PRINT #n, item [, or ; item...] writes text to a file opened FOR OUTPUT or APPEND. Each
        /// item is written one byte per char, and an ENTER byte follows unless the next token is
        /// ';'. Example: PRINT #1, "A"; "B" writes A, B and then ENTER, while PRINT #1, "A", "B"
        /// puts each item on its own line.
        /// </summary>
        private void basicPrintHash()
        {
            GetNextToken();
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            FileAccess access = info.FileAccess;
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            if (access != FileAccess.Output && access != FileAccess.Append)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            Match(Token.Comma);

            while (true)
            {
                GetNextToken();
                // A trailing ';' ends the statement with no CR.
                if (prevToken == Token.Semicolon && IsEOL())
                {
                    break;
                }
                value = Expr(0);

                string str = value.ToString();
                try
                {
                    foreach (char c in str)
                    {
                        // The byte cast keeps only the low 8 bits of each char.
                        fs.WriteByte((byte)c);
                    }
                    if (currToken != Token.Semicolon)
                    {
                        fs.WriteByte((byte)ENTER);
                    }
                }
                catch
                {
                    throw new BasicException(BasicError.UnableToPrintToFile);
                }

                if (IsEOL())
                {
                    break;
                }

                // After an item, only ';' or ',' may continue the statement, and anything else
                // fails Match.
                if (currToken != Token.Semicolon)
                {
                    Match(Token.Comma);
                }
            }
        }

        /// <summary>
        /// CLOSE [#]n closes the slot's stream and resets the slot to default, which frees it for
        /// basicFreeFile and for a new OPEN. If Close throws, the slot keeps its stream.
        /// </summary>
        private void basicClose()
        {
            if (currToken == Token.Hash)
            {
                GetNextToken();
            }
            Value value = ExprReal(0);
            int fileNo = (int)value.Real;
            if (fileNo < 1 || fileNo > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            FileInfo info = files[fileNo];
            System.IO.FileStream fs = info.FileStream;
            if (fs == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }
            try
            {
                fs.Close();
            }
            catch
            {
                throw new BasicException(BasicError.UnableToCloseFile);
            }

            files[fileNo] = default;
        }

        /// <summary>
        /// FILE takes one or more MOVE, COPY or DELETE clauses in a single statement, ended by the
        /// end of the line or ':'. A FILE with no clause raises ValidModifierExpected.
        /// </summary>
        private void basicFile()
        {
            bool modified = false;
            do
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!modified)
                        {
                            throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        return;
                    case Token.Move:
                        basicFileMove();
                        modified = true;
                        break;
                    case Token.Copy:
                        basicFileCopy();
                        modified = true;
                        break;
                    case Token.Delete:
                        basicFileDelete();
                        modified = true;
                        break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
            } while (true);
        }

        /// <summary>
        /// MOVE source, dest. A missing source gives FileNotFound with just the file name. Any
        /// failure of File.Move, including an existing destination, becomes UnableToMoveFile.
        /// </summary>
        private void basicFileMove()
        {
            GetNextToken();
            Value value = ExprString(0);
            string source = fileManager.GetFullPath(value.String);
            if (!File.Exists(source))
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(source));
            }
            Match(Token.Comma);
            GetNextToken();
            value = ExprString(0);
            string dest = fileManager.GetFullPath(value.String);

            try
            {
                File.Move(source, dest);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToMoveFile);
            }
        }

        /// <summary>
        /// COPY source, dest. File.Copy is called without overwrite, so an existing destination
        /// fails and becomes UnableToCopyFile.
        /// </summary>
        private void basicFileCopy()
        {
            GetNextToken();
            Value value = ExprString(0);
            string source = fileManager.GetFullPath(value.String);
            if (!File.Exists(source))
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(source));
            }
            Match(Token.Comma);
            GetNextToken();
            value = ExprString(0);
            string dest = fileManager.GetFullPath(value.String);

            try
            {
                File.Copy(source, dest);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToCopyFile);
            }
        }

        /// <summary>
        /// DELETE file. Existence is checked first because File.Delete does not throw for a missing
        /// file, so the check is what reports FileNotFound.
        /// </summary>
        private void basicFileDelete()
        {
            GetNextToken();
            Value value = ExprString(0);
            string file = fileManager.GetFullPath(value.String);

            if (!File.Exists(file))
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(file));
            }

            try
            {
                File.Delete(file);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToDeleteFile);
            }
        }

        /// <summary>
        /// CHDIR path. The path is resolved through fileManager first. A directory that does not
        /// exist gives DirectoryNotFound, and any failure while switching gives
        /// UnableToChangeDirectory.
        /// </summary>
        private void basicChDir()
        {
            Value value = ExprString(0);
            string path = fileManager.GetFullPath(value.String);
            if (!Directory.Exists(path))
            {
                throw new BasicException(BasicError.DirectoryNotFound);
            }

            try
            {
                SetCurrentDirectory(path);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToChangeDirectory);
            }
        }

        /// <summary>
        /// MKDIR path. An existing directory gives DirectoryAlreadyExists before creation is tried.
        /// </summary>
        private void basicMkDir()
        {
            Value value = ExprString(0);
            string path = fileManager.GetFullPath(value.String);
            if (Directory.Exists(path))
            {
                throw new BasicException(BasicError.DirectoryAlreadyExists);
            }

            try
            {
                fileManager.CreateDirectory(path);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToMakeDirectory);
            }
        }

        /// <summary>
        /// RMDIR path. A missing directory gives DirectoryNotFound. Any failure in
        /// fileManager.RemoveDirectory becomes UnableToRemoveDirectory.
        /// </summary>
        private void basicRmDir()
        {
            Value value = ExprString(0);
            string path = fileManager.GetFullPath(value.String);
            if (!Directory.Exists(path))
            {
                throw new BasicException(BasicError.DirectoryNotFound);
            }

            try
            {
                fileManager.RemoveDirectory(path);
            }
            catch
            {
                throw new BasicException(BasicError.UnableToRemoveDirectory);
            }
        }

        /// <summary>
        /// ARRAY takes one or more FILL, DELETE, INSERT, REVERSE, SHUFFLE or SORT clauses in a
        /// single statement, ended by the end of the line or ':'. At least one clause is required.
        /// </summary>
        private void basicArray()
        {
            bool modified = false;
            do
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!modified)
                        {
                            throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        return;
                    case Token.Fill:
                        basicArrayFill();
                        modified = true;
                        break;
                    case Token.Delete:
                        basicArrayDelete();
                        modified = true;
                        break;
                    case Token.Insert:
                        basicArrayInsert();
                        modified = true;
                        break;
                    case Token.Reverse:
                        basicArrayReverse();
                        modified = true;
                        break;
                    case Token.Shuffle:
                        basicArrayShuffle();
                        modified = true;
                        break;
                    case Token.Sort:
                        BasicArraySort();
                        modified = true;
                        break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
            } while (true);
        }

        /// <summary>
        /// FILL name() [, value] sets every element of an existing array to the value. Without a
        /// value, a name ending in '$' gets Value.Empty and any other name gets Value.Zero.
        /// </summary>
        private void basicArrayFill()
        {
            GetNextToken();
            Match(Token.Identifier);
            string varName = scanner.Identifier.ToLower();
            // The name must already exist in variables as an array, or VariableIsNotArray is
            // raised.
            if (!variables.ContainsKey(varName) || !variables[varName].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }
            Array array = variables[varName].Array;

            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            Match(Token.CloseParen);

            char typeCode = varName[varName.Length - 1];
            Value fillValue = typeCode != '$'
                ? Value.Zero
                : Value.Empty;
            
            GetNextToken();
            if (currToken == Token.Comma)
            {
                GetNextToken();

                fillValue = Expr(0);
                // A non-'$' array rejects string values, and a '$' array accepts only strings.
                if ((typeCode != '$' && fillValue.Type == ValueType.String)
                    || (typeCode == '$' && fillValue.Type != ValueType.String))
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }
            }

            // Commit
            for (int i = 0; i < array.Capacity; i++)
            {
                // Each element gets its own new valuePool entry created from fillValue, instead of
                // all elements sharing one handle.
                int handle = valuePool.New(thisId, fillValue);
                array.Assign(i, handle);
            }
        }

        /// <summary>
        /// DELETE name(index) works only on one-dimensional arrays. After array.Delete, the last
        /// slot receives a new default value (0 or empty by the '$' suffix), so the array keeps its
        /// capacity. For a 5-element array, that value goes into index 4.
        /// </summary>
        private void basicArrayDelete()
        {
            GetNextToken();
            Match(Token.Identifier);
            string varName = scanner.Identifier.ToLower();
            if (!variables.ContainsKey(varName) || !variables[varName].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }
            if (variables[varName].Dimension2.HasValue || variables[varName].Dimension3.HasValue)
            {
                throw new BasicException(BasicError.ArrayIsNotOneDimension);
            }
            Array array = variables[varName].Array;

            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            Value value = ExprReal(0);
            int index = (int)value.Real;
            Match(Token.CloseParen);

            array.Delete(index);
            // array.Delete reports a bad index through the error flag rather than an exception.
            // The flag is cleared before BadSubscript is thrown, so it does not carry over to
            // later statements.
            if (IsErrorRaised)
            {
                ClearError();
                throw new BasicException(BasicError.BadSubscript);
            }

            Value fillValue = varName[varName.Length - 1] != '$'
                ? Value.Zero
                : Value.Empty;

            int handle = valuePool.New(thisId, fillValue);
            array.Assign(array.Capacity - 1, handle);

            // This moves past ')', so currToken is ready for the next ARRAY clause or the end of
            // the statement.
            GetNextToken();
        }

        /// <summary>
        /// INSERT name(index) [, value] puts a new pool entry at index in a one-dimensional array.
        /// Without a value, it uses 0 or empty by the '$' suffix, with the same type checks as
        /// FILL.
        /// </summary>
        private void basicArrayInsert()
        {
            GetNextToken();
            Match(Token.Identifier);
            string varName = scanner.Identifier.ToLower();
            if (!variables.ContainsKey(varName) || !variables[varName].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }
            if (variables[varName].Dimension2.HasValue || variables[varName].Dimension3.HasValue)
            {
                throw new BasicException(BasicError.ArrayIsNotOneDimension);
            }
            Array array = variables[varName].Array;

            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            Value value = ExprReal(0);
            int index = (int)value.Real;
            Match(Token.CloseParen);

            char typeCode = varName[varName.Length - 1];
            Value fillValue = typeCode != '$'
                ? Value.Zero
                : Value.Empty;

            GetNextToken();
            if (currToken == Token.Comma)
            {
                GetNextToken();

                fillValue = Expr(0);
                if ((typeCode != '$' && fillValue.Type == ValueType.String)
                    || (typeCode == '$' && fillValue.Type != ValueType.String))
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }
            }

            int handle = valuePool.New(thisId, fillValue);
            array.Insert(index, handle);
            // As with DELETE, a bad index shows up only in the error flag, which is cleared before
            // BadSubscript is thrown.
            if (IsErrorRaised)
            {
                ClearError();
                throw new BasicException(BasicError.BadSubscript);
            }
        }
    }
}
