/*
 * Resolves control flow for a tokenized BASIC-style program by walking the scanner's token list
 * twice and writing jump targets, loop depth and function membership back into the tokens. The
 * first pass pairs IF/ELSE/END IF, SELECT/CASE/END SELECT, WHILE/WEND, DO/LOOP and FOR/NEXT. It
 * does this with a stack of open block kinds and a parallel stack of token indexes, and throws on
 * a mismatched or unclosed block. The second pass records each FUNCTION's body start and parameter
 * list, and tags its tokens with the function name and the index of its END token. Both passes run
 * from the constructor and rewind the cursor afterwards, so the public reading methods start again
 * from the first token. GetParserResults formats the annotated tokens and the label table as text.
 */
using System.Collections.Generic;
using System;

namespace BrivoZo.Liquid
{

    #region FunctionInfo

    /// <summary>
    /// One user function found by the second pass.
    /// </summary>
    public struct FunctionInfo
    {

        /// <summary>
        /// Index of the first token after the header's EOL or colon, where the body starts.
        /// </summary>
        public int   Marker    { get; set; }

        /// <summary>
        /// Parameter names, lowercased and joined by commas, for example "x,y".
        /// </summary>
        public string Arguments { get; set; }

    }

    #endregion

    /// <summary>
    /// Annotates the scanner's tokens in place from its constructor; the reading methods keep a
    /// cursor plus the current and previous token, and move only forward through the list.
    /// </summary>
    public class Parser
    {

        #region Member Variables

        /// <summary>
        /// Consulted only to reject a function name that the interpreter already reports as in use.
        /// </summary>
        private BasicInterpreter       basicInterpreter;

        /// <summary>
        /// Its TokenMarker is set to each token's index as it is read, and to an unclosed block's
        /// opening token before that error is thrown.
        /// </summary>
        private Scanner                scanner;

        /// <summary>
        /// Token list taken from the scanner; both passes write scope, block, jump and function
        /// data into its entries by index.
        /// </summary>
        private List<FatToken>         fatTokens;

        /// <summary>
        /// Label table from the scanner, used here only for the report.
        /// </summary>
        private Dictionary<string,int> labels;

        /// <summary>
        /// Index of the next token to read; the current token sits at sourceMarker - 1, which the
        /// passes use as the index of the keyword just read.
        /// </summary>
        private int                    sourceMarker;

        /// <summary>
        /// Kept so GetNextToken can detect two EOP tokens in a row.
        /// </summary>
        private Token                  prevToken;

        private Token                  currToken;

        /// <summary>
        /// Lexeme of the last identifier read; set to empty when a value token is read and left
        /// unchanged by other tokens.
        /// </summary>
        private string                 identifier;

        /// <summary>
        /// Value of the last value token read; cleared when an identifier is read.
        /// </summary>
        private Value                  value;

        /// <summary>
        /// True only during pass one, when GetToken stamps each token with loop data; pass two
        /// clears it so that data is not overwritten.
        /// </summary>
        private bool                   countBlocks;

        /// <summary>
        /// Kinds of the blocks open at the current point, innermost on top; every push here is
        /// matched by a push on jumps.
        /// </summary>
        private Stack<Block>           blocks;

        /// <summary>
        /// Stamped into every token read during pass one and only ever set to 0, so a token has no
        /// jump until a backFill sets one.
        /// </summary>
        private int                    jump;

        private int                    jumpEnd;

        /// <summary>
        /// Token indexes parallel to blocks: the opening keyword, or for IF and SELECT the latest
        /// ELSE or CASE, whose Jump is filled when the next branch or the end is found.
        /// </summary>
        private Stack<int>             jumps;

        /// <summary>
        /// Open loop kinds only; its Count is the nesting depth written as each token's Scope.
        /// </summary>
        private Stack<Block>           loops;

        /// <summary>
        /// Keyed by lowercased function name and filled by pass two.
        /// </summary>
        private Dictionary<string, FunctionInfo> functions;

        private BasicError             error;

        #endregion

        #region Public Functions

        public Dictionary < string, FunctionInfo > Functions
        {
            get
            {
                return functions;
            }
        }

