using System;
using System.Collections.Generic;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// Parser provides methods for the movement of it's cursor over the Token list built by the lexer
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// lexer is the Lexer that built the Token list
        /// </summary>
        private Lexer lexer;

        /// <summary>
        /// cursor is the current index into the Token list
        /// </summary>
        private int cursor;

        /// <summary>
        /// tokens is the Token list
        /// </summary>
        private List<Token> tokens;

        /// <summary>
        /// Cursor gets the current index
        /// </summary>
        public int Cursor { get { return cursor; } }

        /// <summary>
        /// Count gets Token count
        /// </summary>
        public int Count { get { return tokens.Count; } }

        /// <summary>
        /// The LineNumber gets the line number of the token the parser is currently at.
        /// </summary>
        public int LineNumber { get { return tokens[cursor].LineNumber; } }

        /// <summary>
        /// Creates a new Parser object
        /// </summary>
        /// <param name="lexer">Lexer object is used to produce the Token list</param>
        public Parser(Lexer lexer)
        {
            this.lexer = lexer;
            // The cursor starts before the first token, so the first Next() returns token 0; Peek
            // or LineNumber before any move throws.
            cursor = -1;
            // The parser shares the lexer's list, so Poke changes are seen through lexer.Tokens.
            tokens = lexer.Tokens;
        }

        /// <summary>
        /// Goes to the first token in the Token list.
        /// </summary>
        /// <returns></returns>
        public LiquidCompiler.Echoes.Token Head()
        {
            cursor = 0;
            return tokens[cursor];
        }

        /// <summary>
        /// Goes to the last token in the Token list.
        /// </summary>
        /// <returns></returns>
        public Token Tail()
        {
            cursor = tokens.Count - 1;
            return tokens[cursor];
        }

        /// <summary>
        /// Goto by it's index into the Token list.
        /// </summary>
        /// <param name="index">Index is 0 based.</param>
        /// <returns></returns>
        public Token Goto(int index)
        {
            if (index >= 0 && index <= tokens.Count - 1)
                cursor = index;
            else
                throw new System.Exception("Bad index");                

            return tokens[cursor];
        }

        /// <summary>
        /// Peek() doesn't move the cursor - it returns the current token.
        /// </summary>
        /// <returns></returns>
        public Token Peek()
        {
            return tokens[cursor];
        }

        /// <summary>
        /// PeekAhead() doesn't move the cursor - it returns the next token.
        /// </summary>
        /// <returns></returns>
        public Token PeekAhead()
        {
            if (cursor < tokens.Count - 1) 
                return tokens[cursor + 1];
            
            throw new System.Exception("Bad index");
        }

        /// <summary>
        /// Overwrites the current token with the passed token, removing removeNext extra tokens that follow
        /// </summary>
        /// <param name="token"></param>
        /// <param name="removeNext"></param>
        public void Poke(Token token, int removeNext = 0)
        {
            // Removal always happens at cursor+1, so removeNext tokens after the current one are
            // dropped; too many throws from the list.
            tokens[cursor] = token;

            if (removeNext > 0)
                for (int i = 1; i <= removeNext; i++)
                    tokens.RemoveAt(cursor + 1);
        }

        /// <summary>
        /// Next() moves the cursor to the next token in the Token list.
        /// </summary>
        /// <returns></returns>
        public Token Next()
        {
            if (cursor < tokens.Count - 1)
                cursor++;
            else
                throw new System.Exception("Bad index");

            return tokens[cursor];
        }

        /// <summary>
        /// Previous() moves the cursor to the previous token in the Token list.
        /// </summary>
        /// <returns></returns>
        public Token Previous()
        {
            if (cursor > 0)
                cursor--;
            else
                throw new System.Exception("Bad index");

            return tokens[cursor];
        }

        /// <summary>
        /// Rewind moves the cursor "count" tokens towards the beginning.
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public Token Rewind(int count)
        {
            // Rewind can reach index 0 exactly; moving further back throws.
            if (cursor >= count)
                cursor -= count;
            else
                throw new System.Exception("Bad index");

            return tokens[cursor];
        }

        /// <summary>
        /// IsNextToken() Checks if next token matches the tokenType and optional data. 
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool IsNextToken(TokenType type, int data = 0)
        {
            // Asking about the next token at the last token throws rather than returning false.
            if (cursor < tokens.Count - 1)
            {
                // A data value of 0 matches any data, so the data check cannot test for a zero
                // value.
                if (tokens[cursor + 1].Type == type)
                    if (data == 0 || tokens[cursor + 1].Data == data)
                        return true;

                return false;
            }

            throw new System.Exception("Bad index");
        }

        /// <summary>
        /// IsPreviousToken() checks if the previous token matches the tokenType and optional data.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool IsPreviousToken(TokenType type, int data = 0)
        {
            if (cursor > 0)
            {
                if (tokens[cursor - 1].Type == type)
                    if (data == 0 || tokens[cursor - 1].Data == data)
                        return true;

                return false;
            }

            throw new System.Exception("Bad index");            
        }

        /// <summary>
        /// GetDelimiter gets the string version of a delimiter.
        /// </summary>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public string GetDelimiter(Delimiter delimiter)
        {
            switch (delimiter)
            {
                case Delimiter.Period            : return ".";
                case Delimiter.Comma             : return ",";
                case Delimiter.Colon             : return ":";
                case Delimiter.Semicolon         : return ";";
                case Delimiter.OpenParen         : return "(";
                case Delimiter.CloseParen        : return ")";
                case Delimiter.OpenBrace         : return "[";
                case Delimiter.CloseBrace        : return "]";
                case Delimiter.OpenCurlyBrace    : return "{";
                case Delimiter.CloseCurlyBrace   : return "}";
                default                          : return "";
            }
        }

        /// <summary>
        /// GetOperator gets the string version of an operator.
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public string GetOperator(Operator op)
        {
            switch (op)
            {
                case Operator.Add                : return "+";
                case Operator.Subtract           : return "-";
                case Operator.Multiply           : return "*";
                case Operator.Divide             : return "/";
                case Operator.Power              : return "**";
                case Operator.Modulus            : return "%";
                case Operator.BinaryNot          : return "~";
                case Operator.BinaryAnd          : return "&";
                case Operator.BinaryOr           : return "|";
                case Operator.BinaryXor          : return "^";
                case Operator.ShiftLeft          : return "<<";
                case Operator.ShiftRight         : return ">>";
                case Operator.Equal              : return "==";
                case Operator.NotEqual           : return "!=";
                case Operator.Is                 : return "is";
                case Operator.IsNot              : return "isnot";
                case Operator.Less               : return "<";
                case Operator.LessEqual          : return "<=";
                case Operator.Greater            : return ">";
                case Operator.GreaterEqual       : return ">=";
                case Operator.LogicalNot         : return "!";
                case Operator.LogicalAnd         : return "&&";
                case Operator.LogicalOr          : return "||";
                case Operator.Assign             : return "=";
                case Operator.AssignAdd          : return "+=";
                case Operator.AssignSubtract     : return "-=";
                case Operator.AssignMultiply     : return "*=";
                case Operator.AssignDivide       : return "/=";
                case Operator.AssignModulus      : return "%=";
                case Operator.AssignBinaryAnd    : return "&=";
                case Operator.AssignBinaryOr     : return "|=";
                case Operator.AssignBinaryXor    : return "^=";
                case Operator.AssignShiftLeft    : return "<<=";
                case Operator.AssignShiftRight   : return ">>=";
                default                          : return "";
            }
        }

        /// <summary>
        /// RequireToken() checks to see if the next token = tokenType and optional data. If True then the cursor is advanced and the token is returned, otherwise a compiler exception is raised.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public Token RequireToken(TokenType type, int data = 0)
        {
            string tokenName = "";
            var token = Next();

            // tokenName stays empty when the token matches, and only then is the token returned.
            if (token.Type != type || (data != 0 && token.Data != data))
            {
                switch (type)
                {
                    case TokenType.EndOfStream   : tokenName = "End of stream"; break;
                    case TokenType.Byte          : tokenName = "Byte constant"; break;
                    case TokenType.Short         : tokenName = "Short constant"; break;
                    case TokenType.Int           : tokenName = "Integer constant"; break;
                    case TokenType.Long          : tokenName = "Long constant"; break;
                    case TokenType.Float         : tokenName = "Float constant"; break;
                    case TokenType.Double        : tokenName = "Double constant"; break;
                    case TokenType.String        : tokenName = "Literal string"; break;
                    case TokenType.Class         : tokenName = "Class"; break;
                    case TokenType.Identifier    : tokenName = "Identifier"; break;
                    // Keyword names come from the lexer's table, indexed by the expected data
                    // value.
                    case TokenType.Keyword       : tokenName = data == 0 ? "Keyword" : lexer.Keywords[data]; break;
                    case TokenType.Delimiter     : { if (data != 0) tokenName = GetDelimiter((Delimiter)data); if (tokenName == "") tokenName = "Delimiter"; } break;
                    case TokenType.Operator      : { if (data != 0) tokenName = GetOperator((Operator)data); if (tokenName == "") tokenName = "Operator"; } break;
                    case TokenType.Field         : tokenName = "Field"; break;
                    case TokenType.Method        : tokenName = "Method"; break;
                    case TokenType.Function      : tokenName = "Function"; break;

                    default: tokenName = "Unknown"; break;
                }
            }

            if (tokenName != "")
                throw new CompilerException(tokenName + " expected");

            return token;
        }

        /// <summary>
        /// RequireEOL() requires that the next token is an EOL (;), otherwise a compiler exception is raised.
        /// </summary>
        public void RequireEOL()
        {
            Token token = this.Next();

            // The semicolon delimiter is what this method treats as EOL.
            if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.Semicolon)
                return;

            throw new CompilerException("EOL expected");
        }

        /// <summary>
        /// ConsumeUntil() advances the cursor until the tokenType and optional data is matched. EndOfStream (StopToken) is considered an error.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        public void ConsumeUntil(TokenType type, int data = 0)
        {
            Token token;

            do
            {
                token = Next();

                if (token.Type == TokenType.EndOfStream)
                    throw new CompilerException("EndOfStream not expected");
            }
            while (token.Type != type || (data != 0 && token.Data != data));
        }

        /// <summary>
        /// ConsumeUntilEOL() advaces the cursor until the next semicolon. EndOfStream (StopToken) is considered an error
        /// </summary>
        public void ConsumeUntilEOL()
        {
            Token token;

            do
            {
                token = Next();

                if (token.Type == TokenType.EndOfStream)
                    throw new CompilerException("EndOfStream not expected");
            }
            while (token.Type != TokenType.Delimiter || token.Data != (int)Delimiter.Semicolon);
        }
    }
}
