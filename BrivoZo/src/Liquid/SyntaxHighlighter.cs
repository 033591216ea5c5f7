using System;
using System.Collections.Generic;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Colours source text. It starts with the Liquid rules (case-sensitive keywords and class
    /// names, // and /* */ comments, "strings" and 'c' characters, #RRGGBB colours); UseBASIC
    /// switches to the BASIC rules (keywords and functions in any case, REM and ' remarks). Colours
    /// are 0xAABBGGRR.
    /// </summary>
    public class SyntaxHighlighter : Object
    {
        public const uint PLAIN = 0xFFFFFFFF;
        public const uint KEYWORD = 0xFFD69C56;
        public const uint NAME = 0xFFB0C94E;
        public const uint STRING = 0xFF7891CE;
        public const uint NUMBER = 0xFFA8CEB5;
        public const uint COMMENT = 0xFF55996A;

        protected bool isBasic;
        protected HashSet<string> keywords;

        /// <summary>
        /// Liquid class names, or BASIC functions.
        /// </summary>
        protected HashSet<string> names;

        public SyntaxHighlighter(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return isBasic ? "SyntaxHighlighter (BASIC)" : "SyntaxHighlighter";
        }

        public new void Constructor()
        {
            base.Constructor();
            isBasic = false;
            keywords = new HashSet<string>(Code.GetKeywords().Split('|'));
            names = new HashSet<string>(Code.GetClasses().Split('|'));
        }

        public void UseBASIC()
        {
            isBasic = true;
            keywords = new HashSet<string>(BasicCode.GetKeywords().Split('|'));
            names = new HashSet<string>(BasicCode.GetFunctions().Split('|'));
        }

        /// <summary>
        /// Colours the cells from start to end inclusive. In BASIC, keywords are also shown
        /// capitalized.
        /// </summary>
        public void Highlight(List<Text.Cell> cells, int start, int end)
        {
            start = Math.Max(start, 0);
            end = Math.Min(end, cells.Count - 1);
            if (start > end)
                return;

            var isKeyword = new bool[end - start + 1];
            var colors = new uint[end - start + 1];
            scan(i => cells[i].Char, start, end, start, isKeyword, colors);

            for (int i = start; i <= end; i++)
            {
                Text.Cell cell = cells[i];
                cell.Ink = colors[i - start];
                cell.IsCapitalized = isBasic && isKeyword[i - start];
                cells[i] = cell;
            }
        }

        /// <summary>
        /// Both arrays hold one entry per character of text; the entries from start to end
        /// inclusive are filled, the others stay false and 0.
        /// </summary>
        public void Highlight(string text, int start, int end, out bool[] isKeyword, out uint[] colors)
        {
            isKeyword = new bool[text.Length];
            colors = new uint[text.Length];

            start = Math.Max(start, 0);
            end = Math.Min(end, text.Length - 1);
            if (start <= end)
                scan(i => text[i], start, end, 0, isKeyword, colors);
        }

        private static bool isWordChar(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }

        /// <summary>
        /// Splits at(start..end) into tokens and writes each token's colour (and whether it is a
        /// keyword) at index - offset.
        /// </summary>
        private void scan(Func<int, char> at, int start, int end, int offset, bool[] isKeyword, uint[] colors)
        {
            int i = start;

            while (i <= end)
            {
                char ch = at(i);
                char next = i < end ? at(i + 1) : '\0';
                int j = i + 1;
                uint color = PLAIN;
                bool keyword = false;

                if (isBasic ? ch == '\'' : ch == '/' && next == '/')
                {
                    // A comment runs to the end of the line.
                    while (j <= end && at(j) != '\n') j++;
                    color = COMMENT;
                }
                else if (!isBasic && ch == '/' && next == '*')
                {
                    j = i + 2;
                    while (j <= end && !(at(j) == '/' && at(j - 1) == '*' && j > i + 2)) j++;
                    j = Math.Min(j + 1, end + 1);
                    color = COMMENT;
                }
                else if (ch == '"' || (!isBasic && ch == '\''))
                {
                    // A string ends at its closing quote or at the end of the line. Liquid
                    // escapes the next character with a backslash.
                    while (j <= end && at(j) != ch && at(j) != '\n')
                        j += !isBasic && at(j) == '\\' ? 2 : 1;
                    j = Math.Min(j + 1, end + 1);
                    color = STRING;
                }
                else if (char.IsDigit(ch) || (!isBasic && ch == '#' && Uri.IsHexDigit(next)))
                {
                    // Digits, suffixes and hex letters: 42, 1.5f, 10L, 0x1F, #FF8000.
                    while (j <= end && (isWordChar(at(j)) || at(j) == '.')) j++;
                    color = NUMBER;
                }
                else if (char.IsLetter(ch) || ch == '_')
                {
                    while (j <= end && isWordChar(at(j))) j++;
                    if (isBasic && j <= end && at(j) == '$') j++;

                    var word = new char[j - i];
                    for (int k = i; k < j; k++) word[k - i] = at(k);
                    string s = isBasic ? new string(word).ToLower() : new string(word);

                    if (keywords.Contains(s))
                    {
                        color = KEYWORD;
                        keyword = true;

                        if (isBasic && s == "rem")
                        {
                            // REM is a keyword; the rest of the line is its remark.
                            for (int k = i; k < j; k++)
                            {
                                colors[k - offset] = KEYWORD;
                                isKeyword[k - offset] = true;
                            }
                            i = j;
                            while (j <= end && at(j) != '\n') j++;
                            color = COMMENT;
                            keyword = false;
                        }
                    }
                    else if (names.Contains(s))
                    {
                        color = NAME;
                        // BASIC functions are reserved words too, so they show capitalized.
                        keyword = isBasic;
                    }
                }

                for (int k = i; k < j; k++)
                {
                    colors[k - offset] = color;
                    isKeyword[k - offset] = keyword;
                }

                i = j;
            }
        }

        protected override void shutdown()
        {
            keywords = null;
            names = null;
            base.shutdown();
        }
    }
}
