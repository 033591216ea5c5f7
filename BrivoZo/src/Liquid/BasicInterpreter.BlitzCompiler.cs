/*
 * Compiles a stored BASIC program into a flat list of stack-machine instructions and resets
 * interpreter state for a run. stage joins the numbered program lines into one text and builds the
 * scanner from it, and passOne then parses that text recursively. gPrimary and the blitz*
 * statement methods emit code through addInstruction, which also records the source line and
 * position of each instruction. Control structures emit jumps to generated labels such as
 * "@while3:break" and register those labels with addTarget at the current instruction index.
 * passTwo then swaps every jump and gosub label for the numeric index it names, so it must run
 * after passOne has filled targets.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrivoZo.Liquid 
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Storage record for one named variable: a scalar Value or, when IsArray is set, an Array
        /// with up to three nullable dimension sizes.
        /// </summary>
        public struct Variable
        {
            public bool Updated { get; set; }

            public bool Local { get; set; }

            public Value Value { get; set; }

            public bool IsArray { get; set; }

            public Array Array { get; set; }

            public int Capacity { get; set; }

            public int Indexes { get; set; }

            public int? Dimension1 { get; set; }

            public int? Dimension2 { get; set; }

            public int? Dimension3 { get; set; }
        }

        /// <summary>
        /// Run-time record of one active FOR loop, holding the loop variable's name together with
        /// its limit and step values.
        /// </summary>
        public struct ForInfo
        {
            public string Identifier { get; set; }

            public int Marker { get; set; }

            public Value Limit { get; set; }

            public Value Step { get; set; }

            public bool Direction { get; set; }
        }

        /// <summary>
        /// Per-call context: constants, variables, return value, active FOR loops and error-trap
        /// state are kept separately for each frame.
        /// </summary>
        public struct StackFrame
        {
            public Dictionary<string, Value> Constants { get; set; }

            public Dictionary<string, Variable> Variables { get; set; }

            public Value ReturnValue { get; set; }

            public Stack<ForInfo> ForLoops { get; set; }

            public int ErrorHandler { get; set; }

            public bool InErrorHandler { get; set; }
        }

        /// <summary>
        /// Modes a file can be opened in; FileInfo pairs one of them with the open stream.
        /// </summary>
        public enum FileAccess
        {
            None,
            Input,
            Output,
            Append,
            Binary
        }

        public struct FileInfo
        {
            public FileAccess FileAccess { get; set; }

            public System.IO.FileStream FileStream { get; set; }
        }

        /// <summary>
        /// One compiled step: an operation code plus an operand Value, which stays default when
        /// unused. Jump-type operands start out as label strings and hold instruction indexes once
        /// passTwo has run.
        /// </summary>
        private struct Instruction
        {
            public pCode pCode;

            public Value Value;

            public Instruction(pCode pCode)
            {
                this.pCode = pCode;
                Value = default(Value);
            }

            public Instruction(pCode pCode, double value)
            {
                this.pCode = pCode;
                Value = new Value(value);
            }

            public Instruction(pCode pCode, string value)
            {
                this.pCode = pCode;
                Value = new Value(value);
            }

            public Instruction(pCode pCode, Value value)
            {
                this.pCode = pCode;
                Value = value;
            }

            public Instruction(pCode pCode, Command command)
            {
                this.pCode = pCode;
                // The command is stored as its integer value widened to double; ToString and the
                // Kernal case cast it back through int.
                Value = new Value((double)(int)command);
            }

            /// <summary>
            /// Builds one line of listing text, choosing how to show the operand from the opcode's
            /// name, with the opcode padded to 20 columns.
            /// </summary>
            public override string ToString()
            {
                string name = pCode.ToString();
                if (name.StartsWith("Kernal"))
                {
                    // For a Kernal instruction, the operand is shown as the Command name it
                    // encodes.
                    return $"{pCode,-20} {(Command)(int)Value.Real}";
                }
                if (name == "Push")
                {
                    // A plain Push shows a string operand in quotes and a number as is.
                    if (Value.Type != ValueType.Real)
                    {
                        return $"{pCode,-20} \"{Value.String}\"";
                    }
                    return $"{pCode,-20} {Value.Real}";
                }
                // The exact name "Push" was handled above, so only PushVar, PushArray and the
                // other prefixed forms reach here, all of which carry an identifier.
                if (name.StartsWith("Push") || name.StartsWith("Pop") || name == "Dim" || name.StartsWith("ReDim") || name == "UnDim" || name == "For" || name == "Next")
                {
                    return $"{pCode,-20} {Value.String}";
                }
                // Jump targets are printed as instruction indexes, which is the form passTwo
                // leaves them in.
                if (name.StartsWith("Jump") || name == "Gosub")
                {
                    return $"{pCode,-20} {(int)Value.Real}";
                }
                if (name.StartsWith("Call"))
                {
                    return $"{pCode,-20} {Value.String}";
                }
                return $"{pCode}";
            }
        }

        /// <summary>
        /// Operations run by a Kernal instruction, with the Command kept in the instruction's
        /// operand.
        /// </summary>
        private enum Command
        {
            None,
            Assert,
            Print,
            PrintComma,
            PrintSpc,
            PrintTab,
            PrintEnter
        }

        /// <summary>
        /// Operation codes of the stack machine. The Push and Pop variants address plain variables,
        /// reserved variables and arrays with one, two or three indexes, while Jump, JumpTrue,
        /// JumpFalse and Gosub carry a label until passTwo resolves it.
        /// </summary>
        private enum pCode
        {
            None,
            Halt,
            Kernal,
            Push,
            PushVar,
            PushReservedVar,
            PushArray,
            PushMatrix,
            PushCube,
            Discard,
            PopVar,
            PopArray,
            PopMatrix,
            PopCube,
            Negate,
            Not,
            Or,
            Xor,
            And,
            Equal,
            NotEqual,
            Less,
            Greater,
            LessEqual,
            GreaterEqual,
            ShiftLeft,
            ShiftRight,
            Add,
            Subtract,
            Modulus,
            IntegerDivide,
            Multiply,
            Divide,
            Power,
            StringEqual,
            StringNotEqual,
            StringLess,
            StringGreater,
            StringLessEqual,
            StringGreaterEqual,
            Concatenate,
            Dim,
            ReDim,
            ReDimPreserve,
            UnDim,
            Case,
            For,
            Next,
            Jump,
            JumpTrue,
            JumpFalse,
            Gosub,
            Return,
            Basic,
            CallStandardLib
        }

        /// <summary>
        /// Signature for a value computed from the interpreter alone, with no arguments.
        /// </summary>
        public delegate Value VariableDelegate(BasicInterpreter basic);

        /// <summary>
        /// Signature for a function that receives the interpreter and its evaluated arguments as a
        /// list.
        /// </summary>
        public delegate Value FunctionDelegate(BasicInterpreter basic, List<Value> args);

        private delegate void CommandRoutine();

        // Number of each open block, kept in step with the blocks stack.
        private readonly Stack<int> blockNumbers = new Stack<int>();

        /// <summary>
        /// Parses one operand of an expression, emits the code that pushes its value and returns
        /// its static type. Constants, variables, standard-function calls, array elements,
        /// parenthesised expressions and unary + - NOT are handled; any other token is a
        /// SyntaxError.
        /// </summary>
        public ValueType gPrimary()
        {
            ValueType result;
            if (currToken == Token.Value)
            {
                result = scanner.Value.Type;
                addInstruction(pCode.Push, scanner.Value);
                GetNextToken();
            }
            else if (currToken == Token.Identifier)
            {
                string identifier = scanner.Identifier.ToLower();
                // The type of an identifier is fixed by its name alone: a trailing '$' makes it a
                // string, anything else is real. This holds for reserved variables and standard
                // functions as well.
                result = ((identifier[identifier.Length - 1] == '$') ? ValueType.String : ValueType.Real);
                if (reservedVariables.ContainsKey(identifier))
                {
                    addInstruction(pCode.PushReservedVar, identifier);
                    GetNextToken();
                }
                else if (standardFunctions.ContainsKey(identifier))
                {
                    // A standard-function call pushes its arguments in order, then their count,
                    // then CallStandardLib. For example, left$(a$, 3) gives PushVar a$, Push 3,
                    // Push 2, CallStandardLib left$.
                    GetNextToken();
                    Match(Token.OpenParen);
                    int argumentCount = 0;
                    // Each pass first steps past "(" or ",", so an immediate ")" ends the list;
                    // this lets f() compile with zero arguments.
                    do
                    {
                        if (GetNextToken() == Token.CloseParen)
                        {
                            break;
                        }
                        gExpr(0);
                        argumentCount++;
                    }
                    while (currToken == Token.Comma);
                    addInstruction(pCode.Push, (double)argumentCount);
                    addInstruction(pCode.CallStandardLib, identifier);
                    // Steps past the closing parenthesis that ended the argument list.
                    GetNextToken();
                }
                else
                {
                    // Any other identifier is a variable; a following "(" makes it an array
                    // element with one to three real index expressions.
                    GetNextToken();
                    if (currToken == Token.OpenParen)
                    {
                        int indexCount = 1;
                        GetNextToken();
                        gExprReal();
                        if (currToken == Token.Comma)
                        {
                            indexCount++;
                            GetNextToken();
                            gExprReal();
                            if (currToken == Token.Comma)
                            {
                                indexCount++;
                                GetNextToken();
                                gExprReal();
                            }
                        }
                        Match(Token.CloseParen);
                        GetNextToken();
                        // The index code is emitted before the opcode, so at run time the indexes
                        // sit on the stack in source order beneath nothing else. For example, m(i,
                        // j) gives the code for i, the code for j, then PushMatrix m.
                        switch (indexCount)
                        {
                            case 1:
                                addInstruction(pCode.PushArray, identifier);
                                break;
                            case 2:
                                addInstruction(pCode.PushMatrix, identifier);
                                break;
                            case 3:
                                addInstruction(pCode.PushCube, identifier);
                                break;
                        }
                    }
                    else
                    {
                        // A name with no parenthesis is a plain variable.
                        addInstruction(pCode.PushVar, identifier);
                    }
                }
            }
            else if (currToken == Token.OpenParen)
            {
                // The type of a parenthesised expression is whatever the inner expression yields.
                GetNextToken();
                result = gExpr(0);
                Match(Token.CloseParen);
                GetNextToken();
            }
            else if (currToken == Token.Add)
            {
                // Unary plus emits nothing; it only checks that its operand is not a string.
                GetNextToken();
                result = gPrimary();
                if (result == ValueType.String)
                {
                    throw new BasicException(BasicError.InvalidOperator);
                }
            }
            else if (currToken == Token.Subtract || currToken == Token.Not)
            {
                // NOT and unary minus apply only to the single primary that follows, parsed
                // recursively, so "- -x" nests. The operator is emitted after its operand's code,
                // in postfix order.
                Token token = currToken;
                pCode pCode = pCode.None;
                switch (token)
                {
                    case Token.Not:
                        pCode = pCode.Not;
                        break;
                    case Token.Subtract:
                        pCode = pCode.Negate;
                        break;
                    default:
                        throw new BasicException(BasicError.InvalidOperator);
                }
                GetNextToken();
                result = gPrimary();
                if (result == ValueType.String)
                {
                    throw new BasicException(BasicError.InvalidOperator);
                }
                addInstruction(pCode);
            }
            else
            {
                throw new BasicException(BasicError.SyntaxError);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the scanner from the stored program. An empty program returns early and leaves
        /// the existing scanner in place.
        /// </summary>
        private void stage()
        {
            if (program.Count == 0)
            {
                return;
            }
            // Each entry becomes "number text" plus a newline, in the collection's enumeration
            // order. For example, {10: "PRINT 1", 20: "END"} gives "10 PRINT 1\n20 END\n".
            string text = "";
            foreach (KeyValuePair<int, string> item in program)
            {
                text += $"{item.Key} {item.Value}\n";
            }
            // Any error the scanner finds while reading the text is raised here as a
            // BasicException before any parsing begins.
            scanner = new Scanner(this, text);
            BasicError scannerError = scanner.Error;
            if (scannerError != BasicError.None)
            {
                throw new BasicException(scannerError);
            }
        }

        /// <summary>
        /// Resets the interpreter for running a program: clears the break flag, leaves direct mode,
        /// and reinitialises constants, variables and stack frames. It also empties the keyboard
        /// and mouse-wheel buffers and ends any pending text input with the cursor hidden.
        /// </summary>
        private void blitz()
        {
            ctrlC = false;
            directMode = false;
            initConstants();
            clearVariables();
            stackFrames.Clear();
            ClearKeyboardBuffer();
            ClearMouseWheelBuffer();
            basicView.ShowCursor = false;
            basicView.TextEndInput();
        }

        /// <summary>
        /// Puts the error-trap, run, trace, debugger, sleep, input and timing state back to its
        /// idle values, and starts an empty FOR-loop stack.
        /// </summary>
        private void setup()
        {
            restoreColors();
            // Fading out, closing files and clearing databases happen only outside direct mode.
            // That mode flag is the one blitz clears.
            if (!directMode)
            {
                fadeOut();
                closeFiles();
                clearDatabases();
            }
            error = BasicError.None;
            errorLineNumber = -1;
            resumeNext = 0;
            errorHandler = TRAP_OFF;
            inErrorHandler = false;
            done = false;
            isRunning = true;
            isTracing = false;
            showDebugger = false;
            isPaused = false;
            isSingleStepping = false;
            takeStep = false;
            runFlag = false;
            alarm = 0;
            isSleeping = false;
            isInputWaiting = false;
            isLineInput = false;
            waitKey = false;
            elapsedTime = 0;
            inFunction = 0;
            returnValue = default(Value);
            forLoops = new Stack<ForInfo>();
        }

        /// <summary>
        /// Every instruction is paired with a breadcrumb at the same list index, recording the line
        /// number and column of the scanner's current token. This keeps instructions[i] and
        /// breadCrumbs[i] describing the same step.
        /// </summary>
        private void addInstruction(Instruction instruction)
        {
            instructions.Add(instruction);
            // The position is that of the token current when the instruction is emitted, which for
            // postfix code can lie after the operand's text.
            int linenum = scanner.GetLineNumber(scanner.TokenMarker);
            int linepos = scanner.GetLinePosition(scanner.TokenMarker);
            breadCrumbs.Add(Tuple.Create(linenum, linepos));
        }

        private void addInstruction(pCode pCode)
        {
            addInstruction(new Instruction(pCode));
        }

        private void addInstruction(pCode pCode, double value)
        {
            addInstruction(new Instruction(pCode, value));
        }

        private void addInstruction(pCode pCode, string value)
        {
            addInstruction(new Instruction(pCode, value));
        }

        private void addInstruction(pCode pCode, Value value)
        {
            addInstruction(new Instruction(pCode, value));
        }

        private void addInstruction(pCode pCode, Command command)
        {
            addInstruction(new Instruction(pCode, command));
        }

        /// <summary>
        /// Binds a label to the index of the next instruction to be emitted, so a jump there lands
        /// on whatever code follows. Several labels may share one index, but any name used twice
        /// raises DuplicateLabel; generated and user labels share this table.
        /// </summary>
        private void addTarget(string identifier)
        {
            if (targets.ContainsKey(identifier))
            {
                throw new BasicException(BasicError.DuplicateLabel);
            }
            targets.Add(identifier, instructions.Count);
        }

        /// <summary>
        /// Parses the whole program into instructions and targets, then insists on end of program.
        /// </summary>
        private void passOne()
        {
            parseBlock();
            // parseBlock stops early on a block-closing keyword. A stray WEND, NEXT, LOOP, CASE,
            // ELSE or END IF at top level therefore leaves the scanner short of EOP, and Match
            // rejects it.
            Match(Token.EOP);
        }

        private void beginScope()
        {
        }

        /// <summary>
        /// Parses statements until end of program or a block-closing keyword. On return, prevToken
        /// is that keyword and currToken is the token after it, because parseStatement reads one
        /// token ahead before deciding. The block handlers rely on this pair to see how the block
        /// ended.
        /// </summary>
        private void parseBlock()
        {
            GetNextToken();
            while (true)
            {
                if (currToken == Token.EOP)
                {
                    break;
                }
                if (parseStatement())
                {
                    break;
                }
                // Blank lines and line ends between statements are skipped.
                while (IsEOL())
                {
                    GetNextToken();
                }
            }
        }

        private void endScope()
        {
        }

        /// <summary>
        /// Compiles one statement and returns false, or returns true without emitting anything when
        /// it meets a keyword that closes an enclosing block. Apart from those, every statement
        /// must be followed by an end of line, or EndOfLineExpected is raised.
        /// </summary>
        private bool parseStatement()
        {
            Token token = currToken;
            // The keyword is kept in token while the scanner moves on, so each handler starts on
            // the token after its keyword.
            GetNextToken();
            switch (token)
            {
                case Token.Assert:
                    blitzAssert();
                    break;
                case Token.Let:
                    blitzLet();
                    break;
                case Token.Dim:
                    blitzDim();
                    break;
                case Token.ReDim:
                    blitzReDim();
                    break;
                case Token.UnDim:
                    blitzUnDim();
                    break;
                case Token.Goto:
                    blitzGoto();
                    break;
                case Token.Gosub:
                    blitzGosub();
                    break;
                case Token.Return:
                    blitzReturn();
                    break;
                case Token.If:
                    blitzIf();
                    break;
                case Token.Else:
                    // ELSE, CASE, WEND, LOOP, NEXT and END IF/END SELECT end the current block
                    // body and are left for the enclosing handler to check.
                    return true;
                case Token.Select:
                    blitzSelect();
                    break;
                case Token.Case:
                    return true;
                case Token.While:
                    blitzWhile();
                    break;
                case Token.Wend:
                    return true;
                case Token.Do:
                    blitzDo();
                    break;
                case Token.Loop:
                    return true;
                case Token.For:
                    blitzFor();
                    break;
                case Token.Next:
                    return true;
                case Token.Exit:
                    blitzExit();
                    break;
                case Token.Print:
                    blitzPrint();
                    break;
                case Token.End:
                    // END followed by IF or SELECT closes a block; a bare END compiles to Halt.
                    if (currToken == Token.If || currToken == Token.Select)
                    {
                        return true;
                    }
                    blitzEnd();
                    break;
                case Token.Identifier:
                    {
                        // This relies on scanner.Identifier still holding the name read one token
                        // earlier, since the current token is "=", "(" or ":".
                        string identifier = scanner.Identifier.ToLower();
                        // A name followed by "=" or "(" is an assignment without LET.
                        if (currToken == Token.Equal || currToken == Token.OpenParen)
                        {
                            blitzLet();
                            break;
                        }
                        // A name followed by ":" defines a label at the current instruction index.
                        if (currToken == Token.Colon)
                        {
                            addTarget(identifier);
                            break;
                        }
                        throw new BasicException(BasicError.SyntaxError);
                    }
                default:
                    throw new BasicException(BasicError.SyntaxError);
            }
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            return false;
        }

        private void blitzAssert()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Assert);
        }

        /// <summary>
        /// Compiles an assignment. The value's code comes after any index code, and the Pop opcode
        /// comes last. For example, a(i, j) = 5 gives the code for i, the code for j, Push 5, then
        /// PopMatrix a.
        /// </summary>
        private void blitzLet()
        {
            // After the LET keyword the current token is still the name, so it is matched and
            // skipped. Without LET, parseStatement has already moved past it.
            if (currToken != Token.Equal && currToken != Token.OpenParen)
            {
                Match(Token.Identifier);
                GetNextToken();
            }
            // The current token is "=" or "(" here, so scanner.Identifier still holds the target's
            // name.
            string identifier = scanner.Identifier.ToLower();
            if (currToken != Token.OpenParen)
            {
                Match(Token.Equal);
                GetNextToken();
                gExpr(0);
                addInstruction(pCode.PopVar, identifier);
                return;
            }
            // One to three real index expressions select PopArray, PopMatrix or PopCube.
            int indexCount = 1;
            GetNextToken();
            gExprReal();
            if (currToken == Token.Comma)
            {
                indexCount++;
                GetNextToken();
                gExprReal();
                if (currToken == Token.Comma)
                {
                    indexCount++;
                    GetNextToken();
                    gExprReal();
                }
            }
            Match(Token.CloseParen);
            GetNextToken();
            Match(Token.Equal);
            GetNextToken();
            gExpr(0);
            switch (indexCount)
            {
                case 1:
                    addInstruction(pCode.PopArray, identifier);
                    break;
                case 2:
                    addInstruction(pCode.PopMatrix, identifier);
                    break;
                case 3:
                    addInstruction(pCode.PopCube, identifier);
                    break;
            }
        }

        /// <summary>
        /// Compiles a DIM list. For each name it emits its one to three real size expressions, then
        /// Push of the dimension count, then Dim. For example, DIM a(10), b(2, 3) gives size code
        /// for 10, Push 1, Dim a, then size code for 2 and 3, Push 2, Dim b.
        /// </summary>
        private void blitzDim()
        {
            while (true)
            {
                int dimensionCount = 0;
                Match(Token.Identifier);
                string identifier = scanner.Identifier.ToLower();
                GetNextToken();
                Match(Token.OpenParen);
                GetNextToken();
                gExprReal();
                dimensionCount++;
                if (currToken == Token.Comma)
                {
                    GetNextToken();
                    gExprReal();
                    dimensionCount++;
                    if (currToken == Token.Comma)
                    {
                        GetNextToken();
                        gExprReal();
                        dimensionCount++;
                    }
                }
                Match(Token.CloseParen);
                // The count is pushed last so that Dim finds on top how many sizes lie beneath it.
                addInstruction(pCode.Push, (double)dimensionCount);
                addInstruction(pCode.Dim, identifier);
                // Match only checks the token; this call steps past ")" to look for a comma that
                // starts the next name.
                GetNextToken();
                if (currToken != Token.Comma)
                {
                    break;
                }
                GetNextToken();
            }
        }

        private void blitzReDim()
        {
            // ReDim uses the same layout as Dim, and a single PRESERVE before the list applies to
            // every name in it.
            bool preserve = false;
            if (currToken == Token.Preserve)
            {
                preserve = true;
                GetNextToken();
            }
            while (true)
            {
                int dimensionCount = 0;
                Match(Token.Identifier);
                string identifier = scanner.Identifier.ToLower();
                GetNextToken();
                Match(Token.OpenParen);
                GetNextToken();
                gExprReal();
                dimensionCount++;
                if (currToken == Token.Comma)
                {
                    GetNextToken();
                    gExprReal();
                    dimensionCount++;
                    if (currToken == Token.Comma)
                    {
                        GetNextToken();
                        gExprReal();
                        dimensionCount++;
                    }
                }
                Match(Token.CloseParen);
                addInstruction(pCode.Push, (double)dimensionCount);
                addInstruction(preserve ? pCode.ReDimPreserve : pCode.ReDim, identifier);
                GetNextToken();
                if (currToken != Token.Comma)
                {
                    break;
                }
                GetNextToken();
            }
        }

        /// <summary>
        /// Each name in an UNDIM list must be followed by empty parentheses, as in a(); no count is
        /// pushed.
        /// </summary>
        private void blitzUnDim()
        {
            while (true)
            {
                Match(Token.Identifier);
                string identifier = scanner.Identifier.ToLower();
                GetNextToken();
                Match(Token.OpenParen);
                GetNextToken();
                Match(Token.CloseParen);
                addInstruction(pCode.UnDim, identifier);
                GetNextToken();
                if (currToken != Token.Comma)
                {
                    break;
                }
                GetNextToken();
            }
        }

        /// <summary>
        /// The label is emitted as a lower-case string, matching how addTarget stores labels.
        /// passTwo resolves it and raises CannotFindLabel if it was never defined.
        /// </summary>
        private void blitzGoto()
        {
            Match(Token.Identifier);
            string label = scanner.Identifier.ToLower();
            addInstruction(pCode.Jump, label);
            GetNextToken();
        }

        private void blitzGosub()
        {
            Match(Token.Identifier);
            string label = scanner.Identifier.ToLower();
            addInstruction(pCode.Gosub, label);
            GetNextToken();
        }

        private void blitzReturn()
        {
            addInstruction(pCode.Return);
        }

        private void blitzIf()
        {
            // blockCount++ gives each block its own number, so the labels of nested and sibling
            // blocks do not clash. The number is pushed onto blockNumbers in step with blocks so
            // that EXIT can find it.
            int blockNumber = blockCount++;
            blocks.Push(Block.If);
            blockNumbers.Push(blockNumber);
            int elseNumber = 0;
            gExprReal();
            addInstruction(pCode.JumpFalse, $"@if{blockNumber}:else{elseNumber}");
            Match(Token.Then);
            GetNextToken();
            // Nothing after THEN on the line selects the multi-line form.
            if (IsEOL())
            {
                beginScope();
                parseBlock();
                endScope();
                // The loop continues while the last parsed block ended on ELSE, covering any chain
                // of ELSE IF branches and at most one plain ELSE.
                while (prevToken == Token.Else)
                {
                    // Ends the branch just parsed, so that it skips over all the branches that
                    // follow.
                    addInstruction(pCode.Jump, $"@if{blockNumber}:end");
                    // A plain ELSE gets the pending else label and a final block. For example, IF
                    // c THEN A ELSE B END IF gives c, JumpFalse else0, A, Jump end, else0:, B, and
                    // then else1, break and end at the next instruction.
                    if (currToken != Token.If)
                    {
                        addTarget($"@if{blockNumber}:else{elseNumber++}");
                        beginScope();
                        parseBlock();
                        endScope();
                        break;
                    }
                    // For ELSE IF, the pending else label lands on the new condition, whose
                    // JumpFalse targets the next else label.
                    addTarget($"@if{blockNumber}:else{elseNumber++}");
                    GetNextToken();
                    gExprReal();
                    addInstruction(pCode.JumpFalse, $"@if{blockNumber}:else{elseNumber}");
                    Match(Token.Then);
                    GetNextToken();
                    // An ELSE IF branch must end its line after THEN; the single-line form is
                    // allowed only on the first IF.
                    Match(Token.EOL);
                    beginScope();
                    parseBlock();
                    endScope();
                }
                // The chain must close with END IF, seen as prevToken End with currToken If; the
                // GetNextToken below steps past IF.
                if (prevToken != Token.End || currToken != Token.If)
                {
                    throw new BasicException(BasicError.IfWithoutEndIf);
                }
                GetNextToken();
            }
            else
            {
                // In the single-line form the statement is compiled in place, and all three labels
                // below resolve to the instruction after it.
                parseStatement();
            }
            // Defines the label that the last JumpFalse still targets; after a plain ELSE nothing
            // jumps to it.
            addTarget($"@if{blockNumber}:else{elseNumber++}");
            // EXIT IF jumps to the break label, which marks the same index as end.
            addTarget($"@if{blockNumber}:break");
            addTarget($"@if{blockNumber}:end");
            blocks.Pop();
            blockNumbers.Pop();
        }

        /// <summary>
        /// Compiles SELECT CASE. The selector is evaluated once and stays on the stack for the
        /// whole block, which is why the end emits one Discard. Each CASE value is compared against
        /// it, and a false result jumps to the next case label.
        /// </summary>
        private void blitzSelect()
        {
            int blockNumber = blockCount++;
            blocks.Push(Block.Select);
            blockNumbers.Push(blockNumber);
            int caseNumber = 0;
            Match(Token.Case);
            GetNextToken();
            // The selector's type is kept so that each CASE value can be checked against it.
            ValueType selectorType = gExpr(0);
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            // A REM line before the first CASE leaves an EOL of its own, which is skipped.
            do
            {
                GetNextToken();
            } while (currToken == Token.EOL);
            Match(Token.Case);
            GetNextToken();
            bool hasElse = false;
            // parseBlock returns with prevToken Case each time a body ends on the next CASE, so
            // this loop runs once per CASE clause.
            while (prevToken == Token.Case)
            {
                if (currToken == Token.Else)
                {
                    hasElse = true;
                    break;
                }
                // The label of case K lands on this case's value code; the JumpFalse of case K-1
                // targets it.
                addTarget($"@select{blockNumber}:case{caseNumber++}");
                ValueType caseType = gExpr(0);
                // A string selector only accepts string case values and a real one only real
                // values; anything else raises TypeMismatch.
                if (selectorType != caseType)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }
                // Case yields the truth value that the following JumpFalse tests.
                addInstruction(pCode.Case);
                addInstruction(pCode.JumpFalse, $"@select{blockNumber}:case{caseNumber}");
                beginScope();
                parseBlock();
                endScope();
                // Each body ends by jumping to the end label, past the remaining cases.
                addInstruction(pCode.Jump, $"@select{blockNumber}:end");
            }
            // CASE ELSE takes the label the last JumpFalse targets, so it runs when no case
            // matched; GetNextToken steps past ELSE.
            if (hasElse)
            {
                addTarget($"@select{blockNumber}:case{caseNumber++}");
                GetNextToken();
                beginScope();
                parseBlock();
                endScope();
            }
            if (prevToken != Token.End || currToken != Token.Select)
            {
                throw new BasicException(BasicError.SelectWithoutEndSelect);
            }
            GetNextToken();
            // Without CASE ELSE, this label is where the last failed comparison lands.
            addTarget($"@select{blockNumber}:case{caseNumber++}");
            addTarget($"@select{blockNumber}:break");
            addTarget($"@select{blockNumber}:end");
            // The end and break labels point at this Discard, so every exit from the block,
            // including EXIT SELECT, removes the selector exactly once.
            addInstruction(pCode.Discard);
            blocks.Pop();
            blockNumbers.Pop();
        }

        /// <summary>
        /// Compiles WHILE ... WEND. The condition is tested at the top of each pass, and a false
        /// result jumps past the loop.
        /// </summary>
        private void blitzWhile()
        {
            int blockNumber = blockCount++;
            blocks.Push(Block.While);
            blockNumbers.Push(blockNumber);
            // The start and continue labels mark the condition code; WEND jumps back to continue.
            addTarget($"@while{blockNumber}:start");
            addTarget($"@while{blockNumber}:continue");
            gExprReal();
            addInstruction(pCode.JumpFalse, $"@while{blockNumber}:break");
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            beginScope();
            parseBlock();
            endScope();
            if (prevToken != Token.Wend)
            {
                throw new BasicException(BasicError.WhileWithoutWend);
            }
            // Jumping back to continue re-evaluates the condition on every pass.
            addInstruction(pCode.Jump, $"@while{blockNumber}:continue");
            addTarget($"@while{blockNumber}:break");
            addTarget($"@while{blockNumber}:end");
            blocks.Pop();
            blockNumbers.Pop();
        }

        /// <summary>
        /// Compiles DO ... LOOP with an optional test at either end. For example, DO WHILE x &lt; 3
        /// ... LOOP gives x &lt; 3, JumpFalse break, the body, Jump continue, break:.
        /// </summary>
        private void blitzDo()
        {
            int blockNumber = blockCount++;
            blocks.Push(Block.Do);
            blockNumbers.Push(blockNumber);
            addTarget($"@do{blockNumber}:start");
            addTarget($"@do{blockNumber}:continue");
            // WHILE leaves the loop when its condition is false, and UNTIL leaves it when its
            // condition is true.
            if (currToken == Token.While)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.JumpFalse, $"@do{blockNumber}:break");
            }
            else if (currToken == Token.Until)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.JumpTrue, $"@do{blockNumber}:break");
            }
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            beginScope();
            parseBlock();
            endScope();
            if (prevToken != Token.Loop)
            {
                throw new BasicException(BasicError.DoWithoutLoop);
            }
            // At the bottom, LOOP WHILE repeats on true and LOOP UNTIL repeats on false, while a
            // bare LOOP always repeats. Continue lies above any top test, so a loop with tests at
            // both ends checks the top test again after each bottom test.
            if (currToken == Token.While)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.JumpTrue, $"@do{blockNumber}:continue");
            }
            else if (currToken == Token.Until)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.JumpFalse, $"@do{blockNumber}:continue");
            }
            else
            {
                addInstruction(pCode.Jump, $"@do{blockNumber}:continue");
            }
            addTarget($"@do{blockNumber}:break");
            addTarget($"@do{blockNumber}:end");
            blocks.Pop();
            blockNumbers.Pop();
        }

        /// <summary>
        /// Compiles FOR ... NEXT. The start value is stored in the variable once, while the limit
        /// and step stay on the stack for the whole loop, which is why two Discards follow it. For
        /// example, FOR i = 1 TO 10 gives code for 1, PopVar i, code for 10, Push 1, For i,
        /// JumpTrue break, the body, Next i, Jump to For, break:, Discard, Discard.
        /// </summary>
        private void blitzFor()
        {
            int blockNumber = blockCount++;
            blocks.Push(Block.For);
            blockNumbers.Push(blockNumber);
            addTarget($"@for{blockNumber}:start");
            Match(Token.Identifier);
            string variable = scanner.Identifier.ToLower();
            GetNextToken();
            Match(Token.Equal);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.PopVar, variable);
            Match(Token.To);
            GetNextToken();
            gExprReal();
            if (currToken == Token.Step)
            {
                GetNextToken();
                gExprReal();
            }
            else
            {
                // Without STEP, a step of one is pushed, so the stack layout is the same in both
                // cases.
                addInstruction(pCode.Push, Value.One);
            }
            // The continue label sits on the For instruction, which runs before every pass; the
            // loop ends when For yields true.
            addTarget($"@for{blockNumber}:continue");
            addInstruction(pCode.For, variable);
            addInstruction(pCode.JumpTrue, $"@for{blockNumber}:break");
            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            beginScope();
            parseBlock();
            endScope();
            if (prevToken != Token.Next)
            {
                throw new BasicException(BasicError.WhileWithoutWend);
            }
            // NEXT may name its variable, and that name must match this loop's variable or
            // NextWithoutFor is raised.
            if (currToken == Token.Identifier)
            {
                if (variable != scanner.Identifier.ToLower())
                {
                    throw new BasicException(BasicError.NextWithoutFor);
                }
                GetNextToken();
            }
            // Next is followed by a jump back to the For test, so the test runs again after each
            // pass.
            addInstruction(pCode.Next, variable);
            addInstruction(pCode.Jump, $"@for{blockNumber}:continue");
            addTarget($"@for{blockNumber}:break");
            addTarget($"@for{blockNumber}:end");
            // The break label lands on these two Discards, which remove the limit and step; EXIT
            // FOR therefore needs no cleanup of its own.
            addInstruction(pCode.Discard);
            addInstruction(pCode.Discard);
            blocks.Pop();
            blockNumbers.Pop();
        }

        /// <summary>
        /// Compiles EXIT DO, FOR, IF, SELECT or WHILE as a jump to the break label of the nearest
        /// enclosing block of that kind. On the way out it emits Discards for every SELECT or FOR
        /// it leaves, so the stack is balanced at the target.
        /// </summary>
        private void blitzExit()
        {
            // Counts the open blocks passed, from the innermost outward. The matching block's
            // number is then taken from blockNumbers at that depth.
            int num = 0;
            Block block = Block.None;
            switch (currToken)
            {
                case Token.Do:
                    block = Block.Do;
                    break;
                case Token.For:
                    block = Block.For;
                    break;
                case Token.If:
                    block = Block.If;
                    break;
                case Token.Select:
                    block = Block.Select;
                    break;
                case Token.While:
                    block = Block.While;
                    break;
                default:
                    throw new BasicException(BasicError.SyntaxError);
            }
            // The walk works on a clone, so the real block stack, which the enclosing handlers
            // still pop, is left unchanged.
            Stack<Block> stack = blocks.Clone();
            // Walks outward from the innermost open block to the nearest block of the requested
            // kind, emitting the stack cleanup for each block it leaves. num is incremented once
            // per block passed.
            for (Block passedBlock = ((stack.Count <= 0) ? Block.None : stack.Pop()); passedBlock != block; passedBlock = stack.Pop())
            {
                // Reaching the bottom without a match raises the error for the requested kind; an
                // EXIT outside any block finds the stack empty at once.
                if (stack.Count == 0)
                {
                    switch (block)
                    {
                        case Block.Do:
                            throw new BasicException(BasicError.ExitDoWithoutDo);
                        case Block.For:
                            throw new BasicException(BasicError.ExitForWithoutFor);
                        case Block.If:
                            throw new BasicException(BasicError.ExitIfWithoutIf);
                        case Block.Select:
                            throw new BasicException(BasicError.ExitSelectWithoutSelect);
                        case Block.While:
                            throw new BasicException(BasicError.ExitWhileWithoutWhile);
                        default:
                            throw new BasicException(BasicError.BadGoto);
                    }
                }
                // Only SELECT, which holds one selector, and FOR, which holds a limit and a step,
                // leave values on the stack. The target block itself is never counted here,
                // because its own break label lands on its cleanup.
                switch (passedBlock)
                {
                    case Block.Select:
                        addInstruction(pCode.Discard);
                        break;
                    case Block.For:
                        addInstruction(pCode.Discard);
                        addInstruction(pCode.Discard);
                        break;
                }
                num++;
            }
            // Stacks enumerate from the top, so depth num gives the number of the matching block.
            // For example, with a FOR numbered 2 enclosing a SELECT numbered 5, EXIT FOR emits one
            // Discard, num becomes 1, ElementAt(1) is 2, and the jump goes to "@for2:break".
            num = blockNumbers.ElementAt(num);
            switch (block)
            {
                case Block.Do:
                    addInstruction(pCode.Jump, $"@do{num}:break");
                    break;
                case Block.For:
                    addInstruction(pCode.Jump, $"@for{num}:break");
                    break;
                case Block.If:
                    addInstruction(pCode.Jump, $"@if{num}:break");
                    break;
                case Block.Select:
                    addInstruction(pCode.Jump, $"@select{num}:break");
                    break;
                case Block.While:
                    addInstruction(pCode.Jump, $"@while{num}:break");
                    break;
            }
            GetNextToken();
        }

        private void blitzEnd()
        {
            addInstruction(pCode.Halt);
        }

        /// <summary>
        /// Compiles PRINT items left to right until end of line. Expressions emit Print, a comma
        /// emits PrintComma, SPC(n) and TAB(n) take a real argument, and a semicolon only separates
        /// items. Raises PrintStatementNotAllowed when HasPrint is false.
        /// </summary>
        private void blitzPrint()
        {
            if (!HasPrint)
            {
                throw new BasicException(BasicError.PrintStatementNotAllowed);
            }
            while (true)
            {
                if (IsEOL())
                {
                    // A newline is printed unless the line ends in a semicolon. For example, PRINT
                    // a; gives PushVar a and Print only, while a bare PRINT, whose previous token
                    // is PRINT itself, gives just PrintEnter.
                    if (prevToken != Token.Semicolon)
                    {
                        addInstruction(pCode.Kernal, Command.PrintEnter);
                    }
                    break;
                }
                switch (currToken)
                {
                    case Token.Comma:
                        addInstruction(pCode.Kernal, Command.PrintComma);
                        GetNextToken();
                        break;
                    case Token.Spc:
                        GetNextToken();
                        Match(Token.OpenParen);
                        GetNextToken();
                        gExprReal();
                        Match(Token.CloseParen);
                        addInstruction(pCode.Kernal, Command.PrintSpc);
                        GetNextToken();
                        break;
                    case Token.Tab:
                        GetNextToken();
                        Match(Token.OpenParen);
                        GetNextToken();
                        gExprReal();
                        Match(Token.CloseParen);
                        addInstruction(pCode.Kernal, Command.PrintTab);
                        GetNextToken();
                        break;
                    // A semicolon emits nothing; it only matters as the last token of the line.
                    case Token.Semicolon:
                        GetNextToken();
                        break;
                    // Any other token begins an expression of either type, whose value Print
                    // consumes.
                    default:
                        gExpr(0);
                        addInstruction(pCode.Kernal, Command.Print);
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces each Gosub and jump label with the instruction index that addTarget recorded
        /// for it, and raises CannotFindLabel for a label that was never defined. Other
        /// instructions are left as they are.
        /// </summary>
        private void passTwo()
        {
            for (int i = 0; i < instructions.Count; i++)
            {
                Instruction instruction = instructions[i];
                switch (instruction.pCode)
                {
                    case pCode.Gosub:
                    case pCode.Jump:
                    case pCode.JumpFalse:
                    case pCode.JumpTrue:
                        {
                            string label = instruction.Value.String;
                            if (!targets.ContainsKey(label))
                            {
                                throw new BasicException(BasicError.CannotFindLabel);
                            }
                            // Instruction is a struct, so the list indexer returned a copy; the
                            // changed copy has to be stored back, or the label would remain.
                            instruction.Value = new Value((double)targets[label]);
                            instructions[i] = instruction;
                            break;
                        }
                }
            }
        }
    }
}
