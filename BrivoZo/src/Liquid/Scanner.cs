/*
 * Turns BASIC source text into a flat list of FatToken records as soon as a Scanner is built, then
 * hands those tokens to the interpreter one at a time. The constructor's scan records each token's
 * kind, lexeme, literal value and source position, collects label names with the index of their
 * token, and ends the list with two EOP tokens; the first scan error stops the scan and is exposed
 * through Error instead of being thrown. Execution state is one index into the list: GetToken
 * reads and advances it, and Goto, Gosub, Call, Return and EndFunction move it, the last four
 * through two bounded stacks. Read and Restore keep a second, independent index that walks DATA
 * statements. Clean collapses runs of EOL tokens and remaps label indices, but not sourceMarker,
 * the stacks or the DATA index, so any of those taken before it would point at shifted tokens.
 */
namespace BrivoZo.Liquid
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Nothing here rescans: the token list is built once in the constructor and afterwards only
    /// trimmed by Clean, so new source text needs a new Scanner.
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// Gosub refuses a push once 64 return positions are pending and raises GosubStackOverflow
        /// instead, so at most 64 nested GOSUBs can be active.
        /// </summary>
        const int GosubStackSize = 64;
        /// <summary>
        /// Same limit for Call: a 65th nested call raises CallStackOverflow before anything is
        /// pushed.
        /// </summary>
        const int CallStackSize = 64;

        BasicInterpreter basicInterpreter;

        /// <summary>
        /// Every marker in this class is an index into this list; positions handed to Goto, Gosub,
        /// Call and Restore are indices into it, and after construction its last two entries are
        /// EOP.
        /// </summary>
        List<FatToken> fatTokens;
        /// <summary>
        /// Maps a label name, lowercased by the scan, to the index of the label's Identifier token;
        /// the entry after it is always the Colon the scan adds with it. Clean rewrites these
        /// indices.
        /// </summary>
        Dictionary<string, int> labels;
        /// <summary>
        /// Index of the next token GetToken will return; every jump works by moving it.
        /// </summary>
        int sourceMarker;

        /// <summary>
        /// Positions to resume at after Return; each entry is the sourceMarker value Gosub saw just
        /// before jumping.
        /// </summary>
        Stack<int> gosubStack;
        /// <summary>
        /// Kept apart from gosubStack, so a Return can never pop a position saved by Call, nor
        /// EndFunction one saved by Gosub.
        /// </summary>
        Stack<int> callStack;

        /// <summary>
        /// Cursor for Read, independent of sourceMarker. -1 means no DATA has been located yet and
        /// the next Read searches from token 0; otherwise it is the index of the next data item or,
        /// when endOfData is set, the index from which to search for the next DATA statement.
        /// </summary>
        int restoreMarker;
        /// <summary>
        /// True when the current DATA statement is used up, or Restore(marker) asked for a fresh
        /// search, so the next Read must look for another Data token first.
        /// </summary>
        bool endOfData;

        public List<FatToken> FatTokens { get { return fatTokens; } }

        public Dictionary<string, int> Labels { get { return labels; } }

        /// <summary>
        /// True when no Gosub is pending, so a Return now would raise GosubStackEmpty.
        /// </summary>
        public bool IsGosubStackEmpty { get { return gosubStack.Count == 0; } }

        /// <summary>
        /// First problem found by the scan; it is set at most once, because the scan loop stops as
        /// soon as it is set. BasicError.None means the whole source was tokenized.
        /// </summary>
        BasicError error;

        public BasicError Error { get { return error; } }

        /// <summary>
        /// Index of the token most recently returned by GetToken, captured before sourceMarker
        /// advances; GetFatToken reads from here, so it keeps pointing at that token even after a
        /// Goto moves sourceMarker.
        /// </summary>
        public int TokenMarker { get; set; }

        /// <summary>
        /// Set only when GetToken returns an Identifier (its lowercased lexeme) or a Value (empty
        /// string); any other token leaves the previous content in place.
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Set together with Identifier: the literal for a Value token, a default-constructed Value
        /// for an Identifier, unchanged for anything else.
        /// </summary>
        public Value Value { get; set; }

        /// <summary>
        /// These five are copied from each token by GetToken. The scan in this class never assigns
        /// them on a FatToken, so after construction alone they carry the FatToken defaults.
        /// </summary>
        public int Scope { get; set; }
        public Block Block { get; set; }
        public int Jump { get; set; }
        public int JumpEnd { get; set; }
        public int JumpExitFunc { get; set; }

        /// <summary>
        /// Tokenizes code immediately; a scan error does not throw but is left in Error, with an
        /// Unknown token marking where scanning stopped.
        /// </summary>
        public Scanner(BasicInterpreter basicInterpreter, string code)
        {
            this.basicInterpreter = basicInterpreter;

            fatTokens = new List<FatToken>();
            labels = new Dictionary<string, int>();

            sourceMarker = 0;

            gosubStack = new Stack<int>();
            callStack = new Stack<int>();

            // With restoreMarker at -1 the first Read starts its search at token 0 whatever
            // endOfData holds.
            restoreMarker = -1;
            endOfData = true;

            error = BasicError.None;

            // worker fills fatTokens and labels and may set error; it runs before the EOPs are
            // appended, so the Unknown token from a failed scan comes before them.
            worker(code);

            // Two EOP tokens end the list. After GetToken has consumed the first, sourceMarker
            // points at the second, so GetScope, GetBlock, GetJump and the other lookahead getters
            // still index a real entry. For empty code the list is just these two tokens.
            fatTokens.Add(new FatToken() { Token = Token.EOP });
            fatTokens.Add(new FatToken() { Token = Token.EOP });
        }

        // -----------------------------------------------------------------------

        bool isEOL(int c)
        {
            // Only '\n' ends a line; '\r' counts as white space, so both LF and CRLF endings give
            // one EOL token per line.
            if (c == '\n') { return true; }
            return false;
        }

        bool isWhitespace(int c)
        {
            // '\n' is left out so the scan turns it into an EOL token instead of skipping it.
            if (c == ' ' || c == '\r' || c == '\t') { return true; }
            return false;
        }

        bool isNumeric(int c)
        {
            // ASCII digits only; other Unicode digits are not numeric here.
            if (c >= '0' && c <= '9') { return true; }
            return false;
        }

        bool isAlpha(int c)
        {
            // ASCII letters only. The underscore is tested separately by the scan, so it can start
            // and continue a name without being a letter here.
            if (
                (c >= 'A' && c <= 'Z') ||
                (c >= 'a' && c <= 'z')
                )
            {
                return true;
            }

            return false;
        }

        bool isDelimiter(int c)
        {
            // Each character listed becomes a one-character token, except the apostrophe, which
            // starts a comment running to the end of the line. '$' is absent because the scan
            // treats it as a type suffix or a hexadecimal prefix.
            switch (c)
            {
                case '\'':
                case '.':
                case ',':
                case '!':
                case '#':
                case ':':
                case ';':
                case '(':
                case ')':
                case '[':
                case ']':
                case '{':
                case '}': return true;
            }

            return false;
        }

        bool isOperator(int c)
        {
            // Candidates for the operator branch; '<' and '>' may combine with the next character
            // into two-character operators, and '?' maps to the Print token rather than to an
            // arithmetic one.
            switch (c)
            {
                case '+':
                case '-':
                case '*':
                case '/':
                case '\\':
                case '<':
                case '=':
                case '>':
                case '^':
                case '?': return true;
            }

            return false;
        }

        // -----------------------------------------------------------------------

        // Grab a token.
        public Token GetToken()
        {
            // Remember which index is being returned before sourceMarker moves past it;
            // GetFatToken relies on this.
            TokenMarker = sourceMarker;

            // Post-increment consumes the token. The list ends in EOP, EOP, so callers must stop
            // at EOP; a call after the second one runs past the end of the list.
            FatToken fatToken = fatTokens[sourceMarker++];

            Token token = fatToken.Token;

            // Only Identifier and Value update the Identifier and Value properties; keywords,
            // operators and delimiters carry their meaning in the token kind alone.
            switch (token)
            {
                case Token.Identifier:

                    Identifier = fatToken.Lexeme;
                    Value = new Value(); // Invalid
                    break;

                case Token.Value:

                    Identifier = "";
                    Value = fatToken.Value;
                    break;
            }

            // Copied for every kind of token, so these properties always describe the token just
            // returned.
            Scope = fatToken.Scope;
            Block = fatToken.Block;
            Jump = fatToken.Jump;
            JumpEnd = fatToken.JumpEnd;
            JumpExitFunc = fatToken.JumpExitFunc;

            return token;
        }

        /// <summary>
        /// Returns the token last handed out by GetToken, not the next one; the getters below peek
        /// ahead instead.
        /// </summary>
        public FatToken GetFatToken()
        {
            return fatTokens[TokenMarker];
        }

        /// <summary>
        /// This and the next several getters peek at the token GetToken would return next, without
        /// consuming it.
        /// </summary>
        public string GetNamespace()
        {
            return fatTokens[sourceMarker].Namespace;
        }

        public int GetScope()
        {
            return fatTokens[sourceMarker].Scope;
        }

        public Block GetBlock()
        {
            return fatTokens[sourceMarker].Block;
        }

        /// <summary>
        /// Jump and JumpEnd here peek at the next token; GetLastJump and GetLastJumpEnd below read
        /// the token just consumed instead.
        /// </summary>
        public int GetJump()
        {
            return fatTokens[sourceMarker].Jump;
        }

        public int GetJumpEnd()
        {
            return fatTokens[sourceMarker].JumpEnd;
        }

        /// <summary>
        /// index may be any token index, such as TokenMarker. The result is the number that opened
        /// the token's source line, carried over from earlier lines when a line has none, and 0
        /// before any numbered line.
        /// </summary>
        public int GetLineNumber(int index)
        {
            return fatTokens[index].LineNumber;
        }

        /// <summary>
        /// Column bookkeeping from the scan, restarted when each line's first token is about to be
        /// read.
        /// </summary>
        public int GetLinePosition(int index)
        {
            return fatTokens[index].LinePosition;
        }

        public int GetLastJump()
        {
            // Looks at the token just consumed, at sourceMarker - 1. Before any token has been
            // read, or right after Goto(0), there is none and -1 is returned.
            if (sourceMarker <= 0) { return -1; }

            return fatTokens[sourceMarker - 1].Jump;
        }

        public int GetLastJumpEnd()
        {
            // Same rule as GetLastJump, for JumpEnd, with the same -1 when nothing precedes
            // sourceMarker.
            if (sourceMarker <= 0) { return -1; }

            return fatTokens[sourceMarker - 1].JumpEnd;
        }

        public void Clean()
        {
            // Builds a new list without every EOL that directly follows another EOL, so blank
            // lines and comment lines leave a single line break, and records in newIndex where
            // each kept token moved.
            List<FatToken> cleaned = new List<FatToken>();

            int len = fatTokens.Count;

            int[] newIndex = new int[len];

            for (int i = 0; i < len; ++i)
            {
                // The first token is always kept, even if it is an EOL.
                if (i != 0)
                {
                    // Compares against the original list, not the cleaned one, so in a run Print,
                    // EOL, EOL, EOL, Identifier only the first EOL survives: the result is Print,
                    // EOL, Identifier, and newIndex maps 0, 1 and 4 to 0, 1 and 2.
                    if (fatTokens[i].Token == Token.EOL && fatTokens[i - 1].Token != Token.EOL)
                    {
                        // continue (fall thru)
                    }
                    else if (fatTokens[i].Token == Token.EOL)
                    {
                        // Dropped EOLs get no newIndex entry and keep 0; no label can point at
                        // one, because labels always index Identifier tokens.
                        continue;
                    }
                }

                newIndex[i] = cleaned.Count;
                cleaned.Add(fatTokens[i]);
            }

            // Only the token list and labels are adjusted. sourceMarker, TokenMarker,
            // restoreMarker and both stacks keep old indices, so Clean must run before any of them
            // has been set from the token list.
            fatTokens = cleaned;

            // Enumerates a copy of the key list, so rewriting values inside the loop never changes
            // the collection being enumerated.
            foreach (string key in new List<string>(labels.Keys))
            {
                labels[key] = newIndex[labels[key]];
            }
        }

        // -----------------------------------------------------------------------

        public void Goto(int marker)
        {
            // Moves execution to any token index, such as a value from Labels; nothing checks it,
            // and both stacks are left as they are.
            sourceMarker = marker;
        }

        public void Gosub(int marker)
        {
            // Checks before pushing, so the stack never exceeds GosubStackSize and an overflowing
            // GOSUB does not jump.
            if (gosubStack.Count == GosubStackSize) { throw new BasicException(BasicError.GosubStackOverflow); }

            // Saves the index of the token after whatever the caller has consumed so far; Return
            // resumes exactly there.
            gosubStack.Push(sourceMarker);

            sourceMarker = marker;
        }

        public void Return()
        {
            // An unmatched Return raises GosubStackEmpty and leaves sourceMarker unchanged.
            if (gosubStack.Count == 0) { throw new BasicException(BasicError.GosubStackEmpty); }

            sourceMarker = gosubStack.Pop();
        }

        public void Call(int marker)
        {
            // Same mechanism as Gosub, on the separate call stack and with its own limit.
            if (callStack.Count == CallStackSize) { throw new BasicException(BasicError.CallStackOverflow); }

            callStack.Push(sourceMarker);

            sourceMarker = marker;
        }

        public void EndFunction()
        {
            // EndFunction without a pending Call raises CallStackEmpty and leaves sourceMarker
            // unchanged.
            if (callStack.Count == 0) { throw new BasicException(BasicError.CallStackEmpty); }

            sourceMarker = callStack.Pop();
        }

        // -----------------------------------------------------------------------

        private int gotoNextDataToken(int marker)
        {
            Token token;
            FatToken fatToken;

            // Walks statement by statement, testing only each statement's first token. A Data
            // token ends the search and the index just past it, the first data item, is returned;
            // EOP raises OutOfData; anything else is skipped up to and including the next EOL or
            // Colon. A label's Colon starts a new statement, so 'start: DATA 1' is found.
            while (true)
            {
                fatToken = fatTokens[marker++];
                token = fatToken.Token;

                if (token == Token.Data) { break; }

                if (token == Token.EOP) { throw new BasicException(BasicError.OutOfData); }

                // If the tested token is itself an EOL or Colon this loop does nothing, so an
                // empty statement just moves the search on by one token.
                while (token != Token.EOL && token != Token.Colon)
                {
                    fatToken = fatTokens[marker++];
                    token = fatToken.Token;
                }
            }

            return marker;
        }

        public void Restore()
        {
            // Forgets any DATA position; the next Read searches from token 0 again. endOfData need
            // not change because Read tests restoreMarker == -1 first.
            restoreMarker = -1;
        }

        /// <summary>
        /// Makes the next Read start from the first DATA statement at or after marker, whether or
        /// not the current DATA statement still has items.
        /// </summary>
        public void Restore(int marker)
        {
            restoreMarker = marker;
            // Forces the search even if the previous DATA statement had items left; without it
            // Read would treat marker itself as the next data item.
            endOfData = true;
        }

        /// <summary>
        /// Returns the next DATA item as text, advancing restoreMarker past the item and its
        /// separator. For the tokens Data, 1, Comma, 2, EOL: the first call finds Data, returns the
        /// item 1 and stops on 2 with endOfData false; the second returns 2, sees EOL and sets
        /// endOfData; the third searches past that EOL for another Data and raises OutOfData if
        /// only EOP remains.
        /// </summary>
        public string Read()
        {
            if (restoreMarker == -1)
            {
                // First Read, or first after Restore(): find the first DATA in the program.
                restoreMarker = gotoNextDataToken(0);
                endOfData = false;
            }
            else if (endOfData)
            {
                // The previous statement is used up, or Restore(marker) asked for a new search:
                // continue from restoreMarker, which sits just past the last separator or at the
                // RESTORE target.
                restoreMarker = gotoNextDataToken(restoreMarker);
                endOfData = false;
            }

            // restoreMarker now indexes the item itself; it is advanced past the item here and
            // past the separator below.
            FatToken fatToken = fatTokens[restoreMarker++];

            Token token = fatToken.Token;

            // Each item must be a single literal token. An identifier, or a negative number
            // (scanned as Subtract followed by a Value), raises SyntaxError, and restoreMarker has
            // already moved past the offending token.
            if (token != Token.Value) { throw new BasicException(BasicError.SyntaxError); }

            Value value = fatToken.Value;

            // The separator is consumed too: a Comma keeps the statement open, EOL or Colon closes
            // it, and anything else, such as two literals in a row, is a SyntaxError.
            token = fatTokens[restoreMarker++].Token;

            if (token == Token.EOL || token == Token.Colon)
            {
                endOfData = true;
            }
            else if (token != Token.Comma)
            {
                throw new BasicException(BasicError.SyntaxError);
            }

            // Items go back as strings whatever their literal kind, so any numeric conversion is
            // left to the caller.
            return value.ToString();
        }

        // -----------------------------------------------------------------------

        private void worker(string code)
        {
            // sourceIndex always points one past the character in c, and sourceLength counts the
            // characters not yet read; the outer loop ends when that count reaches zero. Branches
            // that read one character beyond their token step back (sourceIndex--, sourceLength++)
            // so that character starts the next round.
            int sourceIndex = 0;
            int sourceLength = code.Length;

            int c = 0;
            int startIndex = 0;
            int endIndex = 0;
            string lexeme = "";

            Token token = Token.None;
            // Filled by the delimiter and operator switches; Token.None there is treated as an
            // error.
            Token deterministicToken = Token.None;

            // True while no token of the current line has been produced. Only then is a leading
            // number taken as the line's number and a name directly followed by ':' taken as a
            // label. It starts true, is set again by every EOL, apostrophe comment and REM, and is
            // cleared after the first token.
            bool labelLine = true;

            // Keeps its value across lines, so lines without a leading number inherit the last one
            // seen; tokens before any numbered line get 0.
            int lineNumber = 0;
            int linePosition = 1;
            int charPosition = 1;

            // Empty code never enters the loop, leaving only the two EOPs the constructor appends.
            while (sourceLength != 0)
            {
                // Skip white space
                while (true)
                {
                    c = code[sourceIndex++];
                    sourceLength--;
                    charPosition++;

                    // Space, tab and carriage return are skipped; a newline is not, so it falls
                    // through to the EOL branch.
                    if (!isWhitespace(c)) { break; }
                }

                // Check for line number
                if (labelLine)
                {
                    // The column count restarts when a line's first token is about to be read.
                    charPosition = 0;

                    // The leading number is not emitted as a token; it only sets lineNumber for
                    // every token that follows until another numbered line.
                    if (isNumeric(c))
                    {
                        startIndex = sourceIndex - 1;
                        linePosition = charPosition;

                        // This loop reads the digits and also the character after them, which is
                        // why the step back below is needed.
                        while (isNumeric(c))
                        {
                            c = code[sourceIndex++];
                            sourceLength--;
                        }

                        endIndex = sourceIndex - 1;

                        lexeme = code.Substring(startIndex, endIndex - startIndex);
                        lineNumber = Util.Int(lexeme);

                        // Step back so the character that ended the number is read again below, counted once.
                        sourceIndex--;
                        sourceLength++;
                        charPosition--;

                        // After the line number, skip white space
                        while (true)
                        {
                            c = code[sourceIndex++];
                            sourceLength--;
                            charPosition++;

                            if (!isWhitespace(c)) { break; }
                        }
                    }
                }

                // TERMINAL:GROUP{Numeric}:RULE{[0-9]+(\.[0-9]+)?} 

                if (isNumeric(c))
                {
                    // A digit that is not the line's leading number starts a numeric literal; '10
                    // 20' gives lineNumber 10 and then a Value token for 20.
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    while (isNumeric(c))
                    {
                        c = code[sourceIndex++];
                        sourceLength--;
                        charPosition++;
                    }

                    bool isFloat = false;

                    // Only one '.' is taken. The '.' is already consumed, and c is set by peeking
                    // at the next character without advancing, so the fraction loop reads that
                    // character properly. For 1.5 the lexeme ends up as 1.5 and the character
                    // after the 5 is left for the step back.
                    if (c == '.')
                    {
                        isFloat = true;
                        c = code[sourceIndex];

                        while (isNumeric(c))
                        {
                            c = code[sourceIndex++];
                            sourceLength--;
                            charPosition++;
                        }
                    }

                    endIndex = sourceIndex - 1;

                    lexeme = code.Substring(startIndex, endIndex - startIndex);

                    double number;

                    // Parsed with en-US rules, so '.' is the decimal separator on any machine
                    // culture. IsInt records only whether a '.' was seen: 3 is IsInt and 3.0 is
                    // not, while both hold the double 3.
                    if (double.TryParse(lexeme, NumberStyles.Float, new CultureInfo("en-US"), out number))
                    {
                        fatTokens.Add(new FatToken()
                        {
                            Token = Token.Value,
                            Lexeme = lexeme,
                            IsInt = !isFloat,
                            Value = new Value(number),
                            LineNumber = lineNumber,
                            LinePosition = linePosition
                        });
                    }
                    else
                    {
                        // The error ends scanning after this round, which then appends an Unknown
                        // token.
                        error = BasicError.IllegalQuantity;
                    }

                    // Gives back the character that ended the literal so it is scanned next; 2+3
                    // therefore yields Value, Add, Value.
                    sourceIndex--;
                    sourceLength++;
                    charPosition--;
                }

                // TERMINAL:GROUP{Alpha}:RULE{[_a-zA-Z][_a-zA-Z0-9]*[#$]?} 

                else if (isAlpha(c) || c == '_')
                {
                    // Names start with a letter or underscore and continue with letters, digits
                    // and underscores.
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    while (isAlpha(c) || isNumeric(c) || c == '_')
                    {
                        c = code[sourceIndex++];
                        sourceLength--;
                        charPosition++;
                    }

                    if (c == '#' || c == '$') // Type suffix stays part of the name.
                    {
                        // c already holds the suffix and sourceIndex points past it; the extra
                        // advance moves endIndex one further so the substring includes the suffix.
                        // For a$ followed by a space, the lexeme is a$ and the step back below
                        // lands on the space.
                        sourceIndex++;
                        sourceLength--;
                        charPosition++;
                    }

                    endIndex = sourceIndex - 1;

                    // Lowercasing makes keywords, identifiers and label names case-insensitive:
                    // PRINT, Print and print are one token, and Labels keys are lowercase.
                    lexeme = code.Substring(startIndex, endIndex - startIndex).ToLower();

                    // The whole lexeme, suffix included, must match a keyword exactly; print$ or
                    // remark become ordinary identifiers.
                    switch (lexeme)
                    {
                        // Commands

                        case "help":
                            token = Token.Help;
                            break;
                        case "credits":
                            token = Token.Credits;
                            break;
                        case "new":
                            token = Token.New;
                            break;
                        case "run":
                            token = Token.Run;
                            break;
                        case "debug":
                            token = Token.Debug;
                            break;

                        case "blitz":
                            token = Token.Blitz;
                            break;

                        case "list":
                            token = Token.List;
                            break;
                        case "more":
                            token = Token.More;
                            break;

                        case "scan":
                            token = Token.Scan;
                            break;

                        case "dir":
                            token = Token.Dir;
                            break;

                        case "home":
                            token = Token.Home;
                            break;
                        case "load":
                            token = Token.Load;
                            break;
                        case "save":
                            token = Token.Save;
                            break;

                        case "auto":
                            token = Token.Auto;
                            break;
                        case "delete":
                            token = Token.Delete;
                            break;
                        case "renumber":
                            token = Token.Renumber;
                            break;
                        case "edit":
                            token = Token.Edit;
                            break;

                        case "slow":
                            token = Token.Slow;
                            break;
                        case "fast":
                            token = Token.Fast;
                            break;
                        case "hard":
                            token = Token.Hard;
                            break;

                        case "reset":
                            token = Token.Reset;
                            break;

                        case "quit":
                            token = Token.Quit;
                            break;

                        case "rem":

                            // REM swallows the rest of the line: the loop stops after consuming
                            // the newline, which is emitted here as the line's EOL. The continue
                            // skips the step back and the labelLine reset below, so the newline
                            // isn't scanned twice and the next line may start with a number or
                            // label.
                            while (!isEOL(c))
                            {
                                c = code[sourceIndex++];
                                sourceLength--;
                                charPosition++;
                            }

                            labelLine = true;

                            fatTokens.Add(new FatToken()
                            {
                                Token = Token.EOL,
                                LineNumber = lineNumber,
                                LinePosition = linePosition
                            });
                            continue;

                        case "assert":
                            token = Token.Assert;
                            break;

                        case "breakpoint":
                            token = Token.Breakpoint;
                            break;

                        case "trace":
                            token = Token.Trace;
                            break;

                        case "on":
                            token = Token.On;
                            break;

                        case "off":
                            token = Token.Off;
                            break;

                        // Variables

                        case "const":
                            token = Token.Const;
                            break;

                        case "clr":
                            token = Token.Clr;
                            break;

                        case "let":
                            token = Token.Let;
                            break;
                        case "dim":
                            token = Token.Dim;
                            break;
                        case "redim":
                            token = Token.ReDim;
                            break;
                        case "preserve":
                            token = Token.Preserve;
                            break;
                        case "undim":
                            token = Token.UnDim;
                            break;

                        // Statements

                        case "goto":
                            token = Token.Goto;
                            break;

                        case "gosub":
                            token = Token.Gosub;
                            break;
                        case "return":
                            token = Token.Return;
                            break;

                        case "if":
                            token = Token.If;
                            break;
                        case "then":
                            token = Token.Then;
                            break;
                        case "else":
                            token = Token.Else;
                            break;

                        case "select":
                            token = Token.Select;
                            break;
                        case "case":
                            token = Token.Case;
                            break;

                        case "for":
                            token = Token.For;
                            break;
                        case "to":
                            token = Token.To;
                            break;
                        case "step":
                            token = Token.Step;
                            break;
                        case "next":
                            token = Token.Next;
                            break;

                        case "while":
                            token = Token.While;
                            break;
                        case "wend":
                            token = Token.Wend;
                            break;

                        case "do":
                            token = Token.Do;
                            break;
                        case "loop":
                            token = Token.Loop;
                            break;
                        case "until":
                            token = Token.Until;
                            break;

                        case "exit":
                            token = Token.Exit;
                            break;

                        case "restore":
                            token = Token.Restore;
                            break;
                        case "data":
                            // DATA only marks a statement; gotoNextDataToken finds this token at a
                            // statement start and Read consumes the literals after it.
                            token = Token.Data;
                            break;

                        case "beep":
                            token = Token.Beep;
                            break;
                        case "pause":
                            token = Token.Pause;
                            break;
                        case "randomize":
                            token = Token.Randomize;
                            break;

                        case "chain":
                            token = Token.Chain;
                            break;

                        case "end":
                            token = Token.End;
                            break;

                        case "function":
                            token = Token.Function;
                            break;
                        case "call":
                            token = Token.Call;
                            break;

                        // Screen operations

                        case "cls":
                            token = Token.Cls;
                            break;
                        case "locate":
                            token = Token.Locate;
                            break;

                        // Console operations

                        case "input":
                            token = Token.Input;
                            break;
                        case "print":
                            token = Token.Print;
                            break;

                        case "tab":
                            token = Token.Tab;
                            break;
                        case "spc":
                            token = Token.Spc;
                            break;
                        case "wordwrap":
                            token = Token.WordWrap;
                            break;

                        case "waitkey":
                            token = Token.WaitKey;
                            break;

                        // File operations

                        case "open":
                            token = Token.Open;
                            break;
                        case "append":
                            token = Token.Append;
                            break;
                        case "binary":
                            token = Token.Binary;
                            break;
                        case "as":
                            token = Token.As;
                            break;

                        case "seek":
                            token = Token.Seek;
                            break;
                        case "get":
                            token = Token.Get;
                            break;
                        case "put":
                            token = Token.Put;
                            break;

                        case "read":
                            token = Token.Read;
                            break;
                        case "write":
                            token = Token.Write;
                            break;

                        case "close":
                            token = Token.Close;
                            break;

                        case "file":
                            token = Token.File;
                            break;

                        case "move":
                            token = Token.Move;
                            break;
                        case "copy":
                            token = Token.Copy;
                            break;

                        case "chdir":
                            token = Token.ChDir;
                            break;
                        case "mkdir":
                            token = Token.MkDir;
                            break;
                        case "rmdir":
                            token = Token.RmDir;
                            break;

                        // Array Operations
                        case "array":
                            token = Token.Array;
                            break;
                        case "clear":
                            token = Token.Clear;
                            break;
                        case "fill":
                            token = Token.Fill;
                            break;
                        case "insert":
                            token = Token.Insert;
                            break;
                        case "reverse":
                            token = Token.Reverse;
                            break;
                        case "shuffle":
                            token = Token.Shuffle;
                            break;
                        case "sort":
                            token = Token.Sort;
                            break;

                        // DB Operations
                        case "db":
                            token = Token.DB;
                            break;
                        case "scalar":
                            token = Token.Scalar;
                            break;
                        case "query":
                            token = Token.Query;
                            break;

                        // AI/GPT3

                        case "chat":
                            token = Token.Chat;
                            break;
                        case "chatbot":
                            token = Token.Chatbot;
                            break;
                        case "instruct":
                            token = Token.Instruct;
                            break;
                        case "example":
                            token = Token.Example;
                            break;
                        case "output":
                            token = Token.Output;
                            break;
                        case "response":
                            token = Token.Response;
                            break;
                        case "code":
                            token = Token.Code;
                            break;

                        // Error handling

                        case "trap":
                            token = Token.Trap;
                            break;
                        case "resume":
                            token = Token.Resume;
                            break;

                        // Graphic operations

                        // Render

                        case "screen":
                            token = Token.Screen;
                            break;

                        case "border":
                            token = Token.Border;
                            break;

                        case "background":
                            token = Token.Background;
                            break;

                        case "ink":
                            token = Token.Ink;
                            break;

                        case "highlight":
                            token = Token.Highlight;
                            break;

                        case "blink":
                            token = Token.Blink;
                            break;

                        case "bold":
                            token = Token.Bold;
                            break;

                        case "underline":
                            token = Token.Underline;
                            break;

                        case "mode":
                            token = Token.Mode;
                            break;

                        case "palette":
                            token = Token.Palette;
                            break;

                        case "custom":
                            token = Token.Custom;
                            break;

                        case "shift":
                            token = Token.Shift;
                            break;

                        case "roll":
                            token = Token.Roll;
                            break;

                        case "scroll":
                            token = Token.Scroll;
                            break;

                        // Screen

                        case "window":
                            token = Token.Window;
                            break;

                        // Flip mode

                        case "single":
                            token = Token.Single;
                            break;
                        case "double":
                            token = Token.Double;
                            break;
                        case "swap":
                            token = Token.Swap;
                            break;

                        // Buffer

                        case "buffer":
                            token = Token.Buffer;
                            break;
                        case "buffers":
                            token = Token.Buffers;
                            break;
                        case "clip":
                            token = Token.Clip;
                            break;

                        // Pixel mode

                        case "pixel":
                            token = Token.Pixel;
                            break;

                        case "operator":
                            token = Token.Operator;
                            break;

                        case "mask":
                            token = Token.Mask;
                            break;

                        case "pixels":
                            token = Token.Pixels;
                            break;

                        case "poke":
                            token = Token.Poke;
                            break;

                        // Primitives

                        case "plot":
                            token = Token.Plot;
                            break;

                        case "hline":
                            token = Token.HLine;
                            break;
                        case "vline":
                            token = Token.VLine;
                            break;
                        case "line":
                            token = Token.Line;
                            break;
                        case "stipple":
                            token = Token.Stipple;
                            break;

                        case "radial":
                            token = Token.Radial;
                            break;

                        case "smooth":
                            token = Token.Smooth;
                            break;

                        case "strip":
                            token = Token.Strip;
                            break;

                        case "rect":
                            token = Token.Rect;
                            break;

                        case "poly":
                            token = Token.Poly;
                            break;

                        case "circle":
                            token = Token.Circle;
                            break;
                        case "ellipse":
                            token = Token.Ellipse;
                            break;

                        case "bezier":
                            token = Token.Bezier;
                            break;
                        case "curve":
                            token = Token.Curve;
                            break;

                        case "flood":
                            token = Token.Flood;
                            break;

                        // Textures

                        case "paste":
                            token = Token.Paste;
                            break;

                        case "text":
                            token = Token.Text;
                            break;

                        case "stamp":
                            token = Token.Stamp;
                            break;
                        case "center":
                            token = Token.Center;
                            break;
                        case "align":
                            token = Token.Align;
                            break;

                        case "blit":
                            token = Token.Blit;
                            break;

                        // Transforms

                        case "translate":
                            token = Token.Translate;
                            break;
                        case "scale":
                            token = Token.Scale;
                            break;
                        case "rotate":
                            token = Token.Rotate;
                            break;
                        case "shear":
                            token = Token.Shear;
                            break;
                        case "frustum":
                            token = Token.Frustum;
                            break;

                        case "copper":
                            token = Token.Copper;
                            break;

                        // Filters

                        case "apply":
                            token = Token.Apply;
                            break;
                        case "filter":
                            token = Token.Filter;
                            break;

                        // Tiles

                        case "tile":
                            token = Token.Tile;
                            break;
                        case "tiles":
                            token = Token.Tiles;
                            break;
                        case "tileset":
                            token = Token.TileSet;
                            break;
                        case "tilesets":
                            token = Token.TileSets;
                            break;
                        case "tilemap":
                            token = Token.TileMap;
                            break;
                        case "tilemaps":
                            token = Token.TileMaps;
                            break;

                        // Fonts

                        case "font":
                            token = Token.Font;
                            break;
                        case "fonts":
                            token = Token.Fonts;
                            break;

                        // Bitmap

                        case "bitmap":
                            token = Token.Bitmap;
                            break;
                        case "bitmaps":
                            token = Token.Bitmaps;
                            break;

                        case "pattern":
                            token = Token.Pattern;
                            break;
                        case "patterns":
                            token = Token.Patterns;
                            break;

                        // Layers

                        case "layer":
                            token = Token.Layer;
                            break;
                        case "layers":
                            token = Token.Layers;
                            break;

                        // Sprites

                        case "sprite":
                            token = Token.Sprite;
                            break;
                        case "sprites":
                            token = Token.Sprites;
                            break;

                        // Audio

                        case "sound":
                            token = Token.Sound;
                            break;
                        case "sounds":
                            token = Token.Sounds;
                            break;

                        case "voice":
                            token = Token.Voice;
                            break;
                        case "voices":
                            token = Token.Voices;
                            break;

                        case "all":
                            token = Token.All;
                            break;

                        // Render

                        case "target":
                            token = Token.Target;
                            break;

                        case "map":
                            token = Token.Map;
                            break;
                        case "set":
                            token = Token.Set;
                            break;
                        case "use":
                            token = Token.Use;
                            break;

                        case "show":
                            token = Token.Show;
                            break;
                        case "hide":
                            token = Token.Hide;
                            break;

                        case "priority":
                            token = Token.Priority;
                            break;

                        case "fit":
                            token = Token.Fit;
                            break;
                        case "stretch":
                            token = Token.Stretch;
                            break;

                        case "anchor":
                            token = Token.Anchor;
                            break;

                        case "xysize":
                            token = Token.XYSize;
                            break;
                        case "xystep":
                            token = Token.XYStep;
                            break;

                        case "relative":
                            token = Token.Relative;
                            break;
                        case "tint":
                            token = Token.Tint;
                            break;
                        case "flip":
                            token = Token.Flip;
                            break;
                        case "mirror":
                            token = Token.Mirror;
                            break;
                        case "collision":
                            token = Token.Collision;
                            break;

                        case "play":
                            token = Token.Play;
                            break;
                        case "stop":
                            token = Token.Stop;
                            break;
                        case "say":
                            token = Token.Say;
                            break;
                        case "free":
                            token = Token.Free;
                            break;

                        case "texture":
                            token = Token.Texture;
                            break;

                        // Snapshot

                        case "image":
                            token = Token.Image;
                            break;
                        case "sheet":
                            token = Token.Sheet;
                            break;

                        case "rescale":
                            token = Token.Rescale;
                            break;

                        // Direction

                        case "up":
                            token = Token.Up;
                            break;
                        case "down":
                            token = Token.Down;
                            break;
                        case "left":
                            token = Token.Left;
                            break;
                        case "right":
                            token = Token.Right;
                            break;

                        case "speed":
                            token = Token.Speed;
                            break;
                        case "volume":
                            token = Token.Volume;
                            break;
                        case "async":
                            token = Token.Async;
                            break;

                        // Logic

                        case "not":
                            // Logical operators exist only in these word forms; isOperator has no
                            // symbol for them.
                            token = Token.Not;
                            break;
                        case "and":
                            token = Token.And;
                            break;
                        case "or":
                            token = Token.Or;
                            break;
                        case "xor":
                            token = Token.Xor;
                            break;

                        // Arithmetic

                        case "mod":
                            // MOD has no symbol form; '\\' scans as integer division, not modulus.
                            token = Token.Modulus;
                            break;

                        // Bit Twiddling

                        case "shl":
                            // Shifts exist only as the words SHL and SHR.
                            token = Token.ShiftLeft;
                            break;
                        case "shr":
                            token = Token.ShiftRight;
                            break;

                        default:

                            // Identifier
                            token = Token.Identifier;

                            // A label is a name forming the line's first token, after any leading
                            // number, immediately followed by ':'; 'start:' qualifies, while
                            // 'start :' and 'a$:' do not, since c must be the colon itself.
                            // Keywords never reach this test.
                            if (labelLine && c == ':')
                            {
                                if (labels.ContainsKey(lexeme))
                                {
                                    // A repeated label records DuplicateLabel and falls through to
                                    // add the Identifier normally; the error check below then
                                    // appends Unknown and ends the scan.
                                    error = BasicError.DuplicateLabel;
                                }
                                else
                                {
                                    // Records the index the Identifier is about to take, so
                                    // Goto(Labels[name]) resumes at the label token itself,
                                    // followed by its Colon.
                                    labels.Add(lexeme, fatTokens.Count);

                                    // Cleared here because the continue below skips the reset at
                                    // the end of the loop.
                                    labelLine = false;

                                    fatTokens.Add(new FatToken()
                                    {
                                        Token = token,
                                        Lexeme = lexeme,
                                        LineNumber = lineNumber,
                                        LinePosition = linePosition
                                    });

                                    // The ':' was consumed as the character ending the name, so
                                    // the Colon is emitted directly and the continue skips the
                                    // step back.
                                    fatTokens.Add(new FatToken()
                                    {
                                        Token = Token.Colon,
                                        Lexeme = ":",
                                        LineNumber = lineNumber,
                                        LinePosition = linePosition
                                    });

                                    continue;
                                }
                            }
                            break;
                    }

                    fatTokens.Add(new FatToken()
                    {
                        Token = token,
                        Lexeme = lexeme,
                        LineNumber = lineNumber,
                        LinePosition = linePosition
                    });

                    // Step back so the character that ended the name, or after a suffix the one
                    // following it, is scanned next.
                    sourceIndex--;
                    sourceLength++;
                    charPosition--;
                }

                // TERMINAL:GROUP{String}:RULE{["][^"]*["]}

                else if (c == '"') // Strings must be terminated, no quote -> no string
                {
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    // The opening quote is already consumed; this reads the first character of the
                    // body. Newlines do not end a string, so a string may span lines.
                    c = code[sourceIndex++];
                    sourceLength--;
                    charPosition++;

                    while (c != '"' && c != '\0')
                    {
                        // Running out of source before a closing quote records
                        // ClosingQuoteExpected. There is no escape for a quote: the first '"'
                        // after the opening one always closes the string.
                        if (sourceLength == 0)
                        {
                            error = BasicError.ClosingQuoteExpected;
                            break;
                        }

                        c = code[sourceIndex++];
                        sourceLength--;
                        charPosition++;
                    }

                    // Errors from earlier rounds have already ended the loop, so error can only
                    // have been set by the loop just above.
                    if (error == BasicError.None)
                    {
                        endIndex = sourceIndex - 1;

                        lexeme = code.Substring(startIndex, endIndex - startIndex + 1); // Include the quotes

                        // c may also be '\0' here, which ends the loop without closing the string
                        // and is reported below. The closing quote is consumed with the string, so
                        // this branch needs no step back.
                        if (c == '"')
                        {
                            // Strips one character from each end. For lexeme "\"ab\"", unquoted is ab, and
                            // for "\"\"", unquoted is the empty string.
                            string unquoted = lexeme.Substring(1, lexeme.Length - 2);

                            fatTokens.Add(new FatToken()
                            {
                                Token = Token.Value,
                                Lexeme = lexeme,
                                Value = new Value(unquoted),
                                LineNumber = lineNumber,
                                LinePosition = linePosition
                            });
                        }
                        else
                        {
                            error = BasicError.ClosingQuoteExpected;
                        }
                    }
                }

                // TERMINAL:GROUP{HexNumber}:RULE{[$][0-9A-Fa-f]+} 

                else if (c == '$')
                {
                    // Reached only when '$' does not directly follow a name, since the name branch
                    // absorbs a suffix '$'. Digits of either case are accepted, so $ff and $FF
                    // both read as 255.
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    c = code[sourceIndex++];
                    sourceLength--;
                    charPosition++;

                    // The loop also reads the first non-hex character, which the step back after a
                    // successful parse returns.
                    while (isNumeric(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))
                    {
                        c = code[sourceIndex++];
                        sourceLength--;
                        charPosition++;
                    }

                    endIndex = sourceIndex - 1;

                    lexeme = code.Substring(startIndex, endIndex - startIndex);

                    string hexString = lexeme.Substring(1);

                    // A bare '$' with no hex digits is InvalidHexData.
                    if (hexString != "")
                    {
                        int i;

                        // int.TryParse with HexNumber reads the digits as a 32-bit pattern:
                        // $7FFFFFFF is 2147483647, $FFFFFFFF is -1, and more than eight
                        // significant digits fail with InvalidHexData. The result is stored as a
                        // double like every other number.
                        if (int.TryParse(hexString, NumberStyles.HexNumber, new CultureInfo("en-US"), out i))
                        {
                            fatTokens.Add(new FatToken()
                            {
                                Token = Token.Value,
                                Lexeme = lexeme,
                                Value = new Value((double)i),
                                LineNumber = lineNumber,
                                LinePosition = linePosition
                            });

                            // Step back only on success; on failure the scan ends after this round
                            // anyway.
                            sourceIndex--;
                            sourceLength++;
                            charPosition--;
                        }
                        else
                        {
                            error = BasicError.InvalidHexData;
                        }
                    }
                    else
                    {
                        error = BasicError.InvalidHexData;
                    }
                }

                // TERMINAL:GROUP{Delimiter}:RULE{['.,!#:;()\[\]{}]}

                else if (isDelimiter(c))
                {
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    switch (c)
                    {
                        case '\'':

                            // An apostrophe comments out the rest of the line like REM, producing
                            // one EOL token and continuing without a step back.
                            while (!isEOL(c))
                            {
                                c = code[sourceIndex++];
                                sourceLength--;
                                charPosition++;
                            }

                            labelLine = true;

                            fatTokens.Add(new FatToken()
                            {
                                Token = Token.EOL,
                                LineNumber = lineNumber,
                                LinePosition = linePosition
                            });

                            continue;

                        case '.':
                            // Single-character tokens read nothing beyond themselves, so this
                            // branch has no step back.
                            lexeme = ".";
                            deterministicToken = Token.Period;
                            break;

                        case ',':
                            lexeme = ",";
                            deterministicToken = Token.Comma;
                            break;

                        case '!':
                            lexeme = "!";
                            deterministicToken = Token.Bang;
                            break;

                        case '#':
                            lexeme = "#";
                            deterministicToken = Token.Hash;
                            break;

                        case ':':
                            // A mid-line ':' separates statements; because labelLine is cleared
                            // after the first token, a name after it is never a label.
                            lexeme = ":";
                            deterministicToken = Token.Colon;
                            break;

                        case ';':
                            lexeme = ";";
                            deterministicToken = Token.Semicolon;
                            break;

                        case '(':
                            lexeme = "(";
                            deterministicToken = Token.OpenParen;
                            break;

                        case ')':
                            lexeme = ")";
                            deterministicToken = Token.CloseParen;
                            break;

                        case '[':
                            // Square brackets map to OpenBrace and CloseBrace, curly braces to
                            // OpenCurlyBrace and CloseCurlyBrace.
                            lexeme = "[";
                            deterministicToken = Token.OpenBrace;
                            break;

                        case ']':
                            lexeme = "]";
                            deterministicToken = Token.CloseBrace;
                            break;

                        case '{':
                            lexeme = "{";
                            deterministicToken = Token.OpenCurlyBrace;
                            break;

                        case '}':
                            lexeme = "}";
                            deterministicToken = Token.CloseCurlyBrace;
                            break;

                        default:
                            deterministicToken = Token.None;
                            break;
                    }

                    if (deterministicToken != Token.None)
                    {
                        fatTokens.Add(new FatToken()
                        {
                            Token = deterministicToken,
                            Lexeme = lexeme,
                            LineNumber = lineNumber,
                            LinePosition = linePosition
                        });
                    }
                    else
                    {
                        error = BasicError.InvalidDelimiter;
                    }
                }

                // TERMINAL:GROUP{Operator}:RULE{[+\-*/\\<=>^?]} // = <> <= >= ..

                else if (isOperator(c))
                {
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    switch (c)
                    {
                        case '+': lexeme = "+"; deterministicToken = Token.Add; break;
                        case '-': lexeme = "-"; deterministicToken = Token.Subtract; break;
                        case '*': lexeme = "*"; deterministicToken = Token.Multiply; break;
                        case '/': lexeme = "/"; deterministicToken = Token.Divide; break;
                        case '\\': lexeme = "\\"; deterministicToken = Token.IntegerDivide; break;
                        case '<':
                            // Looks one character ahead without consuming it, advancing only when
                            // it completes <= or <>; so a<b yields Less and a<=b a single
                            // LessEqual. Reversed spellings such as => scan as two tokens, Equal
                            // then Greater.
                            if (code[sourceIndex] == '=')
                            {
                                lexeme = "<=";
                                deterministicToken = Token.LessEqual;
                                sourceIndex++;
                                sourceLength--;
                                charPosition++;
                            }
                            else if (code[sourceIndex] == '>')
                            {
                                lexeme = "<>";
                                deterministicToken = Token.NotEqual;
                                sourceIndex++;
                                sourceLength--;
                                charPosition++;
                            }
                            else
                            {
                                lexeme = "<";
                                deterministicToken = Token.Less;
                            }
                            break;
                        case '=': lexeme = "="; deterministicToken = Token.Equal; break;
                        case '>':
                            if (code[sourceIndex] == '=')
                            {
                                lexeme = ">=";
                                deterministicToken = Token.GreaterEqual;
                                sourceIndex++;
                                sourceLength--;
                                charPosition++;
                            }
                            else
                            {
                                lexeme = ">";
                                deterministicToken = Token.Greater;
                            }
                            break;
                        case '^': lexeme = "^"; deterministicToken = Token.Power; break;
                        // '?' is shorthand for PRINT and produces the same Print token, keeping
                        // '?' as its lexeme.
                        case '?': lexeme = "?"; deterministicToken = Token.Print; break;

                        default:
                            deterministicToken = Token.None;
                            break;
                    }

                    if (deterministicToken != Token.None)
                    {
                        fatTokens.Add(new FatToken()
                        {
                            Token = deterministicToken,
                            Lexeme = lexeme,
                            LineNumber = lineNumber,
                            LinePosition = linePosition
                        });
                    }
                    else
                    {
                        error = BasicError.InvalidOperator;
                    }
                }
                // EOL
                else if (isEOL(c))
                {
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;

                    // EOL tokens carry no lexeme.
                    fatTokens.Add(new FatToken()
                    {
                        Token = Token.EOL,
                        LineNumber = lineNumber,
                        LinePosition = linePosition
                    });

                    // The next line may again begin with a number or a label; the continue
                    // bypasses the reset at the bottom.
                    labelLine = true;

                    continue;
                }
                else
                {
                    // Any other character, such as '@', '%' or '&', produces no token and no
                    // error, so it is skipped silently.
                    startIndex = sourceIndex - 1;
                    linePosition = charPosition;
                }

                if (error != BasicError.None)
                {
                    // Every error branch ends up here: an Unknown token marks the position and the
                    // loop stops, so the list ends Unknown, EOP, EOP and the constructor returns
                    // normally with Error set.
                    fatTokens.Add(new FatToken()
                    {
                        Token = Token.Unknown,
                        LineNumber = lineNumber,
                        LinePosition = linePosition
                    });

                    break;
                }

                // Any token other than an EOL clears labelLine, so a leading number or label is
                // only recognized before the line's first token.
                labelLine = false;
            }
        }

        // -----------------------------------------------------------------------

        public List<string> GetScannerResults()
        {
            // Builds a printable listing with one string for every token except EOP.
            List<string> results = new List<string>();

            string result = "";
            int sequence = 0;

            foreach (FatToken fatToken in fatTokens)
            {
                Token token = fatToken.Token;

                result = "";

                if (token == Token.Identifier)
                {
                    // Identifiers show their lowercased lexeme, as in Identifier: count.
                    result += string.Format("{0}: {1}", token, fatToken.Lexeme);
                }
                else if (token == Token.Value)
                {
                    // Real values print bare; values of any other type are wrapped in double
                    // quotes.
                    if (fatToken.Value.Type == ValueType.Real)
                    {
                        result = string.Format("{0}", fatToken.Value);
                    }
                    else
                    {
                        result = string.Format("\"{0}\"", fatToken.Value);
                    }
                }
                else
                {
                    // Every other token prints as the name of its Token member.
                    result = string.Format("{0}", token);
                }

                // Both EOP entries are left out by comparing the text to the EOP name; a string
                // literal reading EOP stays in because it carries quotes. Skipped tokens do not
                // advance sequence.
                if (result != Token.EOP.ToString())
                {
                    // For the first listed token, an identifier x with LineNumber 10 and
                    // LinePosition 3 shows as '00000 -- 00010 @   3: Identifier: x'; D5 pads to
                    // five digits and {2,3} right-aligns the position in three columns.
                    results.Add(string.Format("{0:D5} -- {1:D5} @ {2,3}: {3}", sequence, fatToken.LineNumber, fatToken.LinePosition, result));

                    sequence++;
                }
            }

            return results;
        }
    }
}