        public BasicError Error
        {

            get
            {

                return error;

            }

        }

        /// <summary>
        /// Runs both passes immediately, so construction throws BasicException for any block or
        /// function structure error.
        /// </summary>
        public Parser( BasicInterpreter basicInterpreter, 
                          Scanner scanner )
        {

            this.basicInterpreter = basicInterpreter;

            this.scanner = scanner;

            this.fatTokens = scanner.FatTokens;

            this.labels = scanner.Labels;

            sourceMarker = 0;

            prevToken = Token.None;

            currToken = Token.None;

            countBlocks = false;

            blocks      = new Stack < Block > (  );

            jump        = 0;

            jumpEnd     = 0;

            jumps       = new Stack < int > (  );

            loops       = new Stack < Block > (  );

            functions   = new Dictionary < string, FunctionInfo > (  );

            error       = BasicError.None;

            passOne();

            passTwo();

        }

        /// <summary>
        /// Reads the token at the cursor and advances. During pass one it also records the loop
        /// depth, the innermost loop kind (None outside loops) and the zero jump fields, which is
        /// how body tokens get their Scope and Block.
        /// </summary>
        public Token GetToken()
        {

            // Set before advancing, so the marker holds the index of the token returned.
            scanner.TokenMarker = sourceMarker;

            FatToken fatToken = fatTokens[sourceMarker++];

            Token    token    = fatToken.Token;

            switch ( token )
            {

                case Token.Identifier:

                    identifier = fatToken.Lexeme;

                    value = default( Value );

                break;

                case Token.Value:

                    identifier = "";

                    value = fatToken.Value;

                break;

            }

            if ( countBlocks )
            {

                fatToken.Scope   = loops.Count;

                fatToken.Block   = ( loops.Count > 0 ) ? loops.Peek() : Block.None;

                fatToken.Jump    = jump;

                fatToken.JumpEnd = jumpEnd;

                // Stored at sourceMarker - 1 because the cursor has already moved past this token.
                fatTokens[ sourceMarker - 1 ] = fatToken;

            }

            return token;

        }

        /// <summary>
        /// Two consecutive EOP tokens are reported as UnexpectedEndOfProgram, so a read that goes
        /// on after reaching EOP and meets EOP again stops here.
        /// </summary>
        public Token GetNextToken()
        {

            prevToken = currToken;

            currToken = GetToken();

            if ( currToken == Token.EOP  &&
                 prevToken == Token.EOP )
            {

                throw new BasicException( BasicError.UnexpectedEndOfProgram );

            }

            return currToken;

        }

        /// <summary>
        /// Refers to the token at sourceMarker, the next one to be read, not currToken at
        /// sourceMarker - 1.
        /// </summary>
        public int GetLineNumber()
        {

            return fatTokens[ sourceMarker ].LineNumber;

        }

        public int GetLinePosition()
        {

            return fatTokens[ sourceMarker ].LinePosition;

        }

        /// <summary>
        /// Checks currToken only and does not advance; callers call GetNextToken themselves before
        /// and after.
        /// </summary>
        public void Match( Token token )
        {

            if ( currToken != token )
            {

                throw new BasicException( BasicError.SyntaxError );

            }

        }

        /// <summary>
        /// A colon separates statements on one line, so statement-level scans stop at either token.
        /// </summary>
        public bool IsEOL()
        {

            return ( ( currToken == Token.EOL ) ||
                     ( currToken == Token.Colon ) );

        }

        /// <summary>
        /// Returns at once if currToken already matches; otherwise leaves currToken on the first
        /// matching token.
        /// </summary>
        public void ReadUntil( Token token )
        {

            while ( currToken != token )
            {

                GetNextToken();

            }

        }

