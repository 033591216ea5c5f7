/*
 * Specialises the code document for BASIC: after the general code setup it relabels the document
 * type, narrows the file filter to .bas and switches the highlighter, when one exists, to BASIC
 * rules. Two static helpers build the pipe-separated word lists a highlighter colours. One holds
 * keywords taken from a span of the Token enum plus fixed operator words, and the other a fixed
 * list of built-in function and constant names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiquidCompiler;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class BasicCode : Code
    {
        public BasicCode(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "BasicCode";
        }

        /// <summary>
        /// Runs Code's setup first, which sets a generic type and filter and creates the
        /// highlighter when asked. The two assignments after it then overwrite those values, so
        /// moving them above the base call would leave the document marked as generic code.
        /// </summary>
        public void Constructor(bool isSyntaxHighlighted)
        {
            base.Constructor(isSyntaxHighlighted);
            dataType = DataType.BasicCode;
            fileFilter = "BASIC files (*.bas)|*.bas";

            if (isSyntaxHighlighted)
            {
                // The highlighter is present here because the base call created it under the same
                // flag.
                syntaxHighlighter.UseBASIC();
            }
        }

        /// <summary>
        /// T must be an enum type, or Enum.GetValues throws ArgumentException.
        /// </summary>
        private static IEnumerable<T> getEnumValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// Builds a pipe-separated keyword list for the highlighter, e.g.
        /// "help|...|async|not|and|or|xor|mod|shl|shr".
        /// </summary>
        public static string GetKeywords()
        {
            string keywords = "";
            foreach (var token in getEnumValues<Token>())
            {
                // Relies on the Token enum order: only members declared from Help to Async, both
                // ends included, are keywords. A token added outside that span is not coloured.
                if (token >= Token.Help && token <= Token.Async)
                    keywords += token.ToString().ToLower() + "|";
            }

            // Appended after the loop, whose entries each end in '|', so the result never ends in
            // a stray separator; with no enum members in the span it is just these seven words.
            keywords += "not|and|or|xor|mod|shl|shr";

            return keywords;
        }

        public static string GetFunctions()
        {
            // Each quoted segment ends with '|' except the last; a segment added without it would
            // fuse its last name with the next segment's first into one entry.
            return "version$|" +
                   "true|false|empty$|" +
                   "pi|flick|" +
                   "vk_insert|vk_delete|vk_home|vk_end|vk_pageup|vk_pagedown|vk_backspace|vk_tab|vk_linefeed|vk_shifttab|vk_enter|vk_left|vk_right|vk_up|vk_down|vk_f1|vk_f2|vk_f3|vk_f4|vk_f5|vk_f6|vk_f7|vk_f8|vk_f9|vk_esc|vk_f10|vk_f11|vk_f12|vk_space|" +
                   "pxo_write|pxo_blend|pxo_min|pxo_max|pxo_and|pxo_or|pxo_xor|pxo_add|pxo_sub|pxo_avg|pxo_mult|pxo_zero|pxo_replace|pxo_alphatest|" +
                   "timer|" +
                   "time|elapsedtime|time$|date$|guid$|" +
                   "err|erl|" +
                   "inkey$|" +
                   "freefile|curdir$|rootdir$|" +
                   "cursorx|cursory|mousex|mousey|mousewheel|mousebutton|" +
                   "screenwidth|screenheight|fps|" +
                   "textcolumns|textrows|" +
                   "freetileset|freetilemap|freefont|freebitmap|freepattern|freelayer|freesprite|freesound|" +
                   "rndcolor|plasmacolor|" +
                   "installedvoices$|" +
                   "copilot|chaterror$|" +
                   "err$|" +
                   "val|str$|bin$|oct$|hex$|" +
                   "abs|atn|ceil|clamp|cos|deg|exp|floor|int|log|min|max|rad|range|rnd|round|sgn|sin|sqr|tan|" +
                   "asc|chr$|concat$|export$|hash|instr|lcase$|left$|len|ltrim$|mid$|parse$|parsecount|regexpr|regrepl$|right$|rtrim$|space$|strdelete$|strinsert$|strrepeat$|strreplace$|strreverse$|trim$|ucase$|using$|" +
                   "dir$|exists|eof|loc|lof|fileopen$|filesaveas$|" +
                   "dberror$|dbnames$|eoq|" +
                   "keydown|keyup|keypressed|" +
                   "hsv|rgb|getred|getgreen|getblue|getalpha|clut|colorpicker|" +
                   "tilemapcolumns|tilemaprows|char|char$|peektile|peekink|peekhighlight|gettile|shiftx|shifty|" +
                   "bitmapwidth|bitmapheight|peek|point|sample|copy$|sheetnames$|" +
                   "spritex|spritey|inside|intersect|touch|hover|clicked";
        }
    }
}
