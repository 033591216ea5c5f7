/*
 * Turns a list of source lines into a flat token list and a pool of unique string literals. The
 * constructor builds a lowercase keyword table from the Keyword enum, then runs worker on each
 * Line in order. worker scans one line character by character, appends Token values to the shared
 * tokens list, and interns string literals through UniqueString. After all lines it appends three
 * EndOfStream tokens and writes a readable dump of tokens and strings to Lexer.txt in the
 * compiler's temp folder. A malformed literal or an unknown character throws and ends the scan at
 * that point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// One lexical unit. Data holds the payload: the value for Byte, Short and Int, the character
    /// code for a character literal, the keyword table index, the Operator or Delimiter enum value,
    /// the StringList index for String, the packed int for Color, and Util.Float2Int for Float.
    /// Long and Double spread their value over Data and ExtraData via Util, and identifiers carry
    /// 0. The positions come from the Line the token was scanned from.
    /// </summary>
    public struct Token {
        public TokenType Type { get; set; }
        public int FileNumber { get; set; }
        public int LineNumber { get; set; }
        public int LinePosition { get; set; }
        public string Lexeme { get; set; }
        public int Data { get; set; }
        public int ExtraData { get; set; }
        public int Subclass { get; set; }
        public Field Field { get; set; }
        public Method Method { get; set; }
        public Function Function { get; set; }

        public override string ToString() {
            return String.Format("Type {0}, FN: {1}, LN: {2}, LP: {3}, Lexeme: '{4}'", Type, FileNumber, LineNumber, LinePosition, Lexeme);
        }
    }

    public class Lexer {
        /// <summary>
        /// Lowercased names from Keyword, in Enum.GetNames order; a keyword token's Data is its
        /// index here. Entry 0 is blanked, and a scanned word always has at least one character, so
        /// no word can match that entry.
        /// </summary>
        private string[] keywords;
        public string[] Keywords {
            get { return keywords; }
        }

        private List<Token> tokens = new List<Token>();
        /// <summary>
        /// Returns the list itself, so callers share it with the lexer rather than getting a copy.
        /// </summary>
        public List<Token> Tokens {
            get { return tokens; }
        }

        /// <summary>
        /// Pool of distinct string literal contents; a String token's Data indexes into it,
        /// starting at 0.
        /// </summary>
        private List<string> stringList = new List<string>();
        public List<string> StringList {
            get { return stringList; }
        }

        // constructor
        public Lexer(List<Line> lines) {
            keywords = Enum.GetNames(typeof(Keyword));
            keywords[0] = "";

            for (int a = 1; a < keywords.Length; a++) {
                keywords[a] = keywords[a].ToLower();
            }

            tokens.Clear();

            // Lines are scanned in list order. If worker throws, the constructor exits early, so
            // neither the EndOfStream tokens nor Lexer.txt get written.
            foreach (Line line in lines) {
                worker(line);
            }

            // Three EndOfStream tokens: reading up to two positions past the first one still
            // yields EndOfStream instead of leaving the list.
            tokens.Add(new Token { Type = TokenType.EndOfStream });
            tokens.Add(new Token { Type = TokenType.EndOfStream });
            tokens.Add(new Token { Type = TokenType.EndOfStream });

            // The dump goes to Program.LiquidTempPath + "Lexer.txt" and replaces any earlier file
            // of that name.
            writeLexerToDisk("Lexer.txt");
        }

        /// <summary>
        /// Interns a literal. A linear scan returns the index of an equal entry; otherwise the
        /// string is appended and gets the next index. Example: interning "a", "b", "a" returns 0,
        /// 1, 0 and leaves two entries. Each call costs time in proportion to the pool size.
        /// </summary>
        public int UniqueString(string data) {
            for (int a = 0; a < stringList.Count; a++) {
                if (stringList[a] == data) {
                    return a;
                }
            }
            stringList.Add(data);
            return (stringList.Count - 1);
        }

         /// <summary>
         /// '\0' marks the end of a line's Data, and worker accepts it only as the very last
         /// character.
         /// </summary>
         private bool isEOL(int c) {
            if (c == '\0') {
                return true;
            }
            return false;
        }

        /// <summary>
        /// '\n' is not treated as whitespace here, so a newline inside Data falls through to the
        /// invalid-character branch and throws.
        /// </summary>
        private bool isWhitespace(int c) {
            if (c == ' ' || c == '\r' || c == '\t') {
                return true;
            }
            return false;
        }

        private bool isNumeric(int c) {
            if (c >= '0' && c <= '9') {
                return true;
            }
            return false;
        }

        /// <summary>
        /// ASCII letters only; any other letter reaches the invalid-character branch.
        /// </summary>
        private bool isAlpha(int c) {
            if (c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z') {
                return true;
            }
            return false;
        }

        /// <summary>
        /// '.' is listed here, so the range operators that start with '.' are built in the
        /// delimiter branch, not in the operator branch.
        /// </summary>
        private bool isDelimiter(int c) {
            if (c == '.' || c == ',' || c == ':' || c == ';' ||
                c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}') {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each character accepted here has its own case in worker's operator switch.
        /// </summary>
        private bool isOperator(int c) {
            if (c == '+' || c == '-' || c == '*' || c == '/' || c == '%' || c == '<' ||
                c == '=' || c == '>' || c == '~' || c == '!' || c == '&' || c == '|' || c == '^' || c == '?') {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans one line. p is the index of the next character and len counts the characters still
        /// unread. Each branch reads with line.Data[p++] and len--; a branch that stops on a
        /// character belonging to the next token steps back with p--, len++ so the loop sees that
        /// character again. Lookaheads read line.Data[p] without a bounds check, so Data must end
        /// with a terminator such as '\0'. Empty Data yields no tokens.
        /// </summary>
        private void worker(Line line) {
            int p = 0;
            int len = line.Data.Length;
            int c = 0;
            int start = 0;
            int end = 0;
            string str = "";

            // Every path through each switch either sets these before they are read or leaves with
            // continue, so a value left from an earlier token is never reused.
            Delimiter delimiterResult = Delimiter.None;
            Operator operatorResult = Operator.None;

            while (len > 0) {
                c = line.Data[p++];
                len--;

                // whitespace
                if (isWhitespace(c)) {
                    // do nothing
                }

                // numeric
                else if (isNumeric(c)) {
                    // isHex sends a hex literal past the decimal scan; isFloat later chooses float
                    // or double typing for a decimal literal.
                    bool isFloat = false;
                    bool isHex = false;

                    // Only a lowercase 'x' after '0' starts hex. "0X1" lexes as Byte 0 followed by
                    // the identifier X1.
                    if (c == '0' && line.Data[p] == 'x') {
                        isHex = true;

                        // start is the '0', so str keeps the "0x" prefix that Substring(2) drops
                        // below.
                        start = p - 1;

                        // Skip the 'x' and read the first hex digit.
                        p++;
                        len--;

                        c = line.Data[p++];
                        len--;

                        while (isNumeric(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')) {
                            c = line.Data[p++];
                            len--;
                        }

                        // end is the index of the first non-hex character, which stays unconsumed
                        // until the p-- step below.
                        end = p - 1;
                        str = line.Data.Substring(start, end - start);

                        // The value is turned back into decimal text so the shared integer ladder
                        // below picks the type. HexNumber fills all 32 bits: 0xFF gives "255" and
                        // a Byte, while 0xFFFFFFFF gives "-1", which byte rejects and short
                        // accepts. A bare "0x" or more than eight digits fails the parse and
                        // throws.
                        if (int.TryParse(str.Substring(2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out int hexValue)) {
                            str = hexValue.ToString();
                        } else {
                            throw new Exception("Invalid hex data");
                        }
                    }

                    // Decimal path only; hex literals skip it, and with it the L, f and d suffix
                    // check.
                    if (!isHex) {
                        start = p - 1;

                        while (isNumeric(c)) {
                            c = line.Data[p++];
                            len--;
                        }

                        // A second '.' right after the digits is left alone, so "1..5" lexes as 1
                        // followed by a range operator.
                        if (c == '.' && line.Data[p] != '.') {
                            // Peek without advancing: the loop's first pass reads this same digit
                            // again with p++, which keeps p and len in step. Example "1.5;": p
                            // ends one past ';', end points at ';', and str is "1.5".
                            c = line.Data[p];
                            isFloat = true;

                            while (isNumeric(c)) {
                                c = line.Data[p++];
                                len--;
                            }
                        }

                        end = p - 1;
                        str = line.Data.Substring(start, end - start);

                        // A suffix right after the digits picks the type outright. The suffix is
                        // consumed, because continue skips the p-- step. Examples: "5L" gives
                        // Long, "2.5f" gives Float, "2.5d" gives Double, and the suffix is
                        // appended back onto Lexeme.
                        switch (c) {
                        case 'L':
                            // A value outside long range fails the parse and throws.
                            if (long.TryParse(str, out long l)) {
                                tokens.Add(new Token { Type = TokenType.Long, Lexeme = str + "L", Data = Util.Long2Int(l).Item1, ExtraData = Util.Long2Int(l).Item2, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                                continue;
                            } else {
                                throw new Exception("Illegal quantity");
                            }
                        case 'f':
                            // Float and double text is parsed with InvariantCulture, so '.' is the
                            // decimal point whatever the machine's culture.
                            if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) {
                                tokens.Add(new Token { Type = TokenType.Float, Lexeme = str + "f", Data = Util.Float2Int(f), FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                                continue;
                            } else {
                                throw new Exception("Illegal quantity");
                            }
                        case 'd':
                            if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double dbl)) {
                                tokens.Add(new Token { Type = TokenType.Double, Lexeme = str + "d", Data = Util.Double2Int(dbl).Item1, ExtraData = Util.Double2Int(dbl).Item2, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                                continue;
                            } else {
                                throw new Exception("Illegal quantity");
                            }
                        }
                    }

                    // Without a suffix, a fractional literal becomes Float when the float value
                    // widens back to exactly the double value, and Double otherwise. Example:
                    // "0.5" is exact in both and gives Float. "0.1" as a float widens to about
                    // 0.10000000149, while the double is about 0.1000000000000000055, so it gives
                    // Double.
                    if (isFloat) {
                        if (!(float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))) {
                            throw new Exception("Illegal quantity");
                        }
                        if (f != d) {
                            tokens.Add(new Token { Type = TokenType.Double, Lexeme = str, Data = Util.Double2Int(d).Item1, ExtraData = Util.Double2Int(d).Item2, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        } else {
                            tokens.Add(new Token { Type = TokenType.Float, Lexeme = str, Data = Util.Float2Int(f), FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        }
                    } else {
                        // Integers take the narrowest type that parses: "200" gives Byte, "300"
                        // Short, "40000" Int and "3000000000" Long; anything past long range
                        // throws. Decimal digits alone never form a negative value, because a
                        // leading '-' is a separate operator token.
                        if (byte.TryParse(str, out byte b)) {
                            tokens.Add(new Token { Type = TokenType.Byte, Lexeme = str, Data = b, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        } else if (short.TryParse(str, out short h)) {
                            tokens.Add(new Token { Type = TokenType.Short, Lexeme = str, Data = h, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        } else if (int.TryParse(str, out int i)) {
                            tokens.Add(new Token { Type = TokenType.Int, Lexeme = str, Data = i, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        } else if (long.TryParse(str, out long l)) {
                            tokens.Add(new Token { Type = TokenType.Long, Lexeme = str, Data = Util.Long2Int(l).Item1, ExtraData = Util.Long2Int(l).Item2, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        } else {
                            throw new Exception("Illegal quantity");
                        }
                    }
                    // Step back so the character that ended the number is scanned as the start of
                    // the next token.
                    p--; len++;
                }

                // alpha or underscore
                else if (isAlpha(c) || (c == '_')) {
                    int keywordIndex;

                    start = p - 1;

                    // here we assign only alphanumeric chars to lexeme
                    while (isAlpha(c) || isNumeric(c) || (c == '_')) {
                        c = line.Data[p++];
                        len--;
                    }

                    end = p - 1;
                    str = line.Data.Substring(start, end - start);

                    // it's keyword
                    if ((keywordIndex = Array.IndexOf(keywords, str)) != -1) {
                        // 'is' and 'isnot' are in the keyword table but are emitted as Operator
                        // tokens carrying Operator.Is or Operator.IsNot.
                        if (str == "is" || str == "isnot") {
                            tokens.Add(new Token { Type = TokenType.Operator, Lexeme = str, Data = ((str == "is") ? (int)Operator.Is : (int)Operator.IsNot), FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        } else {
                            tokens.Add(new Token { Type = TokenType.Keyword, Lexeme = str, Data = keywordIndex, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        }
                    }

                    // it's identifier
                    else {
                        // Identifiers carry Data 0; the name is kept only in Lexeme.
                        tokens.Add(new Token { Type = TokenType.Identifier, Lexeme = str, Data = 0, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                    }
                    // Hand the character that ended the word back to the main loop.
                    p--; len++;
                }

                // string
                else if (c == '"') {
                    // start is the opening quote, which is also the recorded LinePosition.
                    start = p - 1;

                    c = line.Data[p++];
                    len--;

                    // No escapes are processed in string literals: the first '"' closes the
                    // literal, so a string cannot contain a double quote. Reaching '\0' first
                    // means the line ended before the literal was closed.
                    while (c != '"' && c != 0)
                    {
                        c = line.Data[p++];
                        len--;
                    }

                    end = p - 1;
                    // Content between the quotes, quotes excluded. Example: with the opening quote
                    // at index 4, "hi" gives end 7 and Substring(5, 2), which is hi; "" gives an
                    // empty string.
                    str = line.Data.Substring(start + 1, end - start - 1);

                    if (c == '"') {
                        // Identical literals share one StringList index through UniqueString. The
                        // closing quote is consumed, so this branch has no step back.
                        tokens.Add(new Token { Type = TokenType.String, Lexeme = str, Data = UniqueString(str), FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                    } else {
                        // The Invalid token is appended before the throw, so Tokens ends with the
                        // failing position.
                        tokens.Add(new Token { Type = TokenType.Invalid, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        throw new Exception("Syntax error");
                    }
                }

                // character
                else if (c == '\'') {
                    start = p - 1;

                    // Becomes false only for an unsupported escape.
                    bool hasData = true;

                    // A plain character is taken as is, including a single quote, so ''' gives
                    // code 39.
                    c = line.Data[p++];
                    len--;

                    if (c == '\\') {
                        // escape sequence
                        c = line.Data[p++];
                        len--;

                        // The supported escapes are \0, \n, \r, \t, \" and \\. Any other,
                        // including \', throws.
                        switch (c) {
                        case '0':
                            c = 0;
                            break;

                        case 'n':
                            c = '\n';
                            break;

                        case 'r':
                            c = '\r';
                            break;

                        case 't':
                            c = '\t';
                            break;

                        case '"':
                            c = '"';
                            break;

                        case '\\':
                            c = '\\';
                            break;

                        default:
                            hasData = false;
                            break;
                        }
                    }

                    if (hasData) {
                        // A character literal becomes a Byte token whose Data is the character
                        // code. Its Lexeme is that code in decimal, because c is an int: 'A' gives
                        // Data 65 and Lexeme "65".
                        tokens.Add(new Token { Type = TokenType.Byte, Lexeme = c.ToString(), Data = c, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                    } else {
                        throw new Exception("Syntax error");
                    }

                    // The closing quote must follow at once and is consumed here, so 'ab' throws,
                    // after its token has already been appended.
                    c = line.Data[p++];
                    len--;

                    if (c != '\'') {
                        throw new Exception("Syntax error");
                    }
                }

                // color
                else if (c == '#') {
                    // start is the '#', which is kept in str and stripped again when hexStr is
                    // built.
                    start = p - 1;

                    // The character right after '#' is taken without the hex-digit check. It still
                    // ends up in hexStr, so a non-hex character there makes the later int.TryParse
                    // fail.
                    p++;
                    len--;

                    c = line.Data[p++];
                    len--;

                    while (isNumeric(c) || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')) {
                        c = line.Data[p++];
                        len--;
                    }

                    end = p - 1;
                    str = line.Data.Substring(start, end - start);

                    string hexStr = str.Substring(1);
                    // Byte pairs are reversed into stored order: six digits get "FF" as the new
                    // top pair, and eight digits are reversed whole. Example: "#112233" becomes
                    // "FF332211". Any other digit count throws.
                    if (hexStr.Length == 6) {
                        hexStr = "FF" + hexStr.Substring(4, 2) + hexStr.Substring(2, 2) + hexStr.Substring(0, 2);
                    } else if (hexStr.Length == 8) {
                        hexStr = hexStr.Substring(6, 2) + hexStr.Substring(4, 2) + hexStr.Substring(2, 2) + hexStr.Substring(0, 2);
                    } else {
                        throw new Exception("Illegal quantity");
                    }

                    // HexNumber accepts all 32 bits, so a top pair of 80 or above gives a negative
                    // int: "FF332211" is -13426159. The Lexeme is rewritten to the reordered form,
                    // here "#FF332211".
                    if (int.TryParse(hexStr, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out int hex)) {
                        str = "#" + hexStr;
                        tokens.Add(new Token { Type = TokenType.Color, Lexeme = str, Data = hex, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        // Step back to the character after the last hex digit.
                        p--; len++;
                    } else {
                        throw new Exception("Invalid hex data");
                    }
                }

                // delimiter
                else if (isDelimiter(c)) {
                    start = p - 1;

                    // '.' is the only delimiter with lookahead; each of the others maps straight
                    // to one Delimiter value.
                    switch (c) {
                    case '.':
                        // ".." must be followed by '.' or '<': "..." becomes ClosedRange and "..<"
                        // becomes HalfOpenRange, both as Operator tokens, and a bare ".." throws.
                        if (line.Data[p] == '.')
                        {
                            if (line.Data[p + 1] == '.')
                            {
                                // Consume the two extra characters; continue skips the delimiter
                                // emission below.
                                p += 2;
                                len -= 2;

                                str = "...";
                                tokens.Add(new Token { Type = TokenType.Operator, Lexeme = str, Data = (int)Operator.ClosedRange, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                                continue;
                            }
                            else if (line.Data[p + 1] == '<')
                            {
                                p += 2;
                                len -= 2;

                                str = "..<";
                                tokens.Add(new Token { Type = TokenType.Operator, Lexeme = str, Data = (int)Operator.HalfOpenRange, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                                continue;
                            }
                            else
                            {
                                // This break leaves the switch, so the None result reaches the
                                // throw below.
                                delimiterResult = Delimiter.None;
                                break;
                            }
                        }

                        str = ".";
                        delimiterResult = Delimiter.Period;
                        break;

                    case ',':
                        str = ",";
                        delimiterResult = Delimiter.Comma;
                        break;

                    case ':':
                        str = ":";
                        delimiterResult = Delimiter.Colon;
                        break;

                    case ';':
                        str = ";";
                        delimiterResult = Delimiter.Semicolon;
                        break;

                    case '(':
                        str = "(";
                        delimiterResult = Delimiter.OpenParen;
                        break;

                    case ')':
                        str = ")";
                        delimiterResult = Delimiter.CloseParen;
                        break;

                    case '[':
                        str = "[";
                        delimiterResult = Delimiter.OpenBrace;
                        break;

                    case ']':
                        str = "]";
                        delimiterResult = Delimiter.CloseBrace;
                        break;

                    case '{':
                        str = "{";
                        delimiterResult = Delimiter.OpenCurlyBrace;
                        break;

                    case '}':
                        str = "}";
                        delimiterResult = Delimiter.CloseCurlyBrace;
                        break;

                    default:
                        delimiterResult = Delimiter.None;
                        break;
                    }

                    if (delimiterResult != Delimiter.None) {
                        tokens.Add(new Token { Type = TokenType.Delimiter, Lexeme = str, Data = (int)delimiterResult, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                    } else {
                        tokens.Add(new Token { Type = TokenType.Invalid, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        throw new Exception("Syntax error");
                    }
                }

                // operator
                else if (isOperator(c)) {
                    start = p - 1;

                    // Operators use longest match with up to two characters of lookahead,
                    // consuming each matched extra character with p++, len--, so "<<=" is
                    // preferred to "<<" and "<". Example "**=": the first lookahead sees '*' and p
                    // advances, then the second sees '=' and yields AssignPower.
                    switch (c) {
                    case '+':
                        if (line.Data[p] == '+') { str = "++"; operatorResult = Operator.Increment; p++; len--; }
                        else if (line.Data[p] == '=') { str = "+="; operatorResult = Operator.AssignAdd; p++; len--; }
                        else { str = "+"; operatorResult = Operator.Add; }
                        break;

                    case '-':
                        if (line.Data[p] == '-') { str = "--"; operatorResult = Operator.Decrement; p++; len--; }
                        else if (line.Data[p] == '=') { str = "-="; operatorResult = Operator.AssignSubtract; p++; len--; }
                        else { str = "-"; operatorResult = Operator.Subtract; }
                        break;

                    case '*':
                        if (line.Data[p] == '*') {
                            p++; len--;
                            if (line.Data[p] == '=') { str = "**="; operatorResult = Operator.AssignPower; p++; len--; }
                            else { str = "**"; operatorResult = Operator.Power; }
                        }
                        else if (line.Data[p] == '=') { str = "*="; operatorResult = Operator.AssignMultiply; p++; len--; }
                        else { str = "*"; operatorResult = Operator.Multiply; }
                        break;

                    case '/':
                        if (line.Data[p] == '=') { str = "/="; operatorResult = Operator.AssignDivide; p++; len--; }
                        else { str = "/"; operatorResult = Operator.Divide; }
                        break;

                    case '%':
                        if (line.Data[p] == '=') { str = "%="; operatorResult = Operator.AssignModulus; p++; len--; }
                        else { str = "%"; operatorResult = Operator.Modulus; }
                        break;

                    case '&':
                        if (line.Data[p] == '&') { str = "&&"; operatorResult = Operator.LogicalAnd; p++; len--; }
                        else if (line.Data[p] == '=') { str = "&="; operatorResult = Operator.AssignBinaryAnd; p++; len--; }
                        else { str = "&"; operatorResult = Operator.BinaryAnd; }
                        break;

                    case '|':
                        if (line.Data[p] == '|') { str = "||"; operatorResult = Operator.LogicalOr; p++; len--; }
                        else if (line.Data[p] == '=') { str = "|="; operatorResult = Operator.AssignBinaryOr; p++; len--; }
                        else { str = "|"; operatorResult = Operator.BinaryOr; }
                        break;

                    case '^':
                        if (line.Data[p] == '=') { str = "^="; operatorResult = Operator.AssignBinaryXor; p++; len--; }
                        else { str = "^"; operatorResult = Operator.BinaryXor; }
                        break;

                    // '~' and '?' never combine with a following character.
                    case '~':
                        str = "~";
                        operatorResult = Operator.BinaryNot;
                        break;

                    case '!':
                        if (line.Data[p] == '=') { str = "!="; operatorResult = Operator.NotEqual; p++; len--; }
                        else { str = "!"; operatorResult = Operator.LogicalNot; }
                        break;

                    case '<':
                        if (line.Data[p] == '<') {
                            p++;
                            len--;
                            if (line.Data[p] == '=') { str = "<<="; operatorResult = Operator.AssignShiftLeft; p++; len--; }
                            else { str = "<<"; operatorResult = Operator.ShiftLeft; }
                        }
                        else if (line.Data[p] == '=') { str = "<="; operatorResult = Operator.LessEqual; p++; len--; }
                        else { str = "<"; operatorResult = Operator.Less; }
                        break;

                    case '=':
                        if (line.Data[p] == '=') { str = "=="; operatorResult = Operator.Equal; p++; len--; }
                        else { str = "="; operatorResult = Operator.Assign; }
                        break;

                    case '>':
                        if (line.Data[p] == '=') { str = ">="; operatorResult = Operator.GreaterEqual; p++; len--; }
                        else if (line.Data[p] == '>') {
                            p++;
                            len--;
                            if (line.Data[p] == '=') { str = ">>="; operatorResult = Operator.AssignShiftRight; p++; len--; }
                            else { str = ">>"; operatorResult = Operator.ShiftRight; }
                        }
                        else { str = ">"; operatorResult = Operator.Greater; }
                        break;

                    case '?':
                        str = "?";
                        operatorResult = Operator.Conditional;
                        break;

                    // Every character that isOperator accepts has a case above, so characters that
                    // passed that check do not land here.
                    default:
                        operatorResult = Operator.None;
                        break;
                    }

                    if (operatorResult != Operator.None) {
                        tokens.Add(new Token { Type = TokenType.Operator, Lexeme = str, Data = (int)operatorResult, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                    } else {
                        tokens.Add(new Token { Type = TokenType.Invalid, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                        throw new Exception("Syntax error");
                    }
                }

                // EOL
                else if (isEOL(c)) {
                    // '\0' is accepted only as the final character and emits no token; a '\0' with
                    // characters after it throws.
                    if (len != 0) {
                        throw new Exception("Leftover characters");
                    }
                }

                // invalid token
                else {
                    // Anything else, such as '@', '$', a newline or a non-ASCII letter, appends an
                    // Invalid token and throws.
                    start = p - 1;
                    tokens.Add(new Token { Type = TokenType.Invalid, FileNumber = line.FileNumber, LineNumber = line.LineNumber, LinePosition = start });
                    throw new Exception("Syntax error");
                }
            }
        }

        /// <summary>
        /// Writes one line per token with its index, file, line and 0-based position within Data,
        /// then the totals and the string pool. Pool entries are numbered from 1, while String
        /// tokens index StringList from 0, so entry 1 in the file is Data 0.
        /// </summary>
        private void writeLexerToDisk(string fileName) {
            StringBuilder sb = new StringBuilder();

            string str = "";
            int tokenNumber = 0;

            foreach (Token token in tokens) {
                switch (token.Type) {
                case TokenType.EndOfStream:
                    str = "Token -> ENDOFSTREAM"; break;

                case TokenType.Invalid:
                    str = "Token -> INVALID"; break;

                case TokenType.Byte:
                    str = "Token -> BYTE        Lexeme -> " + token.Lexeme; break;

                case TokenType.Short:
                    str = "Token -> SHORTINT    Lexeme -> " + token.Lexeme; break;

                case TokenType.Int:
                    str = "Token -> INT         Lexeme -> " + token.Lexeme; break;

                case TokenType.Long:
                    str = "Token -> LONGING     Lexeme -> " + token.Lexeme; break;

                case TokenType.Float:
                    str = "Token -> FLOAT       Lexeme -> " + token.Lexeme; break;

                case TokenType.Double:
                    str = "Token -> DOUBLE      Lexeme -> " + token.Lexeme; break;

                case TokenType.String:
                    str = "Token -> STRING      Lexeme -> \"" + token.Lexeme + "\""; break;

                case TokenType.Path:
                    str = "Token -> PATH        Lexeme -> \"" + token.Lexeme + "\""; break;

                case TokenType.Color:
                    str = "Token -> COLOR       Lexeme -> " + token.Lexeme; break;

                case TokenType.Identifier:
                    str = "Token -> IDENTIFIER  Lexeme -> " + token.Lexeme; break;

                case TokenType.Keyword:
                    str = "Token -> KEYWORD     Lexeme -> " + token.Lexeme; break;

                case TokenType.Delimiter:
                    str = "Token -> DELIMITER   Lexeme -> " + token.Lexeme; break;

                case TokenType.Operator:
                    str = "Token -> OPERATOR    Lexeme -> " + token.Lexeme; break;

                default:
                    str = "Token -> UNKNOWN     Lexeme -> " + token.Lexeme; break;
                }
                // Fixed widths keep the columns aligned: 5 for the token index, 2 for file, 4 for
                // line and 3 for position. Wider values push the later columns out.
                sb.AppendLine($"# {tokenNumber,5}:F {token.FileNumber,2}:L {token.LineNumber,4}:P {token.LinePosition,3}:{str}");
                tokenNumber++;
            }

            sb.AppendLine();
            sb.AppendLine($"Total # of tokens: {tokens.Count}");
            sb.AppendLine();

            sb.AppendLine($"Total # of unique strings: {stringList.Count}");
            for (int i = 0; i < stringList.Count; i++) {
                sb.AppendLine($"    {i+1}: {"\"" + stringList[i] + "\""}");
            }
            sb.AppendLine();

            // Replaces any earlier dump. The path is joined by plain concatenation, so
            // LiquidTempPath must already end with a separator.
            File.WriteAllText(Program.LiquidTempPath + fileName, sb.ToString());
        }
    }
}
