/*
 * Loads glyphs for character codes 32 to 127 and precomputes per-character advance widths, a
 * fixed-width flag, the width of "...", an ascender, a descender and a line height. Measuring and
 * trimming walk a string by character code, skip codes not in isAvailable, and add up advances
 * from the width table. Methods that check isLoaded raise Denied and return 0 or an empty string
 * when the constructor stopped because the file was not found. dispose frees the GL font and
 * broadcasts "dispose" to subscribers.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class Font : Object
    {
        protected GLFont glFont;

        protected bool isLoaded;

        protected string path;

        protected string fontName;
        protected int fontSize;
        /// <summary>
        /// Keyed by character code; only codes 32 to 127 are added, all set to true.
        /// </summary>
        protected Dictionary<int, bool> isAvailable;
        protected bool isFixedWidth;
        /// <summary>
        /// Advance per character code, filled for the same codes as isAvailable.
        /// </summary>
        protected Dictionary<int, int> width;
        /// <summary>
        /// Width of "...", reserved by TrimEnd and TrimStart when they decide whether a character
        /// still fits.
        /// </summary>
        protected int ellipsisWidth;
        protected int ascender;
        protected int descender;
        protected int height;

        public GLFont GLFont { get { return glFont; } }

        public bool IsLoaded { get { return isLoaded; } }

        public string FontName { get { return fontName; } }

        public int FontSize { get { return fontSize; } }

        public bool IsFixedWidth { get { return isFixedWidth; } }

        public Dictionary<int, int> Width { get { return width; } }

        public int Ascender { get { return ascender; } }

        public int Descender { get { return descender; } }

        public int Height { get { return height; } }

        public Dictionary<int, GLCharacter> Characters { get { return glFont.Characters; } }

        public Font(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "Font (Path: \"" + path + "\", Name: \"" + fontName + "\"";
        }

        public void Constructor(string path, int fontSize)
        {
            Constructor();

            // FindMedia returns "" when the file is not found; the font then stays unloaded with
            // its tables null.
            string fullPath = process.FileManager.FindMedia(path);
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }

            // An inclusive range, 96 codes in all.
            int firstCode = 32;
            int lastCode = 127;

            glFont = Sprockets.Graphics.ResourceManager.LoadFont(fullPath, fontSize, firstCode, lastCode);
            // Set before the tables are built because GetWidth("...") below checks it.
            isLoaded = true;

            this.path = fullPath;

            fontName = glFont.FontName;
            // Name and size come from the loaded GL font rather than from the arguments.
            this.fontSize = glFont.FontSize;

            isAvailable = new Dictionary<int, bool>();

            isFixedWidth = false;

            width = new Dictionary<int, int>();

            ellipsisWidth = 0;

            ascender = 0;
            descender = 0;

            height = 0;

            for (int i = firstCode; i <= lastCode; i++) isAvailable[i] = true;

            // The font is fixed-width only when the smallest and largest advances are equal, for
            // example when every glyph advances 9.
            int minWidth = int.MaxValue;
            int maxWidth = int.MinValue;

            for (int i = firstCode; i <= lastCode; i++)
            {
                int w = glFont.Characters[i].Advance;
                width[i] = w;

                if (w < minWidth) minWidth = w;
                if (w > maxWidth) maxWidth = w;
            }

            isFixedWidth = minWidth == maxWidth;

            ellipsisWidth = GetWidth("...");

            // ascender is the tallest glyph texture; descender is the largest texture height minus
            // bearing Y, so a glyph 14 high with bearing 11 gives 3.
            for (int i = firstCode; i <= lastCode; i++)
            {
                int characterAscender = glFont.Characters[i].Texture.Height;
                if (characterAscender > ascender) ascender = characterAscender;
                int characterDescender = glFont.Characters[i].Texture.Height - glFont.Characters[i].Bearing.Y;
                if (characterDescender > descender) descender = characterDescender;
            }

            // Line height is the Size.Y of the glyph at code 72 plus 2.
            height = glFont.Characters[72].Size.Y + 2;

            // Registered so other objects can subscribe; dispose broadcasts it.
            RegisterEvent("dispose");
        }

        public int GetFullHeight()
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }

            // The sum of the glyph extents, while GetHeight returns the line height computed from
            // one glyph.
            return ascender + descender;
        }

        public int GetHeight()
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }

            return height;
        }

        /// <summary>
        /// Returns the index of the character whose span [position, position + width) contains x.
        /// Unavailable characters advance the index but take no width. With "ab" at 8 units each, x
        /// = 10 gives 1; x past the end or below 0 gives text.Length.
        /// </summary>
        public int GetIndex(string text, int x)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }

            int index = 0;
            int position = 0;

            foreach (int ch in text)
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    int w = width[ch];
                    if (x >= position && x < position + w)
                    {
                        return index;
                    }
                    position += w;
                }
                index++;
            }

            return index;
        }

        public int GetWidth(int ch)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }

            // Codes outside 32 to 127 measure as 0 instead of raising an error.
            if (!isAvailable.ContainsKey(ch)) return 0;
            if (!isAvailable[ch]) return 0;
            return width[ch];
        }

        public int GetWidth(string text)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }

            // The local shadows the field, hence this.width for the table.
            int width = 0;

            foreach (int ch in text)
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch]) width += this.width[ch];
            }

            return width;
        }

        public bool IsAvailable(int ch)
        {
            return isAvailable.ContainsKey(ch) && isAvailable[ch];
        }

        /// <summary>
        /// Keeps characters while width so far + the character + ellipsisWidth stays below
        /// maxWidth. At the first that does not fit, the last kept character becomes '.' and ".."
        /// is appended. With 10 units per character, ellipsisWidth 30 and maxWidth 65, "abcdef"
        /// keeps "abc" and returns "ab...". The ellipsis space is reserved for every character, so
        /// "abc" with maxWidth 35 returns "...". Unavailable characters are dropped from the
        /// result.
        /// </summary>
        public string TrimEnd(string text, int maxWidth)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return "";
            }

            StringBuilder trimmed = new StringBuilder();

            int width = 0;

            foreach (int ch in text)
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    if (width + this.width[ch] + ellipsisWidth >= maxWidth)
                    {
                        int length = trimmed.Length;
                        if (length > 0)
                        {
                            trimmed[length - 1] = '.';
                            trimmed.Append("..");
                        }
                        else trimmed.Append("...");

                        break;
                    }
                    else
                    {
                        trimmed.Append((char)ch);
                    }

                    width += this.width[ch];
                }
            }

            return trimmed.ToString();
        }

        /// <summary>
        /// Mirrors TrimEnd from the end: Reverse walks the string backwards and each kept character
        /// is inserted at position 0, so the tail keeps its order and the ellipsis goes in front.
        /// </summary>
        public string TrimStart(string text, int maxWidth)
        {
            if (!isLoaded)
            {
                RaiseError(ErrorCode.Denied, "");
                return "";
            }

            StringBuilder trimmed = new StringBuilder();

            int width = 0;

            foreach (int ch in text.Reverse())
            {
                if (isAvailable.ContainsKey(ch) && isAvailable[ch])
                {
                    if (width + this.width[ch] + ellipsisWidth >= maxWidth)
                    {
                        if (trimmed.Length > 0)
                        {
                            trimmed[0] = '.';
                            trimmed.Insert(0, "..");
                        }
                        else trimmed.Insert(0, "...");

                        break;
                    }
                    else
                    {
                        trimmed.Insert(0, (char)ch);
                    }

                    width += this.width[ch];
                }
            }

            return trimmed.ToString();
        }

        protected override void dispose()
        {
            // The GL font is freed before the "dispose" broadcast reaches subscribers.
            if (glFont != null) glFont.Free();
            BroadcastEvent("dispose", "");

            base.dispose();
        }

        protected override void shutdown()
        {
            glFont = null;

            base.shutdown();

            // The tables are dropped after base.shutdown has run.
            isAvailable = null;
            width = null;
        }
    }
}
