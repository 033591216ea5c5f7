/*
 * Resolves a family's four style files, "-Regular", "-RegularItalic", "-Bold" and "-BoldItalic"
 * plus an extension, and falls back to another file when a variant is missing. It creates and
 * caches one Font per style and size through ObjectFactory, with this family as owner. Get
 * dispatches by style and throws for styles without a file. Clear and shutdown free every cached
 * font through the object pool.
 */
using System.Collections.Generic;
using System.IO;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class FontFamily : Object
    {
        /// <summary>
        /// Get handles only Regular, RegularItalic, Bold and BoldItalic; None, Light and
        /// LightItalic throw NotImplementedException.
        /// </summary>
        public enum Style
        {
            None = 0,
            Light = 1,
            LightItalic = 2,
            Regular = 3,
            RegularItalic = 4,
            Bold = 5,
            BoldItalic = 6
        }

        protected string tag;

        protected string name;

        protected string path;

        protected string pathRegular;
        protected string pathRegularItalic;

        protected string pathBold;
        protected string pathBoldItalic;

        /// <summary>
        /// Caches keyed by font size; each Font in them holds a pool reference that Clear frees.
        /// </summary>
        protected Dictionary<int, Font> fontRegular;
        protected Dictionary<int, Font> fontRegularItalic;

        protected Dictionary<int, Font> fontBold;
        protected Dictionary<int, Font> fontBoldItalic;

        public string Tag { get { return tag; } }

        public string Name { get { return name; } }

        public FontFamily(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "FontFamily (Name: \"" + name + "\"";
        }

        public void Constructor(string tag, string name, string path, string fileExtension)
        {
            Constructor();

            this.tag = tag;

            this.name = name;
            this.path = path;

            // The caches are created before the Regular check, so Clear and shutdown work even
            // when construction stops early.
            fontRegular = new Dictionary<int, Font>();
            fontRegularItalic = new Dictionary<int, Font>();

            fontBold = new Dictionary<int, Font>();
            fontBoldItalic = new Dictionary<int, Font>();

            // The Regular file is required. If it is missing, FileNotFound is raised and
            // construction stops before the other paths are set.
            pathRegular = path + "-Regular" + fileExtension;
            string fullPathRegular = process.FileManager.GetFullPath(pathRegular);
            if (!File.Exists(fullPathRegular))
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(pathRegular));
                return;
            }
            else pathRegular = fullPathRegular;

            // Fallbacks: RegularItalic and Bold use the Regular file, and BoldItalic uses the Bold
            // path, which may itself be the Regular file. If only -Regular and -Bold exist,
            // BoldItalic loads the Bold file.
            pathRegularItalic = path + "-RegularItalic" + fileExtension;
            string fullPathRegularItalic = process.FileManager.GetFullPath(pathRegularItalic);
            if (!File.Exists(fullPathRegularItalic)) pathRegularItalic = pathRegular;
            else pathRegularItalic = fullPathRegularItalic;

            pathBold = path + "-Bold" + fileExtension;
            string fullPathBold = process.FileManager.GetFullPath(pathBold);
            if (!File.Exists(fullPathBold)) pathBold = pathRegular;
            else pathBold = fullPathBold;

            pathBoldItalic = path + "-BoldItalic" + fileExtension;
            string fullPathBoldItalic = process.FileManager.GetFullPath(pathBoldItalic);
            if (!File.Exists(fullPathBoldItalic)) pathBoldItalic = pathBold;
            else pathBoldItalic = fullPathBoldItalic;
        }

        /// <summary>
        /// Every cached font is freed, so the next Get of any size creates a new Font.
        /// </summary>
        public void Clear()
        {
            foreach (var entry in fontRegular)
            {
                sandbox.ObjectPool.Free(entry.Value);
            }
            fontRegular.Clear();

            foreach (var entry in fontRegularItalic)
            {
                sandbox.ObjectPool.Free(entry.Value);
            }
            fontRegularItalic.Clear();

            foreach (var entry in fontBold)
            {
                sandbox.ObjectPool.Free(entry.Value);
            }
            fontBold.Clear();

            foreach (var entry in fontBoldItalic)
            {
                sandbox.ObjectPool.Free(entry.Value);
            }
            fontBoldItalic.Clear();
        }

        /// <summary>
        /// Styles other than the four listed throw instead of falling back.
        /// </summary>
        public Font Get(int fontSize, Style style)
        {
            switch (style)
            {
                case Style.Regular: return GetRegular(fontSize);
                case Style.RegularItalic: return GetRegularItalic(fontSize);
                case Style.Bold: return GetBold(fontSize);
                case Style.BoldItalic: return GetBoldItalic(fontSize);
                default: throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// The first request for a size creates the Font, and later requests return the same
        /// object. A style that falls back to another file still gets its own Font in its own
        /// cache.
        /// </summary>
        public Font GetRegular(int fontSize)
        {
            Font font;

            if (!fontRegular.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathRegular, fontSize, thisId);
                fontRegular.Add(fontSize, font);
            }
            else font = fontRegular[fontSize];

            return font;
        }

        public Font GetRegularItalic(int fontSize)
        {
            Font font;

            if (!fontRegularItalic.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathRegularItalic, fontSize, thisId);
                fontRegularItalic.Add(fontSize, font);
            }
            else font = fontRegularItalic[fontSize];

            return font;
        }

        public Font GetBold(int fontSize)
        {
            Font font;

            if (!fontBold.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathBold, fontSize, thisId);
                fontBold.Add(fontSize, font);
            }
            else font = fontBold[fontSize];

            return font;
        }

        public Font GetBoldItalic(int fontSize)
        {
            Font font;

            if (!fontBoldItalic.ContainsKey(fontSize))
            {
                font = sandbox.ObjectFactory.NewFont(pathBoldItalic, fontSize, thisId);
                fontBoldItalic.Add(fontSize, font);
            }
            else font = fontBoldItalic[fontSize];

            return font;
        }

        /// <summary>
        /// Creates all four styles at one size in advance; later Get calls for that size return the
        /// cached fonts.
        /// </summary>
        public void Load(int fontSize)
        {
            GetRegular(fontSize);
            GetRegularItalic(fontSize);

            GetBold(fontSize);
            GetBoldItalic(fontSize);
        }

        protected override void shutdown()
        {
            Clear();

            base.shutdown();
        }
    }
}
