/*
 * Drives execution of a BASIC program. runCode scans and parses the source and resets all run
 * state. mainLoop does one step of work per call: it either advances a running program or serves
 * the direct-mode prompt. tick runs whole lines through Line and Statement within a clock budget,
 * and Statement dispatches each keyword token to its handler. Errors reach mainLoop as
 * BasicException, where they are printed, skipped past, or sent to a trap handler. Expressions are
 * evaluated by Expr and Primary from the token stream, and array elements live in valuePool
 * handles.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Prepares a fresh run of the given source. Every error, pause, sleep, input and timing
        /// flag is reset before scanning, so state left by an earlier run or direct command does
        /// not carry over. The scanner and parser report failure through an Error property rather
        /// than by throwing, so each is checked here and turned into a BasicException. A scanner
        /// error means no parser is built. Only after both succeed are the debugger program,
        /// function depth, return value and FOR stack reset.
        /// </summary>
        void runCode(string code)
        {
            // Colors are restored first. The fade-out is done only when directMode is off.
            restoreColors();

            if (!directMode)
            {
                fadeOut();
            }

            error = BasicError.None;
            errorLineNumber = -1;
            resumeNext = 0;
            // With TRAP_OFF the catch block in mainLoop reports the next error and stops instead
            // of jumping. Clearing inErrorHandler allows a newly set handler to run.
            errorHandler = TRAP_OFF;
            inErrorHandler = false;

            // These flags describe a running, unpaused, not single-stepping program; tick() reads
            // them on every slice.
            done = false;
            isRunning = true;
            isPaused = false;
            isSingleStepping = false;
            takeStep = false;

            // mainLoop calls run() whenever runFlag is set, so it is cleared here.
            runFlag = false;

            // tick() compares alarm with Program.SystemClock while isSleeping is set. Zero
            // together with isSleeping false means no wait is pending.
            alarm = 0;
            isSleeping = false;
            isInputWaiting = false;
            isLineInput = false;
            waitKey = false;

            elapsedTime = 0;

            // The Scanner receives the whole source and its Error is read at once. A value other
            // than None aborts the run before any parser is created.
            scanner = new Scanner(this, code);
            BasicError scannerError = scanner.Error;
            if (scannerError != BasicError.None)
            {
                throw new BasicException(scannerError);
            }

            // The parser works over the same scanner and its Error is checked the same way. Only
            // code that both scans and parses reaches the debugger and the execution state below.
            parser = new Parser(this, scanner);
            BasicError parserError = parser.Error;
            if (parserError != BasicError.None)
            {
                throw new BasicException(parserError);
            }

            // mainLoop also reads program to print the text of a failing line.
            basicView.SetProgramToDebug(program);

            // inFunction is non-zero inside a function. SetVariable, DimArray and ReDimArray mark
            // new variables Local whenever it is non-zero, so it must start at zero.
            inFunction = 0;

            // returnValue is read by Primary and written by SetVariable when an identifier equals
            // scanner.GetNamespace(). SetVariable requires the same type as the value held here.
            returnValue = new Value();

            // A new stack discards FOR frames left over from an earlier run.
            forLoops = new Stack<ForInfo>();

            // Files and databases are released only when directMode is off, so a command typed at
            // the prompt keeps whatever a program left open.
            if (!directMode)
            {
                closeFiles();
                clearDatabases();
            }
        }

        /// <summary>
        /// Returns early wherever the work has to wait. Pending text output comes first, then a
        /// requested run, then, while running, either tick() or vm(false). When the program is
        /// done, chainReturn() runs. If it leaves done false, the call returns and execution
        /// continues in the next call. Only when nothing is running does control reach the prompt,
        /// which reads a line and runs it as direct code.
        /// </summary>
        void mainLoop()
        {
            try
            {
                // When outputText() returns true the rest of the step is skipped, including the
                // prompt.
                if (outputText())
                {
                    return;
                }

                if (runFlag)
                {
                    run();
                }

                if (isRunning)
                {
                    // blitzed chooses between the token interpreter in tick() and vm(false). The
                    // catch block uses the same flag to choose between scanner markers and pc when
                    // locating the failing line.
                    if (!blitzed)
                    {
                        tick();
                    }
                    else
                    {
                        vm(false);
                    }

                    // While the program has not finished, the call ends here, so the prompt below
                    // is never served during a run.
                    if (!done)
                    {
                        return;
                    }

                    // chainReturn() gets a chance to run after a finished program. If it clears
                    // done, execution goes on in the next call instead of returning to the prompt.
                    chainReturn();
                    if (!done)
                    {
                        return;
                    }
                }

                // Text attributes are reset to fixed values whenever the prompt code is reached,
                // so blink, bold, underline or highlight left by a program do not carry over to
                // the prompt.
                basicView.TextInk(0xFF00FFFF);
                basicView.TextHighlight(0);
                basicView.TextBlink(false);
                basicView.TextBold(false);
                basicView.TextUnderline(false);

                if (!basicView.EditMode)
                {
                    // A false result from TextInputBasicLine() is treated as a finished line. The
                    // input buffer then runs as direct code with TEXT_COLOR ink, and colors are
                    // restored afterwards. The prompt is not served while the view is in edit
                    // mode.
                    if (!basicView.TextInputBasicLine())
                    {
                        basicView.TextInk(TEXT_COLOR);

                        string commandLine = basicView.InputBuffer;
                        runDirectCode(commandLine);

                        restoreColors();
                    }
                }
            }
            catch (BasicException e)
            {
                fadeIn();

                // A direct-mode error has no program line, so errorLineNumber is 0 and the
                // interpreter stops at once. Chained programs are dropped so chainReturn() cannot
                // continue after the error.
                if (directMode)
                {
                    error = e.GetBasicError();
                    errorLineNumber = 0;

                    string message = e.ToString();
                    printError(message);

                    done = true;
                    isRunning = false;
                    blitzed = false;

                    chainedPrograms.Clear();
                }
                else
                {
                    // The failing line comes from the scanner's token marker for the token
                    // interpreter, or from pc when blitzed. The position within the line comes
                    // from the same source, so the marker printed under the line points near the
                    // failing token.
                    int tokenMarker = scanner.TokenMarker;
                    int lineNumber = !blitzed ? scanner.GetLineNumber(tokenMarker) : GetLineNumber(pc);

                    error = e.GetBasicError();
                    errorLineNumber = lineNumber;

                    string message = e.ToString();
                    // Three outcomes follow. With no trap set, or when the error happens inside
                    // the trap handler itself, the error is printed and the run stops, so a
                    // failing handler is not re-entered. With TRAP_RESUME_NEXT the rest of the
                    // failing statement is skipped and execution continues. Otherwise errorHandler
                    // holds a scanner position to jump to.
                    if (errorHandler == TRAP_OFF || inErrorHandler)
                    {
                        int linePosition = !blitzed ? scanner.GetLinePosition(tokenMarker) : GetLinePosition(pc);
                        printError(string.Format("{0} in line {1}", message, lineNumber));
                        // The source text is printed only when program holds that line number;
                        // otherwise just the message appears.
                        if (program.ContainsKey(lineNumber))
                        {
                            string line = program[lineNumber];
                            printError(lineNumber, line, linePosition);
                        }

                        done = true;
                        isRunning = false;
                        blitzed = false;

                        chainedPrograms.Clear();
                    }
                    else if (errorHandler == TRAP_RESUME_NEXT)
                    {
                        ReadUntilEOL();
                    }
                    else
                    {
                        // ReadUntilEOL stops at the next end of line or colon, so resumeNext
                        // records the position just after the failing statement. inErrorHandler is
                        // then set, so a second error inside the handler stops the program instead
                        // of trapping again.
                        ReadUntilEOL();
                        resumeNext = scanner.TokenMarker;
                        scanner.Goto(errorHandler);
                        inErrorHandler = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any non-BASIC exception is fatal. It is printed in full and the interpreter
                // stopped, without trap handling.
                fadeIn();

                printFatalError(e);
                stop();
            }
        }

        /// <summary>
        /// Runs the program for one time slice. Break requests and program end are handled first.
        /// Next, a pending sleep, INPUT or key wait is resumed; if it is still unresolved, the
        /// slice ends without running code. Otherwise whole lines run through Line() until the
        /// clock budget is used or the window closes. The loop also stops when a statement starts a
        /// wait, pauses, finishes, or single-stepping uses up its one step.
        /// </summary>
        void tick()
        {
            // ctrlC is set by onKeyDown. The break message uses lineMarker, the start of the last
            // line that Line() began, rather than the current token.
            if (ctrlC)
            {
                ctrlC = false;
                stop();

                chainedPrograms.Clear();

                printError(string.Format("Break in line {0}", scanner.GetLineNumber(lineMarker)));

                return;
            }

            // When a line or statement has set done, the run ends here on the next slice: chained
            // programs are dropped and a newline is printed.
            if (done)
            {
                isRunning = false;
                stop();

                chainedPrograms.Clear();

                basicView.TextNewLine();

                return;
            }

            // The debugger line is refreshed on every slice, even while paused, so it shows where
            // execution will resume.
            int lineNumber = scanner.GetLineNumber(scanner.TokenMarker);
            basicView.UpdateDebuggerLineNumber(lineNumber);

            if (isPaused)
            {
                return;
            }

            // Sleeping lasts until Program.SystemClock reaches alarm. With alarm at 5000, a slice
            // at 4999 returns at once, and one at 5000 clears the wait and goes on to run lines.
            if (isSleeping)
            {
                if (Program.SystemClock < alarm)
                {
                    return;
                }

                isSleeping = false;
                alarm = 0;
            }
            else if (isInputWaiting)
            {
                // While TextInputLine() returns true, the slice ends without running code. Once it
                // returns false, the INPUT or LINE INPUT parser consumes the text. If that parser
                // leaves isInputWaiting set, input is waited for again.
                if (basicView.TextInputLine())
                {
                    return;
                }

                if (!isLineInput)
                {
                    basicInputParse();
                }
                else
                {
                    basicLineInputParse();
                }

                if (isInputWaiting)
                {
                    return;
                }
            }
            else if (waitKey)
            {
                // GetKey() returning 0 means no key is available, so the wait carries over to the
                // next slice. Any other key is passed to basicWaitKeyParse.
                int key = GetKey();
                if (key == 0)
                {
                    return;
                }

                basicWaitKeyParse(key);
            }

            // End-of-line and colon tokens are skipped so the loop begins on a statement token.
            while (IsEOL())
            {
                GetNextToken();
            }

            // startTime fixes the slice budget. Lines keep running while Program.AtomicClock stays
            // below startTime + 3333 and the window is open, so a long program still returns
            // control to mainLoop.
            long startTime = Program.AtomicClock;

            do
            {
                // In single-step mode a line runs only when takeStep is set, and takeStep is
                // cleared after that line, so each step request executes exactly one line.
                if (isSingleStepping && !takeStep)
                {
                    return;
                }

                Line();

                if (isPaused)
                {
                    return;
                }

                if (isSingleStepping)
                {
                    takeStep = false;
                    return;
                }

                // A break request or a newly started wait ends the loop. The next tick() deals
                // with it in the checks at its top.
                if (ctrlC || isSleeping || isInputWaiting || waitKey)
                {
                    break;
                }

                // A finished program ends the slice after TextEndInput and saveColors. The stop
                // and the final newline come from the done check at the top of the next tick().
                if (done)
                {
                    basicView.TextEndInput();
                    saveColors();

                    return;
                }
            } while (Program.AtomicClock < startTime + 3333 && !window.IsClosed);
        }

        /// <summary>
        /// Executes one source line. It records where the line starts, prints the line number when
        /// tracing, runs one statement, and requires that the statement ended at an end of line or
        /// the end of the program. Reaching EOP sets done instead of running anything.
        /// </summary>
        public void Line()
        {
            if (currToken == Token.EOP)
            {
                done = true;
                return;
            }

            // lineMarker keeps the scanner position of the line's first token; tick() uses it for
            // the line number in the Break message.
            lineMarker = scanner.TokenMarker;

            // Trace Program
            if (isRunning && isTracing)
            {
                saveColors();

                int lineNumber = scanner.GetLineNumber(scanner.TokenMarker);
                basicView.TextPrint(string.Format("[{0}]", lineNumber), false);

                restoreColors();
            }

            Statement();

            // A statement that starts a sleep, input or key wait returns before the end-of-line
            // check. The scanner stays where the statement stopped, and tick() resumes from that
            // point once the wait is over.
            if (isSleeping || isInputWaiting || waitKey)
            {
                return;
            }

            // After a complete statement, the current token must be an end of line, a colon or
            // EOP; anything else raises EndOfLineExpected.
            if (!IsEOL() && currToken != Token.EOP)
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }

            // All separators are consumed, including several colons in a row, so the next call
            // starts on a statement token.
            while (IsEOL())
            {
                GetNextToken();
            }
        }

        /// <summary>
        /// Executes one statement by reading its keyword token and calling the matching handler,
        /// which reads its own arguments from the token stream. Afterwards, an error that lower
        /// layers recorded through errorCode is converted to a BasicException and thrown toward
        /// mainLoop.
        /// </summary>
        public void Statement()
        {
            // The token marker and jump markers are captured before the keyword is consumed, so
            // they refer to this statement's start for the handlers called below.
            statementMarker = scanner.TokenMarker;
            jumpMarker = scanner.Jump;
            jumpEndMarker = scanner.JumpEnd;
            jumpExitFuncMarker = scanner.JumpExitFunc;

            // The keyword is saved and then consumed, so each handler begins with currToken on the
            // token after its keyword.
            Token token = currToken;
            GetNextToken();

            switch (token)
            {
                // Debugging
                case Token.Assert:
                    basicAssert();
                    break;
                case Token.Trace:
                    basicTrace();
                    break;
                case Token.Breakpoint:
                    basicBreakpoint();
                    break;

                // Core
                case Token.Clr:
                    basicClr();
                    break;
                case Token.Const:
                    basicConst();
                    break;
                case Token.Let:
                    basicLet();
                    break;
                case Token.Dim:
                    basicDim();
                    break;
                case Token.ReDim:
                    basicReDim();
                    break;
                case Token.UnDim:
                    BasicUnDim();
                    break;
                case Token.Goto:
                    basicGoto();
                    break;
                case Token.On:
                    basicOn();
                    break;
                case Token.Gosub:
                    basicGosub();
                    break;
                case Token.Return:
                    basicReturn();
                    break;

                // Control
                case Token.If:
                    {
                        // basicIf returning true means a statement follows the condition on the
                        // same line. That statement runs through a recursive Statement() call, and
                        // this frame then returns at once, so the error conversion below is done
                        // only by the inner call.
                        bool chain = basicIf();
                        if (chain)
                        {
                            Statement();
                            return;
                        }

                        break;
                    }
                case Token.Else:
                    basicElse();
                    break;
                case Token.Select:
                    basicSelect();
                    break;
                case Token.Case:
                    basicCase();
                    break;
                case Token.While:
                    basicWhile();
                    break;
                case Token.Wend:
                    basicWend();
                    break;
                case Token.Do:
                    basicDo();
                    break;
                case Token.Exit:
                    basicExit();
                    break;
                case Token.Loop:
                    basicLoop();
                    break;
                case Token.For:
                    basicFor();
                    break;
                case Token.Next:
                    basicNext();
                    break;
                case Token.Restore:
                    basicRestore();
                    break;
                case Token.Data:
                    basicData();
                    break;
                case Token.Beep:
                    basicBeep();
                    break;
                case Token.Pause:
                    basicPause();
                    break;
                case Token.Randomize:
                    basicRandomize();
                    break;
                case Token.Chain:
                    basicChain();
                    break;
                case Token.Stop:
                    basicStop();
                    break;
                case Token.End:
                    basicEnd();
                    break;

                // Console
                case Token.Cls:
                    basicCls();
                    break;
                case Token.Locate:
                    basicLocate();
                    break;
                case Token.Input:
                    basicInput();
                    break;
                case Token.Print:
                    basicPrint();
                    break;
                case Token.WaitKey:
                    basicWaitKey();
                    break;

                // FileIO
                case Token.Open:
                    basicOpen();
                    break;
                case Token.Seek:
                    basicSeek();
                    break;
                case Token.Get:
                    basicGetHash();
                    break;
                case Token.Put:
                    basicPut();
                    break;
                case Token.Read:
                    basicRead();
                    break;
                case Token.Write:
                    basicWriteHash();
                    break;
                case Token.Close:
                    basicClose();
                    break;
                case Token.File:
                    basicFile();
                    break;
                case Token.ChDir:
                    basicChDir();
                    break;
                case Token.MkDir:
                    basicMkDir();
                    break;
                case Token.RmDir:
                    basicRmDir();
                    break;
                case Token.Array:
                    basicArray();
                    break;

                // Functions
                case Token.Trap:
                    basicTrap();
                    break;
                case Token.Resume:
                    basicResume();
                    break;
                case Token.Function:
                    basicFunction();
                    break;
                case Token.Call:
                    basicCall();
                    break;
                case Token.DB:
                    basicDatabase();
                    break;

                // Machine Learning
                case Token.Chat:
                    basicChat();
                    break;
                case Token.Chatbot:
                    basicChatbot();
                    break;

                // Interpreter
                case Token.Code:
                    basicCode();
                    break;

                // Text
                case Token.Background:
                    basicBackground();
                    break;
                case Token.Ink:
                    basicInk();
                    break;
                case Token.Highlight:
                    basicHighlight();
                    break;
                case Token.Blink:
                    basicBlink();
                    break;
                case Token.Bold:
                    basicBold();
                    break;
                case Token.Underline:
                    basicUnderline();
                    break;

                // Display
                case Token.Screen:
                    basicScreen();
                    break;
                case Token.Mode:
                    basicMode();
                    break;
                case Token.Clear:
                    basicClear();
                    break;
                case Token.Palette:
                    basicPalette();
                    break;
                case Token.Custom:
                    basicCustom();
                    break;
                case Token.Roll:
                    basicRoll();
                    break;
                case Token.Scroll:
                    basicScroll();
                    break;
                case Token.Poke:
                    basicPoke();
                    break;

                // Graphics
                case Token.Shift:
                    basicShift();
                    break;
                case Token.Single:
                    basicSingle();
                    break;
                case Token.Double:
                    basicDouble();
                    break;
                case Token.Swap:
                    basicSwap();
                    break;
                case Token.Clip:
                    basicClip();
                    break;
                case Token.Smooth:
                    basicSmooth();
                    break;
                case Token.Pixel:
                    basicPixel();
                    break;
                case Token.Use:
                    basicUse();
                    break;
                case Token.Plot:
                    basicPlot();
                    break;
                case Token.HLine:
                    basicHLine();
                    break;
                case Token.VLine:
                    basicVLine();
                    break;
                case Token.Line:
                    basicLine();
                    break;
                case Token.Radial:
                    basicRadial();
                    break;
                case Token.Strip:
                    basicStrip();
                    break;
                case Token.Rect:
                    basicRect();
                    break;
                case Token.Circle:
                    basicCircle();
                    break;
                case Token.Ellipse:
                    basicEllipse();
                    break;
                case Token.Bezier:
                    basicBezier();
                    break;
                case Token.Flood:
                    basicFlood();
                    break;
                case Token.Text:
                    basicText();
                    break;
                case Token.Paste:
                    basicPaste();
                    break;
                case Token.Stamp:
                    basicStamp();
                    break;
                case Token.Blit:
                    basicBlit();
                    break;
                case Token.Copper:
                    basicCopper();
                    break;
                case Token.Apply:
                    basicApply();
                    break;
                case Token.TileSet:
                    basicTileSet();
                    break;
                case Token.TileMap:
                    basicTileMap();
                    break;
                case Token.Font:
                    basicFont();
                    break;
                case Token.Bitmap:
                    basicBitmap();
                    break;
                case Token.Pattern:
                    basicPattern();
                    break;
                case Token.Layer:
                    basicLayer();
                    break;
                case Token.Sprite:
                    basicSprite();
                    break;

                // Sound
                case Token.Sound:
                    basicSound();
                    break;
                case Token.Voice:
                    basicVoice();
                    break;

                case Token.Identifier:
                    {
                        // A statement that begins with a plain name is handled by what follows it.
                        // name = ... is an assignment. name( is an element assignment when a
                        // variable of that name exists, and a call otherwise. A name followed by a
                        // colon does nothing. Any other next token is a syntax error via the
                        // default case. The name is lower-cased, matching how Primary finds
                        // variables.
                        string identifier = scanner.Identifier.ToLower();
                        if (currToken == Token.Equal)
                        {
                            basicLet();
                        }
                        else if (currToken == Token.OpenParen)
                        {
                            if (variables.ContainsKey(identifier))
                            {
                                basicLet();
                            }
                            else
                            {
                                basicCall();
                            }
                        }
                        else if (currToken != Token.Colon)
                        {
                            goto default;
                        }
                        break;
                    }

                case Token.Colon:
                    GetNextToken();
                    break;

                case Token.EOP:
                    // An EOP token in statement position ends the program by setting done.
                    done = true;
                    break;

                default:
                    throw new BasicException(BasicError.SyntaxError);
            }

            // Convert raised errors into BasicExceptions
            if (errorCode != BrivoZo.ErrorCode.None)
            {
                // The code and data are copied before ClearError(), so the pending error is
                // cleared while the exception is still built from its values. Only Denied,
                // FileNotFound and IllegalQuantity have their own BasicError, and FileNotFound
                // also carries errorData. Every other code becomes Unknown.
                BrivoZo.ErrorCode code = errorCode;
                string data = errorData;

                ClearError();

                switch (code)
                {
                    case BrivoZo.ErrorCode.Denied:
                        throw new BasicException(BasicError.IllegalOperation);

                    case BrivoZo.ErrorCode.FileNotFound:
                        throw new BasicException(BasicError.FileNotFound, data);

                    case BrivoZo.ErrorCode.IllegalQuantity:
                        throw new BasicException(BasicError.IllegalQuantity);

                    default:
                        throw new BasicException(BasicError.Unknown);
                }
            }
        }

        /// <summary>
        /// Registers a read-only built-in variable under its lower-cased name, replacing any
        /// earlier delegate of that name. Primary calls the delegate on every read, and SetVariable
        /// rejects writes with VariableIsReadOnly.
        /// </summary>
        public void AddReservedVariable(string name, VariableDelegate variable)
        {
            name = name.ToLower();

            if (reservedVariables.ContainsKey(name))
            {
                reservedVariables[name] = variable;
            }
            else
            {
                reservedVariables.Add(name, variable);
            }
        }

        /// <summary>
        /// Registers a built-in function under its lower-cased name, replacing any earlier one.
        /// Names are stored lower-cased and Primary lower-cases identifiers, so calls ignore case.
        /// Primary passes the function the list of evaluated arguments.
        /// </summary>
        public void AddFunction(string name, FunctionDelegate function)
        {
            name = name.ToLower();

            if (standardFunctions.ContainsKey(name))
            {
                standardFunctions[name] = function;
            }
            else
            {
                standardFunctions.Add(name, function);
            }
        }

        /// <summary>
        /// Advances one token and remembers the previous one. A single EOP is allowed so Line() and
        /// Statement() can see the end. If the scanner yields EOP again right after,
        /// UnexpectedEndOfProgram is thrown, which also ends ReadUntil and ReadUntilEOL loops that
        /// never find their token.
        /// </summary>
        public Token GetNextToken()
        {
            prevToken = currToken;
            currToken = scanner.GetToken();

            if (currToken == Token.EOP && prevToken == Token.EOP)
            {
                throw new BasicException(BasicError.UnexpectedEndOfProgram);
            }

            return currToken;
        }

        /// <summary>
        /// Checks the current token without consuming it; callers call GetNextToken themselves
        /// after a successful match.
        /// </summary>
        public void Match(Token token)
        {
            if (currToken != token)
            {
                throw new BasicException(BasicError.SyntaxError);
            }
        }

        /// <summary>
        /// A colon separates statements, so it counts as an end of line wherever IsEOL is used.
        /// </summary>
        public bool IsEOL()
        {
            return (currToken == Token.EOL || currToken == Token.Colon);
        }

        public void ReadUntil(Token token)
        {
            while (currToken != token)
            {
                GetNextToken();
            }
        }

        public void ReadUntilEOL()
        {
            // mainLoop uses this to abandon the rest of a failing statement. Since colons count as
            // end of line, it stops before the next statement on the same line.
            while (!IsEOL())
            {
                GetNextToken();
            }
        }

        /// <summary>
        /// Assigns a scalar, checking in this order. Reserved names are read-only. An existing
        /// variable must be a scalar and keep its value type. The name returned by
        /// scanner.GetNamespace() sets returnValue, again requiring a matching type. Otherwise a
        /// new variable is created whose type must agree with its name suffix, with $ meaning
        /// string.
        /// </summary>
        public void SetVariable(string name, Value value, bool overwrite = false)
        {
            if (reservedVariables.ContainsKey(name))
            {
                throw new BasicException(BasicError.VariableIsReadOnly);
            }
            else if (variables.ContainsKey(name))
            {
                Variable variable = variables[name];
                if (variable.IsArray)
                {
                    throw new BasicException(BasicError.VariableIsArray);
                }
                else
                {
                    Value v = variable.Value;
                    if (v.Type != value.Type)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }

                    // Only with overwrite is an existing variable's Local flag reset from the
                    // current function depth; a plain assignment keeps whatever scope it had.
                    if (overwrite)
                    {
                        variable.Local = inFunction != 0;
                    }
                    variable.Updated = true;
                    variable.Value = value;
                    // The changed Variable is stored back under its name, with Updated set on
                    // every assignment.
                    variables[name] = variable;
                }
            }
            else if (name == scanner.GetNamespace())
            {
                if (returnValue.Type != value.Type)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }

                returnValue = value;
            }
            else
            {
                // The last character decides the allowed type. For example, a$ accepts only
                // strings, while count accepts any value that is not a string.
                char suffix = name[name.Length - 1];

                if ((suffix != '$' && value.Type == ValueType.String) ||
                    (suffix == '$' && value.Type != ValueType.String))
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }

                Variable variable = new Variable()
                {
                    Updated = true,
                    Local = inFunction != 0,
                    Value = value,

                    IsArray = false,
                    Array = null,
                    Capacity = -1,
                    Indexes = 0,
                    Dimension1 = null,
                    Dimension2 = null,
                    Dimension3 = null
                };

                variables.Add(name, variable);
            }
        }

        /// <summary>
        /// Creates a new array of up to three dimensions with inclusive bounds, so a dimension with
        /// upper bound n has n + 1 slots. A name already in use fails with ArrayAlreadyDimensioned
        /// if it is an array, or VariableIsNotArray if it is a scalar. Every slot gets its own
        /// valuePool handle holding 0, or the empty string for names ending in $.
        /// </summary>
        public void DimArray(string name, int? dimension1, int? dimension2, int? dimension3)
        {
            if (variables.ContainsKey(name))
            {
                Variable variable = variables[name];
                if (variable.IsArray)
                {
                    throw new BasicException(BasicError.ArrayAlreadyDimensioned);
                }
                else
                {
                    throw new BasicException(BasicError.VariableIsNotArray);
                }
            }

            // Worked size: DIM a(2,3) gives 3 * 4 = 12 slots and indexes = 2. dimension3 is only
            // considered when dimension2 is given.
            int size = (int)dimension1 + 1;
            int indexes = 1;

            if (dimension2 != null)
            {
                size *= (int)dimension2 + 1;

                indexes += 1;

                if (dimension3 != null)
                {
                    size *= (int)dimension3 + 1;

                    indexes += 1;
                }
            }

            // A total of zero or less, as from a negative bound, and any total above
            // MAX_ARRAY_SIZE are rejected before the array object is allocated.
            if (size <= 0 || size > MAX_ARRAY_SIZE)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // The array holds integer handles into valuePool and is given the pool's copy, compare
            // and free operations, along with the size and thisId.
            Array array = sandbox.ObjectFactory.NewArray(
                valuePool.Copy, valuePool.Compare, valuePool.Free, size, thisId);

            Variable arrayVariable = new Variable()
            {
                Updated = true,
                Local = inFunction != 0,
                Value = new Value(),

                IsArray = true,
                Array = array,
                Capacity = size,
                Indexes = indexes,

                Dimension1 = dimension1,
                Dimension2 = dimension2,
                Dimension3 = dimension3
            };

            // The variable is registered before its slots are filled. The loop then allocates one
            // handle per slot, so a 12-element array takes 12 pool entries.
            variables.Add(name, arrayVariable);

            Value defaultValue = name[name.Length - 1] != '$' ? Value.Zero : Value.Empty;

            for (int i = 0; i < size; i++)
            {
                int valueIndex = valuePool.New(thisId, defaultValue); 
                array.Assign(i, valueIndex);
            }
        }

        /// <summary>
        /// Resizes an existing array. Without preserve, the array is resized with ReDim and every
        /// slot gets a fresh default handle. With preserve, which needs both the old and new shape
        /// to be one-dimensional, the first Capacity slots of the old array are left as they were
        /// and only the new ones are filled. The Variable record is rebuilt, so its bounds and
        /// Local flag follow this call.
        /// </summary>
        public void ReDimArray(string name, int? dimension1, int? dimension2, int? dimension3, bool preserve = false)
        {
            if (!variables.ContainsKey(name) || !variables[name].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }

            int size = (int)dimension1 + 1;
            int indexes = 1;

            if (dimension2 != null)
            {
                size *= (int)dimension2 + 1;

                indexes += 1;

                if (dimension3 != null)
                {
                    size *= (int)dimension3 + 1;

                    indexes += 1;
                }
            }

            if (size <= 0 || size > MAX_ARRAY_SIZE)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            Variable variable = variables[name];

            // Preserve is refused if the old array or the requested shape has a second or third
            // dimension. Under the flat index formula in SetArray, changing the first bound of a
            // two-dimensional array would move existing elements to other subscripts.
            if (preserve && (variable.Dimension2 != null || variable.Dimension3 != null || dimension2 != null || dimension3 != null))
            {
                throw new BasicException(BasicError.ArrayIsNotOneDimension);
            }

            Array array = variable.Array;
            int offset = 0;

            if (!preserve)
            {
                array.ReDim(size);
            }
            else
            {
                // Example: a preserved array with bound 4 (Capacity 5) redimensioned to bound 9
                // gets size 10 and offset 5, so slots 5 to 9 receive new default handles. If the
                // new size is not larger than the offset, no slots are filled.
                offset = array.Capacity;
                array.ReDimPreserve(size);
            }

            variable = new Variable()
            {
                Updated = true,
                Local = inFunction != 0,
                Value = new Value(),

                IsArray = true,
                Array = array,
                Capacity = size,
                Indexes = indexes,

                Dimension1 = dimension1,
                Dimension2 = dimension2,
                Dimension3 = dimension3
            };

            variables[name] = variable;

            Value defaultValue = name[name.Length - 1] != '$' ? Value.Zero : Value.Empty;

            for (int i = offset; i < size; i++)
            {
                int valueIndex = valuePool.New(thisId, defaultValue);
                array.Assign(i, valueIndex);
            }
        }

        /// <summary>
        /// Removes an array entirely. The array is cleared with UnDim, its object is returned to
        /// sandbox.ObjectPool, and the name is removed, so the same name can later be dimensioned
        /// again with DimArray.
        /// </summary>
        public void UnDimArray(string name)
        {
            if (!variables.ContainsKey(name) || !variables[name].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }

            Variable variable = variables[name];

            Array array = variable.Array;
            array.UnDim();

            sandbox.ObjectPool.Free(array);

            variables.Remove(name);
        }

        /// <summary>
        /// Stores a value in one element. Each given index must lie between 0 and its declared
        /// bound inclusive. An index for a dimension the array does not have, or a missing index
        /// for one it does have, is a BadSubscript. The flat position lets the first index vary
        /// fastest. The value goes into a new valuePool handle.
        /// </summary>
        public void SetArray(string name, Value value, int? index1, int? index2 = null, int? index3 = null)
        {
            if (!variables.ContainsKey(name) || !variables[name].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }

            Variable variable = variables[name];
            int index = 0;

            if (variable.Dimension1 != null)
            {
                if (index1 == null || index1 < 0 || index1 > variable.Dimension1)
                {
                    throw new BasicException(BasicError.BadSubscript);
                }

                index = (int)index1;
            }
            else if (index1 != null)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (variable.Dimension2 != null)
            {
                if (index2 == null || index2 < 0 || index2 > variable.Dimension2)
                {
                    throw new BasicException(BasicError.BadSubscript);
                }

                // Example for DIM a(2,3): a(1,2) maps to 1 + 2 * (2 + 1) = 7, which is within
                // Capacity 12.
                index += (int)index2 * ((int)variable.Dimension1 + 1);
            }
            else if (index2 != null)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (variable.Dimension3 != null)
            {
                if (index3 == null || index3 < 0 || index3 > variable.Dimension3)
                {
                    throw new BasicException(BasicError.BadSubscript);
                }

                // The third index steps over whole planes. With bounds (2,3,1), a(1,2,1) maps to 1
                // + 2 * 3 + 1 * 3 * 4 = 19, out of a capacity of 24.
                index += (int)index3 * ((int)variable.Dimension1 + 1) * ((int)variable.Dimension2 + 1);
            }
            else if (index3 != null)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // A final check against Capacity guards the computed position as a whole.
            if (0 > index || index >= variable.Capacity)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            variable.Updated = true;

            Array array = variable.Array;

            // If Assign raises an error, the new handle is freed so the pool keeps no unreferenced
            // value. The raised error is cleared so Statement() does not convert it a second time.
            int handle = valuePool.New(thisId, value);
            array.Assign(index, handle);
            if (IsErrorRaised)
            {
                valuePool.Free(handle);

                ClearError();
                throw new BasicException(BasicError.ArrayNotDimensioned);
            }

            variables[name] = variable;
        }

        /// <summary>
        /// Assigns a value to the scalar or array element named by the current token. The name
        /// token is skipped first. Up to three indexes in parentheses are evaluated as real
        /// expressions and cast to int, dropping the fraction, so 2.7 selects index 2. In both
        /// cases the tokens of the reference are consumed.
        /// </summary>
        public void ReadVariable(string name, Value value)
        {
            GetNextToken();
            if (currToken != Token.OpenParen)
            {
                SetVariable(name, value);
                return;
            }

            int? index1 = null;
            int? index2 = null;
            int? index3 = null;

            GetNextToken();
            index1 = (int)ExprReal().Real;

            if (currToken == Token.Comma)
            {
                GetNextToken();
                index2 = (int)ExprReal().Real;

                if (currToken == Token.Comma)
                {
                    GetNextToken();
                    index3 = (int)ExprReal().Real;
                }
            }

            Match(Token.CloseParen);
            SetArray(name, value, index1, index2, index3);

            GetNextToken();
        }

        // Implements a modified https://en.wikipedia.org/wiki/Operator-precedence_parser
        public Value Expr(int min = 0)
        {
            // Evaluates an expression by precedence climbing. A primary is read, then each binary
            // operator ranked above min extends it, with the right operand parsed using that
            // operator's precedence as the new minimum. If the table ranks multiplication above
            // addition, 2 + 3 * 4 reads 2, sees +, and the recursive call takes 3 * 4 before
            // returning, giving 14. Any token outside the operator range, such as a comma or
            // closing parenthesis, ends the expression.
            Value lhs = Primary();

            // Only tokens in the Or..Power range are binary operators. Recursing with the operator's
            // own precedence as the minimum makes equal-precedence operators group to the left:
            // 8-3-2 is (8-3)-2 = 3.
            while (Token.Or <= currToken && currToken <= Token.Power && precedences[currToken] > min)
            {
                Token op = currToken;
                int prec = precedences[currToken];
                int next = prec;

                GetNextToken();
                Value rhs = Expr(next);

                lhs = lhs.BinaryOperator(rhs, op);
            }

            return lhs;
        }

        /// <summary>
        /// Evaluates an expression and requires a real result, throwing TypeMismatch for any other
        /// type.
        /// </summary>
        public Value ExprReal(int min = 0)
        {
            Value v = Expr(min);
            if (v.Type != ValueType.Real)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            return v;
        }

        /// <summary>
        /// Same as ExprReal but requires a string result.
        /// </summary>
        public Value ExprString(int min = 0)
        {
            Value v = Expr(min);
            if (v.Type != ValueType.String)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            return v;
        }

        /// <summary>
        /// Reads one operand. Identifiers are resolved in a fixed order: variable, the return name
        /// from scanner.GetNamespace(), constant, reserved variable, standard function, then
        /// implicit creation of a new scalar. A variable therefore hides a constant or built-in of
        /// the same name. Parenthesised sub-expressions restart at precedence 0, and unary +, - and
        /// NOT apply to the following operand only.
        /// </summary>
        public Value Primary()
        {
            Value v = Value.Zero;

            if (currToken == Token.Value)
            {
                v = scanner.Value;
                GetNextToken();
            }
            else if (currToken == Token.Identifier)
            {
                string identifier = scanner.Identifier.ToLower();

                // Indentified is a Variable
                if (variables.ContainsKey(identifier))
                {
                    Variable variable = variables[identifier];

                    GetNextToken();

                    // Variable is a Scalar
                    if (currToken != Token.OpenParen)
                    {
                        // Using an array name without parentheses returns the Variable's Value
                        // field, which DimArray and ReDimArray set to an empty Value.
                        v = variable.Value;
                    }
                    // Variable is an Array 
                    else
                    {
                        int? index1 = null, index2 = null, index3 = null;

                        GetNextToken();
                        // Subscripts are parsed as in ReadVariable and checked as in SetArray, so
                        // reading and writing the same subscript reach the same slot.
                        Value nextValue = ExprReal();
                        index1 = (int)nextValue.Real;

                        if (currToken == Token.Comma)
                        {
                            GetNextToken();
                            nextValue = ExprReal();
                            index2 = (int)nextValue.Real;

                            if (currToken == Token.Comma)
                            {
                                GetNextToken();
                                nextValue = ExprReal();
                                index3 = (int)nextValue.Real;
                            }
                        }

                        Match(Token.CloseParen);

                        GetNextToken();

                        int index = 0;

                        if (variable.Dimension1 != null)
                        {
                            if (index1 == null || index1 < 0 || index1 > variable.Dimension1)
                            {
                                throw new BasicException(BasicError.BadSubscript);
                            }

                            index = (int)index1;
                        }
                        else if (index1 != null)
                        {
                            throw new BasicException(BasicError.BadSubscript);
                        }

                        if (variable.Dimension2 != null)
                        {
                            if (index2 == null || index2 < 0 || index2 > variable.Dimension2)
                            {
                                throw new BasicException(BasicError.BadSubscript);
                            }

                            index += (int)index2 * ((int)variable.Dimension1 + 1);
                        }
                        else if (index2 != null)
                        {
                            throw new BasicException(BasicError.BadSubscript);
                        }

                        if (variable.Dimension3 != null)
                        {
                            if (index3 == null || index3 < 0 || index3 > variable.Dimension3)
                            {
                                throw new BasicException(BasicError.BadSubscript);
                            }

                            index += (int)index3 * ((int)variable.Dimension1 + 1) * ((int)variable.Dimension2 + 1);
                        }
                        else if (index3 != null)
                        {
                            throw new BasicException(BasicError.BadSubscript);
                        }

                        if (0 > index || index >= variable.Capacity)
                        {
                            throw new BasicException(BasicError.BadSubscript);
                        }

                        // GetItem returns a valuePool handle. An error raised by the array is
                        // cleared and reported as ArrayNotDimensioned.
                        int valueIndex = variable.Array.GetItem(index);
                        if (IsErrorRaised)
                        {
                            ClearError();
                            throw new BasicException(BasicError.ArrayNotDimensioned);
                        }

                        v = valuePool[valueIndex];
                    }
                }
                // Identifier is a Return Variable
                else if (identifier == scanner.GetNamespace())
                {
                    // The name equal to scanner.GetNamespace() reads the pending return value.
                    v = returnValue;

                    GetNextToken();
                }
                // Identifier is a Constant
                else if (constants.ContainsKey(identifier))
                {
                    v = constants[identifier];

                    GetNextToken();
                }
                // Identifier is a Reserved Variable
                else if (reservedVariables.ContainsKey(identifier))
                {
                    // A reserved variable is computed on every read by calling its delegate with
                    // this interpreter.
                    v = reservedVariables[identifier](this);

                    GetNextToken();
                }
                // Identifier is a Standard Function
                else if (standardFunctions.ContainsKey(identifier))
                {
                    // Arguments are collected between parentheses. Each loop step consumes the
                    // open parenthesis or a comma. It stops on an immediate closing parenthesis,
                    // so f() passes an empty list, and otherwise evaluates one full expression.
                    // After the call, the token that ended the list is consumed.
                    List<Value> arguments = new List<Value>();

                    GetNextToken();
                    Match(Token.OpenParen);

                    do
                    {
                        if (GetNextToken() == Token.CloseParen)
                        {
                            break;
                        }

                        Value argument = Expr();
                        arguments.Add(argument);

                    } while (currToken == Token.Comma);

                    v = standardFunctions[identifier](this, arguments);

                    GetNextToken();
                }
                // Implicit variable declaration
                else
                {
                    // An unknown name followed by ( matches no variable or function, so it is
                    // UndeclaredFunction. Otherwise the name is created as a scalar holding 0, or
                    // the empty string for names ending in $, and that default is returned.
                    GetNextToken();
                    if (currToken == Token.OpenParen)
                    {
                        throw new BasicException(BasicError.UndeclaredFunction);
                    }

                    Value defaultValue = identifier[identifier.Length - 1] != '$' ? Value.Zero : Value.Empty;
                    SetVariable(identifier, defaultValue);

                    v = variables[identifier].Value;
                }
            }
            else if (currToken == Token.OpenParen)
            {
                // Parentheses restart Expr at minimum 0, so (2 + 3) * 4 evaluates the sum first
                // and gives 20.
                GetNextToken();

                v = Expr();

                Match(Token.CloseParen);

                GetNextToken();
            }
            else if (currToken == Token.Add ||
                     currToken == Token.Subtract ||
                     currToken == Token.Not)
            {
                // The unary operator applies to a single Primary before any binary operator is
                // seen, so -x + 1 evaluates as (-x) + 1.
                Token op = currToken;

                GetNextToken();
                v = Primary();

                v = v.UnaryOperator(op);
            }
            else
            {
                throw new BasicException(BasicError.SyntaxError);
            }

            return v;
        }

        /// <summary>
        /// Handles key presses before they reach the keyboard buffer. Alt combinations are dropped
        /// entirely. Shift plus Home and all Ctrl combinations are consumed without buffering, and
        /// F5, F8 and Escape act on the code editor when it applies. A key that gets past these is
        /// queued for the program unless execution is paused or single-stepping, and is passed to
        /// the base handler in every case.
        /// </summary>
        public override void onKeyDown(Object from, Object to, int key)
        {
            if (BrivoZo.Sprockets.Input.AltKey)
            {
                return;
            }

            // Shift plus Home moves the cursor home only at an idle prompt outside the editor.
            if (BrivoZo.Sprockets.Input.ShiftKey && !BrivoZo.Sprockets.Input.ControlKey && key == (int)LiquidKey.Home && !basicView.EditMode && !isRunning)
            {
                basicView.TextHome();
                return;
            }

            // Ctrl combinations are consumed here and never reach the key buffer: Home performs a
            // soft reset outside the editor, and key 99 raises a break while running or while
            // output is pending.
            if (BrivoZo.Sprockets.Input.ShiftKey == false && BrivoZo.Sprockets.Input.ControlKey)
            {
                if (key == (int)LiquidKey.Home)
                {
                    if (!basicView.EditMode)
                    {
                        softReset();
                    }
                }
                else if (key == 99 && (isRunning || moreText))
                {
                    // ctrlC only records the request. tick() acts on it at the start of its next
                    // slice, and the line loop breaks out when it sees it.
                    ctrlC = true;
                }
                return;
            }

            switch (key)
            {
                case (int)LiquidKey.F5:
                {
                    if (basicView.EditMode && basicView.CodeEditor.IsVisible)
                    {
                        // With the editor visible, F5 calls syncEditor(1, 1), hides the editor,
                        // moves focus to the text map and sets runFlag, so the next mainLoop call
                        // starts the program. The key itself is not queued.
                        syncEditor(1, 1);
                        basicView.HideEditor(); 
                        sandbox.Focus = basicView.TextMap;

                        runFlag = true;
                        return;
                    }
                    break;
                }
                case (int)LiquidKey.F8:
                {
                    // In edit mode F8 toggles the editor. It hides a visible editor, and shows a
                    // hidden one only when no program is running. In any other case the key falls
                    // through to normal buffering.
                    if (basicView.EditMode)
                    {
                        if(basicView.CodeEditor.IsVisible)
                        {
                            basicView.HideEditor();
                            return;
                        }
                        else if(!isRunning)
                        {
                            basicView.ShowEditor();
                            return;
                        }
                    }
                    break;
                }
                case (int)LiquidKey.Escape:
                {
                    if (basicView.EditMode && basicView.CodeEditor.IsVisible)
                    {
                        // Escape closes a visible editor with syncEditor(10, 10), clears
                        // editorProgramPath, shows the text cursor and returns focus to the text
                        // map.
                        syncEditor(10, 10);
                        basicView.StopEditor();

                        editorProgramPath = "";

                        basicView.ShowCursor = true;
                        sandbox.Focus = basicView.TextMap;

                        return;
                    }
                    break;
                }
            }

            // Keys pressed while paused or single-stepping are not buffered, so the program cannot
            // read them later.
            if (!isPaused && !isSingleStepping)
            {
                keyboardBuffer.Enqueue(key);
            }

            base.onKeyDown(from, to, key);
        }

        public override void onMouseWheel(Object from, Object to, int delta)
        {
            // Wheel deltas are queued for the program while it runs freely. Only while paused or
            // single-stepping are they passed to the base handler instead.
            if (!isPaused && !isSingleStepping)
            {
                mouseWheelBuffer.Enqueue(delta);
            }
            else
            {
                base.onMouseWheel(from, to, delta);
            }
        }

        protected override void dispose()
        {
            // Disposal closes any files the program left open.
            closeFiles();
        }

        protected override void shutdown()
        {
            // Releases resources in a fixed order. The debugger, variables and databases are
            // cleared first. Then the view, syntax highlighter and chat objects are returned to
            // sandbox.ObjectPool before base.shutdown() runs.
            basicView.FreeDebugger();

            clearVariables();
            clearDatabases();

            sandbox.ObjectPool.Free(basicView);
            basicView = null;

            sandbox.ObjectPool.Free(syntaxHighlighter);
            syntaxHighlighter = null;

            sandbox.ObjectPool.Free(chat);
            chat = null;

            base.shutdown();

            // The remaining fields are set to null only after base.shutdown() returns, so they
            // stay available while the base class shuts down.
            valuePool = null;

            precedences = null;

            rng = null;

            program = null;
            chainedPrograms = null;

            scanner = null;
            parser = null;

            constants = null;
            variables = null;
            stackFrames = null;
            reservedVariables = null;
            standardFunctions = null;

            forLoops = null;

            databases = null;

            files = null;

            keyboardBuffer = null;
            mouseWheelBuffer = null;
        }
    }
}