        /// <summary>
        /// Leaves currToken on the EOL or colon, so sourceMarker then indexes the first token of
        /// the next statement.
        /// </summary>
        public void ReadUntilEOL()
        {

            while ( IsEOL() == false )
            {

                GetNextToken();

            }

        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Each backFill overload reads the token at index, changes only the fields it names, and
        /// stores it back at the same index.
        /// </summary>
        private void backFill( int index, int jump )
        {

            FatToken fatToken = fatTokens[ index ];

            fatToken.Jump = jump;

            fatTokens[ index ] = fatToken;

        }

        private void backFill( int index, int jump, int jumpEnd )
        {

            FatToken fatToken = fatTokens[ index ];

            fatToken.Jump    = jump;

            fatToken.JumpEnd = jumpEnd;

            fatTokens[ index ] = fatToken;

        }

        private void backFill( int index, int scope, Block block )
        {

            FatToken fatToken = fatTokens[ index ];

            fatToken.Scope = scope;

            fatToken.Block = block;

            fatTokens[ index ] = fatToken;

        }

        /// <summary>
        /// Covers startIndex up to but not including endIndex, and skips any token whose JumpEnd is
        /// already nonzero.
        /// </summary>
        private void backFillRange( int startIndex, int endIndex, int jumpEnd )
        {

            for ( int i = startIndex; i < endIndex; i++ )
            {

                FatToken fatToken = fatTokens[ i ];

                if ( fatToken.JumpEnd == 0 )
                {
                    
                    fatToken.JumpEnd = jumpEnd;

                    fatTokens[ i ] = fatToken;

                }

            }

        }

        /// <summary>
        /// Walks the program one statement at a time. For IF, Jump chains IF to ELSE to END; for
        /// SELECT it chains SELECT to each CASE to END. For loops, the opener's Jump is the closer
        /// and its JumpEnd the token after the closing statement, while the closer's Jump is the
        /// opener.
        /// </summary>
        private void passOne()
        {

            countBlocks = true;

            jump        = 0;

            jumpEnd     = 0;

            while ( true )
            {

                // Index of the statement's first token; loop closers use it as the token that
                // jumps back to the loop start.
                int markBegin = sourceMarker;

                GetNextToken();

                // THEN followed directly by EOL or a colon opens a block IF. For a single-line IF,
                // another IF after THEN is examined the same way; any other token falls through to
                // the chain below, so for example a WHILE after THEN still opens a loop.
                while ( currToken == Token.If )
                {

                    // Index of the IF token itself, since GetNextToken has already moved past it.
                    int index = sourceMarker - 1;

                    ReadUntil( Token.Then );

                    GetNextToken();

                    if ( IsEOL() )
                    {

                        blocks.Push ( Block.If);

                        jumps.Push( index );

                        break;

                    }

                }

                if ( currToken == Token.EOP )
                {

                    break;

                }

                else if ( currToken == Token.Else )
                {

                    if ( blocks.Count == 0 || blocks.Peek() != Block.If )
                    {

                        throw new BasicException( BasicError.ElseWithoutIf );

                    }

                    // Example: IF at 10, ELSE at 20 and END IF at 30 give IF.Jump = 20 here, and
                    // ELSE.Jump = 30 when END IF is read.
                    int index = jumps.Pop();

                    backFill( index, sourceMarker - 1 );

                    jumps.Push( sourceMarker - 1 );

                }

                else if ( currToken == Token.Select )
                {

                    blocks.Push( Block.Select );

                    jumps.Push( sourceMarker - 1 );

                }

                else if ( currToken == Token.Case )
                {

                    if ( blocks.Count == 0 || blocks.Peek() != Block.Select )
                    {

                        throw new BasicException( BasicError.CaseWithoutSelect );

                    }

                    // The SELECT or the previous CASE now jumps to this CASE; the last CASE jumps
                    // to the END of END SELECT.
                    int index = jumps.Pop();

                    backFill( index, sourceMarker - 1 );

                    jumps.Push( sourceMarker - 1 );

                }

                else if ( currToken == Token.End )
                {

                    // Only END IF and END SELECT are matched; END followed by any other token is
                    // passed over.
                    GetNextToken();

                    if ( currToken == Token.If )
                    {

                        if ( blocks.Count == 0 || blocks.Peek() != Block.If )
                        {

                            throw new BasicException( BasicError.EndIfWithoutIf );

                        }

                        blocks.Pop();

                        int index = jumps.Pop();

                        // sourceMarker - 2 is the END token, because the IF after it has also been
                        // read.
                        backFill( index, sourceMarker - 2 );

                    }

                    else if ( currToken == Token.Select )
                    {

                        if ( blocks.Count == 0 || blocks.Peek() != Block.Select )
                        {

                            throw new BasicException( BasicError.EndSelectWithoutSelect );

                        }

                        blocks.Pop();

                        int index = jumps.Pop();

                        backFill( index, sourceMarker - 2 );

                    }

                }

                else if ( currToken == Token.While )
                {

                    // The WHILE token was stamped with the outer depth when read; it gets the
                    // loop's own depth and kind when WEND backfills it.
                    blocks.Push( Block.While );

                    jumps.Push ( sourceMarker - 1 );

                    loops.Push ( Block.While );

                }

                else if ( currToken == Token.Wend )
                {

                    if ( blocks.Count == 0 || blocks.Peek() != Block.While )
                    {

                        throw new BasicException( BasicError.WendWithoutWhile );

                    }

                    blocks.Pop();

                    int index      = jumps.Pop();

                    // The statement's first token, normally WEND itself, jumps back to the WHILE.
                    int markWendIn = markBegin;

                    backFill( markWendIn, index );

                    int markWendOut = sourceMarker - 1;

                    // Moves to the EOL or colon ending the WEND statement, so sourceMarker becomes
                    // the index just past it, which is the loop exit.
                    ReadUntilEOL();

                    // loops still includes this loop here, so the WHILE gets the same depth as its
                    // body.
                    backFill( index, loops.Count, Block.While );

                    // Example: WHILE at 0, body 1 to 5, WEND at 6 and EOL at 7 give WHILE.Jump =
                    // 6, WHILE.JumpEnd = 8 and WEND.Jump = 0.
                    backFill( index, markWendOut, sourceMarker );

                    // Tokens after the loop header, up to the end of the closing line, get the loop
                    // exit only where no exit is set yet, so an inner loop that was closed earlier
                    // keeps its own exit. The exit is the first token after the closing line.
                    backFillRange( index + 1, sourceMarker, sourceMarker ); 

                    loops.Pop();

                }

                else if ( currToken == Token.Do )
                {

                    blocks.Push( Block.Do );

                    jumps.Push( sourceMarker - 1 );

                    loops.Push( Block.Do );

                }

                else if ( currToken == Token.Loop )
                {

                    if ( blocks.Count == 0 || blocks.Peek() != Block.Do )
                    {

                        throw new BasicException( BasicError.LoopWithoutDo );

                    }

                    blocks.Pop();

                    int index       = jumps.Pop();

                    int markLoopIn  = markBegin;

                    // As with WEND, the LOOP statement's first token jumps back to DO, and DO gets
                    // LOOP as Jump and the token after the LOOP statement as JumpEnd.
                    backFill( markLoopIn, index );

                    int markLoopOut = sourceMarker - 1;

                    ReadUntilEOL(); 
                    
                    backFill( index, loops.Count, Block.Do );

                    backFill( index, markLoopOut, sourceMarker );

                    // Tokens after DO, up to the end of the LOOP line, get the exit only where none
                    // is set, so an inner loop that was closed earlier keeps its own exit.
                    backFillRange( index + 1, sourceMarker, sourceMarker );

                    loops.Pop();

                }

                else if ( currToken == Token.For )
                {

                    blocks.Push( Block.For );

                    jumps.Push ( sourceMarker - 1 );

                    loops.Push ( Block.For );

                }

                else if ( currToken == Token.Next )
                {

                    if ( blocks.Count == 0 || blocks.Peek() != Block.For )
                    {

                        throw new BasicException( BasicError.NextWithoutFor );

                    }

                    blocks.Pop();

                    int index       = jumps.Pop();

                    int markNextIn  = markBegin;

                    // Same linkage as WEND: the NEXT statement's first token jumps back to FOR.
                    backFill( markNextIn, index );

                    int markNextOut = sourceMarker - 1;

                    ReadUntilEOL();

                    backFill( index, loops.Count, Block.For );

                    backFill( index, markNextOut, sourceMarker );

                    // Tokens after FOR, up to the end of the NEXT line, get the exit only where none
                    // is set, so an inner loop that was closed earlier keeps its own exit.
                    backFillRange( index + 1, sourceMarker, sourceMarker );

                    loops.Pop();
                
                }

                // Skips the rest of the statement; after a block opener the cursor already sits on
                // the EOL or colon, so nothing more is read.
                ReadUntilEOL();

            }

            // Only the innermost unclosed block is reported, with the scanner marker on its
            // opening token, or on its last ELSE or CASE.
            if ( blocks.Count > 0 && jumps.Count > 0 )
            {

                Block type  = blocks.Pop();

                int   index = jumps.Pop();

                scanner.TokenMarker = index;

                switch ( type )
                {

                    case Block.If:

                        throw new BasicException( BasicError.IfWithoutEndIf );

                    case Block.Select:

                        throw new BasicException( BasicError.SelectWithoutEndSelect );

                    case Block.While:

                        throw new BasicException( BasicError.WhileWithoutWend );

                    case Block.Do:

                        throw new BasicException( BasicError.DoWithoutLoop );

                    case Block.For:

                        throw new BasicException( BasicError.ForWithoutNext );

                }

            }

            // currToken is cleared as well, since otherwise a leftover EOP would make pass two
            // throw when the program's first token is also EOP.
            sourceMarker = 0;

            currToken    = Token.None;

        }

        /// <summary>
        /// Tags tokens from startIndex up to but not including endIndex with the function name and
        /// the index of its END token.
        /// </summary>
        private void backFillNamespace(int startIndex, int endIndex, string name, int exitIndex)
        {
            for ( int i = startIndex; i < endIndex; i++ )
            {

                FatToken fatToken = fatTokens[ i ];

                fatToken.Namespace     = name;

                fatToken.JumpExitFunc  = exitIndex;

                fatTokens[ i ] = fatToken;

            }

        }

        /// <summary>
        /// Finds FUNCTION ... END FUNCTION blocks statement by statement and records them.
        /// </summary>
        private void passTwo()
        {

            // Tokens are no longer stamped, so the Scope, Block, Jump and JumpEnd values from pass
            // one are kept.
            countBlocks = false;

            while ( true )
            {

                int markBegin = sourceMarker;

                GetNextToken();

                if ( currToken == Token.EOP )
                {
                
                    break;
                
                }

                if ( currToken == Token.Function )
                {

                    GetNextToken();

                    Match( Token.Identifier );

                    // Names are lowercased, so functions are matched without regard to case.
                    string name = identifier.ToLower();

                    if ( basicInterpreter.IsIdentifierInUse( name ) == true ||
                         functions.ContainsKey( name ) )
                    {
                        
                        throw new BasicException( BasicError.DuplicateIdentifier );

                    }

                    GetNextToken();

                    Match( Token.OpenParen );

                    // Returns with currToken on the first token after the argument list, which
                    // must be the closing parenthesis.
                    string arguments = parseArguments();

                    Match( Token.CloseParen );

                    GetNextToken();

                    if ( currToken != Token.Colon )
                    {
                        Match( Token.EOL );
                    }

                    FunctionInfo functionInfo = new FunctionInfo();

                    functionInfo.Marker      = sourceMarker;

                    functionInfo.Arguments   = arguments;

                    // The duplicate check above means Add never meets an existing key here.
                    functions.Add( name, functionInfo );

                    int markEnd = 0;

                    while ( true )
                    {

                        // Start of each body statement; after END FUNCTION it is left at the index
                        // of the END token, the function's exit point.
                        markEnd = sourceMarker;

                        GetNextToken();

                        if ( currToken == Token.Function )
                        {
                            
                            throw new BasicException( BasicError.CannotNestFunctions );
                        
                        }

                        // END followed by anything other than FUNCTION is an ordinary statement
                        // inside the body.
                        if ( currToken == Token.End )
                        {

                            GetNextToken();

                            if ( currToken == Token.Function )
                            {
                                
                                break;
                            
                            }

                        }

                        else if ( currToken == Token.Data )
                        {

                            throw new BasicException( BasicError.BadData );

                        }

                        ReadUntilEOL();

                    }

                    // The END FUNCTION line may end in EOL, a colon or the end of the program.
                    GetNextToken();

                    if ( IsEOL() == false && currToken != Token.EOP )
                    {

                        throw new BasicException( BasicError.EndOfLineExpected );

                    }
                    
                    int markEndFunction  = sourceMarker;

                    // Example: FUNCTION at 40, END at 60, FUNCTION at 61 and EOL at 62 tag tokens
                    // 40 to 62 with the name and JumpExitFunc = 60.
                    backFillNamespace( markBegin, markEndFunction, name, markEnd );

                }

                else
                {
                
                    ReadUntilEOL();

                }
                
            }

            sourceMarker = 0;

            currToken    = Token.None;

        }

        /// <summary>
        /// Reads comma-separated identifiers right after the opening parenthesis: (X, Y) gives
        /// "x,y" and () gives an empty string. It stops at the first token that does not continue
        /// the list and leaves it current for the caller's check.
        /// </summary>
        private string parseArguments()
        {

            string output = "";

            GetNextToken();

            while ( currToken == Token.Identifier )
            {

                string name = identifier.ToLower();

                GetNextToken();

                output += name;

                if ( currToken != Token.Comma )
                {

                    break;
                
                }

                output += ",";

                GetNextToken();

            }
            
            return output;

        }

        /// <summary>
        /// Builds a text dump with one row per token, showing function name, loop depth, block
        /// kind, Jump, JumpEnd and JumpExitFunc and then the token, followed by the label table.
        /// </summary>
        public List < string > GetParserResults()
        {

            List < string > results = new List < string > (  );

            results.Add( "===============================================================================" );

            results.Add( string.Format( "Total # of tokens: {0}", fatTokens.Count - 2 ) );

            results.Add( "-------------------------------------------------------------------------------" );

            string output    = "";

            int    countRows = 0;

            foreach ( FatToken fatToken in fatTokens )
            {

                Token token = fatToken.Token;

                output = "";

                string ns = "";

                if ( fatToken.Namespace != null )
                {

                    ns = fatToken.Namespace;

                }

                output += string.Format( "[{0}]   [{1:D1}]   [{2,-6}]   [{3:D3}]   [{4:D3}]   [{5:D3}]   ",
                    ns.PadRight(10),
                    fatToken.Scope, 
                    fatToken.Block, 
                    fatToken.Jump, 
                    fatToken.JumpEnd,
                    fatToken.JumpExitFunc);

                if ( token == Token.Identifier )
                {

                    output += string.Format( "{0}: {1}", token, fatToken.Lexeme );

                }

                else if ( token == Token.Value )
                {
                    
                    // Real values print bare; other values are quoted.
                    if ( fatToken.Value.Type == ValueType.Real )
                    {

                        output += string.Format( "{0}", fatToken.Value );

                    }

                    else
                    {

                        output += string.Format( "\"{0}\"", fatToken.Value );

                    }

                }

                else 
                {
                    
                    output += string.Format( "{0}", token );
                
                }

                if ( output != Token.EOP.ToString () )
                {

                    // Rows are numbered in output order and show the token's source line and
                    // position.
                    results.Add( string.Format( "{0:D5} -- {1:D5} @ {2,3}: {3}", countRows, fatToken.LineNumber, fatToken.LinePosition, output ) );

                    countRows ++;

                }

            }

            results.Add( "===============================================================================" );

            results.Add( "" );

            results.Add( "===============================================================================" );

            results.Add( string.Format( "Total # of labels: {0}", labels.Count ) );

            results.Add( "-------------------------------------------------------------------------------" );

            foreach ( var entry in labels )
            {

                string label = entry.Key;

                int    row   = entry.Value;

                // Each label is listed with the number stored for it in the scanner's table.
                results.Add( string.Format( "# {0,5}: Label '{1}'", row, label ) );

            }

            results.Add( "===============================================================================" );

            return results;

        }

        #endregion

    }

}
