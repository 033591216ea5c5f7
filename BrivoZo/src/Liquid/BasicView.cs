/*
 * Backs a BASIC-style graphics and sound command set with a view that owns fixed tables of
 * numbered slots for tile sets, tile maps, fonts, bitmaps, patterns, layers, sprites and sounds,
 * plus a text screen, a copper bitmap, an optional code editor and a debugger panel. Most drawing
 * commands act on one renderTarget, which the Target commands, TileMapMode and BitmapMode point at
 * a tile map or bitmap; setRenderTarget copies the stored ink, pixel operator, mask, stipple,
 * pattern, tile set and font onto it, so drawing state follows the target. Slot commands act on an
 * active id chosen first by TileSet, TileMap, Bitmap, Pattern, Layer, Sprite or Sound. The replace
 * helpers move every layer, sprite and the render target onto a new object before the old one is
 * freed. Objects come from sandbox.ObjectFactory and go back through sandbox.ObjectPool.Free;
 * Constructor must run before any command, and shutdown releases everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiquidCompiler;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {
    /// <summary>
    /// Tables are arrays indexed directly by id, so id 3 reads entry 3 and entry 0 is never used.
    /// Tile set 1 and patterns 1 to 32 are built in, and the commands that would change them throw
    /// TileSetIsReadOnly or PatternIsReadOnly. In every other table slot 1 is an ordinary slot that
    /// starts out empty.
    /// </summary>
    public class BasicView : View {
        /// <summary>
        /// Slot wrappers for the resource tables: a null reference marks a free slot, which is what
        /// FreeTileSet, FreeTileMap, FreeFont, FreeBitmap, FreePattern and FreeSound scan for.
        /// </summary>
        public struct FatTileSet {
            public TileSet TileSet { get; set; }
        }

        /// <summary>
        /// The map in a slot may also be the one drawn by layer and sprite tile map sprites;
        /// replaceTileMap keeps those pointing at whatever the slot holds after a replacement.
        /// </summary>
        public struct FatTileMap {
            public TileMap TileMap { get; set; }
        }

        /// <summary>
        /// Fonts in slots are loaded by FontLoad; SetFont copies one of them into the view's
        /// drawing font for bitmap targets.
        /// </summary>
        public struct FatFont {
            public Font Font { get; set; }
        }

        /// <summary>
        /// A slot may also hold a Texture, which newTexture stores here as a Bitmap, so every
        /// bitmap command works on generated textures too.
        /// </summary>
        public struct FatBitmap {
            public Bitmap Bitmap { get; set; }
        }

        /// <summary>
        /// Holds a 32 by 32 bitmap; buildPatterns, PatternUseBitmap and PatternLoad reject any
        /// other size with PatternWrongSize.
        /// </summary>
        public struct FatPattern {
            public Bitmap Bitmap { get; set; }
        }

        /// <summary>
        /// Kind of source behind a layer or sprite slot. None, which is also the value of a fresh
        /// array entry, marks the slot as free for FreeLayer and FreeSprite, and most layer and
        /// sprite commands throw NoLayer or NoSprite on it.
        /// </summary>
        public enum Mode {
            None = 0,
            TileMap = 1,
            Bitmap = 2
        }

        /// <summary>
        /// State of one layer slot. At most one of TileMapId and BitmapId is non-zero, matching
        /// Mode. In tile map mode TileMapSprite holds the sprite and Sprite holds a pooled copy of
        /// it cast to Sprite, the handle the Layer commands use; in bitmap mode only Sprite is set.
        /// XSize and YSize are the base scale that LayerScale multiplies and LayerXYSize replaces;
        /// every layer path shown sets XStep and YStep to 1.0.
        /// </summary>
        public struct FatLayer {
            public Mode Mode { get; set; }
            public int TileMapId { get; set; }
            public int BitmapId { get; set; }
            public TileMapSprite TileMapSprite { get; set; }
            public Sprite Sprite { get; set; }
            public double XStep { get; set; }
            public double YStep { get; set; }
            public double XSize { get; set; }
            public double YSize { get; set; }
        }

        /// <summary>
        /// State of one sprite slot, laid out like FatLayer. Layer and Priority keep the layer
        /// number and the priority within it, so SpriteLayer and SpritePriority can rebuild the
        /// draw priority as Layer * PRIORITY_PER_LAYER + 1 + Priority after either one changes.
        /// XStep and YStep multiply the logical coordinates given to SpriteMove and
        /// SpriteMoveRelative to get pixels.
        /// </summary>
        public struct FatSprite {
            public Mode Mode { get; set; }
            public int TileMapId { get; set; }
            public int BitmapId { get; set; }
            public TileMapSprite TileMapSprite { get; set; }
            public Sprite Sprite { get; set; }
            public int Layer { get; set; }
            public int Priority { get; set; }
            public double XStep { get; set; }
            public double YStep { get; set; }
            public double XSize { get; set; }
            public double YSize { get; set; }
        }

        /// <summary>
        /// A null Sound marks a free sound slot; StopSounds stops the loaded ones without freeing
        /// them.
        /// </summary>
        public struct FatSound {
            public Sound Sound { get; set; }
        }

        /// <summary>
        /// Highest valid id of each table. The arrays are one entry longer because index 0 is
        /// skipped, and every id check compares against these.
        /// </summary>
        public const int MAX_TILESETS = 64;
        public const int MAX_TILEMAPS = 256;
        public const int MAX_FONTS = 16;
        public const int MAX_BITMAPS = 1024;
        public const int MAX_PATTERNS = 64;
        public const int MAX_LAYERS = 8;
        public const int MAX_SPRITES = 256;
        public const int MAX_SOUNDS = 256;
        /// <summary>
        /// Exclusive upper bound for a sprite's in-layer priority in SpritePriority; the animated
        /// Layer and Sprite commands also use it as the largest duration they accept.
        /// </summary>
        public const int MAX_PRIORITY = 1000000;
        /// <summary>
        /// Added above the last layer band for the text screen sprite and the debugger view: 1 +
        /// 1000001 * 8 makes 8000009, one above layer 8's own priority of 8000008.
        /// </summary>
        public const int RESERVED_PRIORITY = 1;
        /// <summary>
        /// Width of one layer's priority band, one more than MAX_PRIORITY. Layer L sits at L *
        /// 1000001 and its sprites at L * 1000001 + 1 + p with p from 0 to 999999, so the band tops
        /// out at L * 1000001 + 1000000, just below the next layer's base. Layer 1 runs from
        /// 1000001 to 2000001 and layer 2 starts at 2000002.
        /// </summary>
        public const int PRIORITY_PER_LAYER = 1000001;

        /// <summary>
        /// Drawing state held by the view itself. setRenderTarget copies it onto each new target,
        /// so choosing another bitmap or tile map keeps the current ink, pixel operator, mask and
        /// stipple.
        /// </summary>
        protected uint ink;
        protected uint highlight;
        /// <summary>
        /// 256 colors set by Palette and zeroed by ClearPalette; CustomTile passes the whole array
        /// to the tile set together with the row data.
        /// </summary>
        protected uint[] palette;
        protected PixelOperator pixelOperator;
        protected uint pixelMask;
        protected uint lineStipple;
        /// <summary>
        /// The view's own pooled copies made by setPattern, setTileSet and setFont, kept apart from
        /// the table slots; clearing a table leaves them in place, and shutdown frees them.
        /// </summary>
        protected Bitmap pattern;
        protected TileSet tileSet;
        protected Font font;
        /// <summary>
        /// Created only when Program.HasOpenAI is set, and BitmapImage tests the same flag before
        /// calling it.
        /// </summary>
        private ImageGenerator imageGenerator;
        /// <summary>
        /// A one-pixel-wide bitmap with one pixel per view row, so each pixel gives the color of
        /// one scanline; copperSprite stretches it across the view.
        /// </summary>
        protected Bitmap copper;
        protected Sprite copperSprite;

        /// <summary>
        /// Current id for each table, the slot that commands without an id argument act on. Each
        /// starts at 1 and goes back to 1 whenever its table is cleared.
        /// </summary>
        protected int activeTileSet;
        protected FatTileSet[] tileSets;
        protected int activeTileMap;
        protected FatTileMap[] tileMaps;
        protected int activeFont;
        protected FatFont[] fonts;
        protected int activeBitmap;
        protected FatBitmap[] bitmaps;
        protected int activePattern;
        protected FatPattern[] patterns;
        protected int activeLayer;
        protected FatLayer[] layers;
        protected int activeSprite;
        protected FatSprite[] sprites;
        protected int activeSound;
        protected FatSound[] sounds;
        protected Voice voice;

        /// <summary>
        /// The text screen and its sprite, rebuilt by every Screen call. The text properties and
        /// Text commands forward to textMap, so Screen must have run, which Constructor makes sure
        /// of.
        /// </summary>
        protected TextMap textMap;
        protected TextMapSprite textMapSprite;

        /// <summary>
        /// Set by RunEditor and released by StopEditor. While editMode is true and both editor
        /// objects are visible, renderChildren draws only the editor.
        /// </summary>
        protected bool editMode;
        protected CodeEditor codeEditor;
        protected TextMap editorTextMap;
        protected TextMapSprite editorTextMapSprite;

        /// <summary>
        /// Created by RunDebugger and drawn by renderChildren outside the object tree while
        /// visible.
        /// </summary>
        protected BasicDebuggerView basicDebuggerView;

        /// <summary>
        /// The object drawing commands act on: a TileMap, a Bitmap or null. Each command tests it
        /// with an as-cast and throws NoTileMap or NoBitmap when it is the wrong kind. The clear
        /// helpers null it before freeing whatever it points at, and the replace helpers move it to
        /// the new object.
        /// </summary>
        protected Object renderTarget;

        /// <summary>
        /// Read straight from textMap, so these values change whenever Screen replaces the text
        /// screen.
        /// </summary>
        public int Columns => textMap.Columns;

        public int Rows => textMap.Rows;

        public bool ShowCursor {
            get { return textMap.ShowCursor; }
            set { textMap.ShowCursor = value; }
        }

        public int CursorX => textMap.CursorX;

        public int CursorY => textMap.CursorY;

        public uint Ink => textMap.Ink;

        public uint Highlight => textMap.Highlight;

        public bool IsBlink => textMap.IsBlink;

        public bool IsBold => textMap.IsBold;

        public bool IsUnderline => textMap.IsUnderline;

        public string InputBuffer => textMap.InputBuffer;

        public bool[] LogicalLine => textMap.LogicalLine;

        public Bitmap Copper => copper;

        public int ActiveTileSet => activeTileSet;

        public int ActiveTileMap => activeTileMap;

        public int ActiveFont => activeFont;

        public int ActiveBitmap => activeBitmap;

        public int ActivePattern => activePattern;

        public int ActiveLayer => activeLayer;

        public int ActiveSprite => activeSprite;

        public int ActiveSound => activeSound;

        public bool EditMode => editMode;

        public TextMap TextMap => textMap;

        public TextMapSprite TextMapSprite => textMapSprite;

        public CodeEditor CodeEditor => codeEditor;

        /// <summary>
        /// Only hands the sandbox and id to the base View; tables, assets and the text screen are
        /// built later by Constructor, which must run before any command.
        /// </summary>
        public BasicView(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id) { }

        /// <summary>
        /// Reports the viewWidth and viewHeight fields of the base View.
        /// </summary>
        public override string Inspect() {
            return $"BasicView (Size: {viewWidth}x{viewHeight})";
        }

        /// <summary>
        /// Sets up all view state. Order matters: the tables must exist before buildTileSets and
        /// buildPatterns fill their built-in slots, the patterns must exist before resetPattern
        /// reads slot 1, and Screen must build textMap before anything forwards to it. It leaves no
        /// render target, so drawing commands throw until a mode or Target command picks one.
        /// </summary>
        public void Constructor(int width, int height) {
            base.Constructor(width, height);

            ink = uint.MaxValue; // White
            highlight = 0x00000000; // Transparent
            // All 256 entries start at zero.
            palette = new uint[256];
            pixelOperator = PixelOperator.Write;
            pixelMask = uint.MaxValue;
            lineStipple = uint.MaxValue;

            // Without this flag imageGenerator stays null, and BitmapImage throws NoCopilot before
            // reaching it.
            if (Program.HasOpenAI) {
                imageGenerator = sandbox.ObjectFactory.NewImageGenerator(thisId);
            }

            // Make the copper bitmap.
            copper = sandbox.ObjectFactory.NewBitmap(1, height, thisId);
            // The sprite is anchored at its top-left corner at (0, 0) and scaled by the view width
            // horizontally only, so the 1 by height bitmap covers the view: with a view 640 wide
            // each copper pixel becomes a 640-pixel line. It is kept out of the render tree and
            // hidden; renderChildren draws it itself, before the tree, once CopperShow makes it
            // visible.
            copperSprite = sandbox.ObjectFactory.NewSprite(copper, thisId);
            copperSprite.IncludeInRenderTree = false;
            copperSprite.Hide();
            copperSprite.Priority = -1;
            copperSprite.AnchorX = 0.0f;
            copperSprite.AnchorY = 0.0f;
            copperSprite.Move(0, 0);
            copperSprite.Scale(width, 1.0);

            // Id of zero is reserved as a null.
            activeTileSet = 1;
            // Index 0 is left unused so that 0 can mean "no slot". Each table holds MAX + 1
            // entries and ids run from 1 to MAX.
            tileSets = new FatTileSet[MAX_TILESETS + 1];
            // Puts the built-in C64 tile set into slot 1, the only tile set slot filled at start.
            buildTileSets();

            activeTileMap = 1;
            tileMaps = new FatTileMap[MAX_TILEMAPS + 1];

            activeFont = 1;
            fonts = new FatFont[MAX_FONTS + 1];

            activeBitmap = 1;
            bitmaps = new FatBitmap[BasicView.MAX_BITMAPS + 1];

            activePattern = 1;
            patterns = new FatPattern[MAX_PATTERNS + 1];
            // Fills all 64 pattern slots: ids 1 to 32 are built in and 33 to 64 start as blank 32
            // by 32 bitmaps.
            buildPatterns();

            activeLayer = 1;
            layers = new FatLayer[MAX_LAYERS + 1];

            activeSprite = 1;
            sprites = new FatSprite[MAX_SPRITES + 1];

            activeSound = 1;
            sounds = new FatSound[MAX_SOUNDS + 1];

            // A fresh voice; ClearVoice swaps it for a new one, while clearVoice leaves it null.
            voice = sandbox.ObjectFactory.NewVoice(thisId);

            // No target yet, so drawing commands throw NoBitmap or NoTileMap until one is chosen.
            renderTarget = null;

            // Gives the view its default drawing pattern, tile set and font before any target
            // exists, then Screen(2) builds the text screen from the small font set.
            resetPattern();
            resetTileSet();
            resetFont();
            Screen(2);
            SetBorderColor(0xFF000000); // Non-transparent black.
            SetBackgroundColor(0x00000000); // Transparent.

            // With isLocked set, renderChildren translates by x1 and y1 alone and ignores xOffset
            // and yOffset.
            isLocked = true;
        }

        #region Reset Assets

        /// <summary>
        /// Makes pattern 1 the drawing pattern; it relies on buildPatterns having filled slot 1,
        /// since setPattern throws NoPattern on null.
        /// </summary>
        void resetPattern() {
            setPattern(patterns[1].Bitmap);
        }

        /// <summary>
        /// Loads a separate C64 tile set, lets setTileSet keep its own pooled copy, then frees the
        /// loaded instance, so the drawing tile set comes from its own load and not from
        /// tileSets[1].
        /// </summary>
        void resetTileSet() {
            TileSet tileSet = sandbox.ResourceManager.LoadC64TileSet(thisId);
            setTileSet(tileSet);
            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;
        }

        /// <summary>
        /// The default drawing font is the Sans resource font at size 15, regular style; setFont
        /// keeps its own copy, and the font table slots stay empty.
        /// </summary>
        void resetFont() {
            setFont(sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular));
        }

        #endregion Reset Assets

        #region Clear

        /// <summary>
        /// Frees every slot, slot 1 included, and leaves nulls. activeTileSet falls back to 1 when
        /// its slot is freed. ClearTileSets rebuilds slot 1 afterwards; shutdown leaves the table
        /// empty.
        /// </summary>
        void clearTileSets() {
            if (tileSets != null) {
                for (int tileSetId = 1; tileSetId < tileSets.Length; tileSetId++) {
                    TileSet tileSet = tileSets[tileSetId].TileSet;
                    if (activeTileSet == tileSetId) activeTileSet = 1; // 1 is set 0 which is always retro.
                    sandbox.ObjectPool.Free(tileSet);
                    tileSet = null;
                    tileSets[tileSetId].TileSet = null;
                }
            }
        }

        /// <summary>
        /// Fills only slot 1, from its own C64 tile set load; slots 2 to 64 stay null until
        /// TileSetNew, TileSetCopy or TileSetLoad fill them.
        /// </summary>
        void buildTileSets() {
            tileSets[1].TileSet = sandbox.ResourceManager.LoadC64TileSet(thisId);
        }

        /// <summary>
        /// Frees every tile map slot. The render target is dropped before a map it points at is
        /// freed, so renderTarget never keeps a freed map; the bitmap and pattern helpers below use
        /// the same order.
        /// </summary>
        void clearTileMaps() {
            if (tileMaps != null) {
                for (int i = 1; i < tileMaps.Length; i++) {
                    TileMap tileMap = tileMaps[i].TileMap;

                    // If this tilemap is the render target, 
                    if (renderTarget == tileMap) clearRenderTarget();
                    sandbox.ObjectPool.Free(tileMap);
                    tileMap = null;
                    tileMaps[i].TileMap = null;
                }
            }
        }

        /// <summary>
        /// Frees the font slots only; the drawing font in the font field is a separate object and
        /// stays in place.
        /// </summary>
        void clearFonts() {
            if (fonts != null) {
                for (int i = 1; i < fonts.Length; i++) {
                    Font font = fonts[i].Font;
                    sandbox.ObjectPool.Free(font);
                    font = null;
                    fonts[i].Font = null;
                }
            }
        }

        /// <summary>
        /// Also frees textures put here by BitmapTexture, since they share this table.
        /// </summary>
        void clearBitmaps() {
            if (bitmaps != null) {
                for (int i = 1; i < bitmaps.Length; i++) {
                    Bitmap bitmap = bitmaps[i].Bitmap;

                    // If this bitmap is the render target, 
                    if (renderTarget == bitmap) clearRenderTarget();
                    sandbox.ObjectPool.Free(bitmap);
                    bitmap = null;
                    bitmaps[i].Bitmap = null;
                }
            }
        }

        /// <summary>
        /// Frees all pattern slots, the built-in ids 1 to 32 included; ClearPatterns rebuilds them
        /// with buildPatterns.
        /// </summary>
        void clearPatterns() {
            if (patterns != null) {
                for (int i = 1; i < patterns.Length; i++) {
                    Bitmap pattern = patterns[i].Bitmap;

                    // If this bitmap is the render target, 
                    if (renderTarget == pattern) clearRenderTarget();
                    sandbox.ObjectPool.Free(pattern);
                    pattern = null;
                    patterns[i].Bitmap = null;
                }
            }
        }

        /// <summary>
        /// Fills ids 1 to 64 in three ways: id 2 is drawn here as a checkerboard, ids 1 and 3 to 32
        /// come from Brush-N.png files in the assets Brushes folder, and ids 33 to 64 are blank 32
        /// by 32 bitmaps that TargetPattern can draw into.
        /// </summary>
        void buildPatterns() {
            for (int patternId = 1; patternId < patterns.Length; patternId++) {
                Bitmap pattern;

                if (patternId == 2) {
                    pattern = sandbox.ObjectFactory.NewBitmap(32, 32, thisId);

                    // i walks the 32 by 32 pixels row by row, so it equals y * 32 + x. flip starts
                    // true and toggles at each row that is a multiple of 8 and at each x that is a
                    // multiple of 8; four toggles per row bring it back, so rows 0 to 7 set x 0-7
                    // and 16-23, and rows 8 to 15 set x 8-15 and 24-31, giving 8-pixel squares
                    // with the top-left square set.
                    int i = 0;
                    bool flip = true;

                    for (int y = 0; y < 32; y++) {
                        if (y % 8 == 0) flip = !flip;

                        for (int x = 0; x < 32; x++) {
                            if (x % 8 == 0) flip = !flip;

                            if (flip) {
                                pattern.FastPoke(i, 0xFFFFFFFF);
                            }

                            i++;
                        }
                    }
                }
                else if (patternId <= 32) {
                    // Files are loaded by id, so pattern 5 comes from Brush-5.png; a file that is
                    // not 32 by 32 aborts the whole build with PatternWrongSize.
                    string filename = $"Brush-{patternId}.png";
                    string path = Program.AssetsPath + $"Brushes\\" + filename;
                    pattern = sandbox.ObjectFactory.NewBitmap(path, thisId);
                    if (pattern.Width != 32 || pattern.Height != 32) throw new BasicException(BasicError.PatternWrongSize);
                }
                else {
                    // Patterns 33 to 64 are the writable ones; FreePattern, TargetPattern and
                    // PatternLoad all work from id 33 up.
                    pattern = sandbox.ObjectFactory.NewBitmap(32, 32, thisId);
                }

                patterns[patternId].Bitmap = pattern;
            }
        }

        /// <summary>
        /// Frees the two sprite objects of each layer, dropping the render target first when it is
        /// the tile map or image behind one of them. The tile maps and bitmaps themselves belong to
        /// their tables and are not freed here.
        /// </summary>
        void clearLayers() {
            if (layers != null) {
                for (int i = 1; i < layers.Length; i++) {
                    TileMapSprite tileMapSprite = layers[i].TileMapSprite;
                    Sprite sprite = layers[i].Sprite;

                    // Both the tile map and the image case are tested, since a layer slot may hold
                    // either kind of source.
                    if ((tileMapSprite != null && renderTarget == tileMapSprite.TileMap) || (sprite != null && renderTarget == sprite.Image)) clearRenderTarget();
                    sandbox.ObjectPool.Free(tileMapSprite);
                    tileMapSprite = null;
                    sandbox.ObjectPool.Free(sprite);
                    sprite = null;

                    layers[i].TileMapSprite = null;
                    layers[i].Sprite = null;
                }
            }
        }

        /// <summary>
        /// Same steps as clearLayers, for the sprite table.
        /// </summary>
        void clearSprites() {
            if (sprites != null) {
                for (int i = 1; i < sprites.Length; i++) {
                    TileMapSprite tileMapSprite = sprites[i].TileMapSprite;
                    Sprite sprite = sprites[i].Sprite;

                    if ((tileMapSprite != null && renderTarget == tileMapSprite.TileMap) || (sprite != null && renderTarget == sprite.Image)) clearRenderTarget();
                    sandbox.ObjectPool.Free(tileMapSprite);
                    tileMapSprite = null;
                    sandbox.ObjectPool.Free(sprite);
                    sprite = null;

                    sprites[i].TileMapSprite = null;
                    sprites[i].Sprite = null;
                }
            }
        }

        /// <summary>
        /// Frees each loaded sound; stopSounds below only stops them and keeps them loaded.
        /// </summary>
        void clearSounds() {
            if (sounds != null) {
                for (int i = 1; i < sounds.Length; i++) {
                    Sound sound = sounds[i].Sound;
                    sandbox.ObjectPool.Free(sound);
                    sound = null;
                    sounds[i].Sound = null;
                }
            }
        }

        void stopSounds() {
            if (sounds != null) {
                for (int i = 1; i < sounds.Length; i++) {
                    Sound sound = sounds[i].Sound;

                    if (sound != null) {
                        sound.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Frees the voice and leaves it null, so the Voice commands throw NoVoice until ClearVoice
        /// creates a new one.
        /// </summary>
        public void clearVoice() {
            sandbox.ObjectPool.Free(voice);
            voice = null;
        }
        #endregion Clear

        /// <summary>
        /// Returns the view to a blank program state: opaque black background, default ink and
        /// drawing state, zeroed palette, hidden copper, and every table cleared with its built-ins
        /// restored. The text screen keeps its current mode.
        /// </summary>
        public void ClearAll() {
            SetBackgroundColor(0xFF000000); // Non-transparent black.

            ink = 0xffffffff;
            highlight = 0x00000000;
            pixelOperator = PixelOperator.Write;
            pixelMask = 0xffffffff;
            lineStipple = 0xffffffff;
            ClearPalette();
            ClearCopper();
            ClearTileSets();
            ClearTileMaps();
            ClearFonts();
            ClearBitmaps();
            ClearPatterns();
            ClearLayers();
            ClearSprites();
            ClearSounds();
            ClearVoice();

            // The text screen is only cleared with character code 32 and its ink, highlight,
            // blink, bold and underline reset to the same defaults as the view's ink and highlight
            // above.
            textMap.Clear(32);
            textMap.Ink = 0xffffffff;
            textMap.Highlight = 0x00000000;
            textMap.Blink(false);
            textMap.Bold(false);
            textMap.Underline(false);
        }

        // Palette commands.
        public void ClearPalette() {
            // Sets all 256 entries to zero and keeps the array itself.
            for (int i = 0; i < 256; i++) {
                palette[i] = 0x00000000;
            }
        }

        // Copper commands.
        public void ClearCopper() {
            // Zeroes every scanline color and hides the copper sprite, whereas CopperClear only
            // zeroes the colors.
            copper.Clear(0);
            copperSprite.Hide();
        }

        // Tile Set Commands.
        public void ClearTileSets() {
            // Frees every tile set, starts a fresh table with active id 1, reloads built-in slot 1
            // and resets the drawing tile set, which setTileSet also pushes to a bitmap render
            // target.
            clearTileSets();
            tileSets = null;
            activeTileSet = 1;
            tileSets = new FatTileSet[MAX_TILESETS + 1];
            buildTileSets();
            resetTileSet();
        }

        // Tile Map Commands.
        public void ClearTileMaps() {
            // No tile map is built in, so the new table starts empty and FreeTileMap returns 1.
            clearTileMaps();
            tileMaps = null;
            activeTileMap = 1;
            tileMaps = new FatTileMap[MAX_TILEMAPS + 1];
        }

        // Font Commands.
        public void ClearFonts() {
            // Empties the font table and sets the drawing font back to the default resource font.
            clearFonts();
            fonts = null;
            activeFont = 1;
            fonts = new FatFont[MAX_FONTS + 1];
            resetFont();
        }

        // Bitmap Commands.
        public void ClearBitmaps() {
            // A bitmap render target is dropped by clearBitmaps before it is freed, so after this
            // call no bitmap target remains.
            clearBitmaps();
            bitmaps = null;
            activeBitmap = 1;
            bitmaps = new FatBitmap[MAX_BITMAPS + 1];
        }

        // Pattern Commands.
        public void ClearPatterns() {
            // Rebuilds all 64 patterns from their sources and makes pattern 1 the drawing pattern
            // again; patterns 33 to 64 come back blank.
            clearPatterns();
            patterns = null;
            activePattern = 1;
            patterns = new FatPattern[MAX_PATTERNS + 1];
            buildPatterns();
            resetPattern();
        }

        // Layer Commands.
        public void ClearLayers() {
            // The new entries all have Mode.None, so every layer is free again, with layer 1
            // active.
            clearLayers();
            layers = null;
            activeLayer = 1;
            layers = new FatLayer[MAX_LAYERS + 1];
        }

        // Sprite Commands.
        public void ClearSprites() {
            clearSprites();
            sprites = null;
            activeSprite = 1;
            sprites = new FatSprite[MAX_SPRITES + 1];
        }

        // Sound Commands.
        public void StopSounds() {
            stopSounds();
        }

        public void ClearSounds() {
            clearSounds();
            sounds = null;
            activeSound = 1;
            sounds = new FatSound[MAX_SOUNDS + 1];
        }

        /// <summary>
        /// Unlike clearVoice, this leaves a usable new voice behind.
        /// </summary>
        public void ClearVoice() {
            clearVoice();
            voice = null;
            voice = sandbox.ObjectFactory.NewVoice(thisId);
        }

        #region Targets

        /// <summary>
        /// Leaves no target; drawing commands then throw until another one is chosen.
        /// </summary>
        void clearRenderTarget() {
            renderTarget = null;
        }

        /// <summary>
        /// A tile map only takes ink and highlight from the stored state; pixel operator, mask,
        /// stipple, pattern, tile set and font apply to bitmaps alone.
        /// </summary>
        void setRenderTarget(TileMap tileMap) {
            renderTarget = tileMap;
            tileMap.Ink = ink;
            tileMap.Highlight = highlight;
        }

        /// <summary>
        /// Copies every stored drawing setting onto the bitmap, so a bitmap picks up the current
        /// ink, operator, mask, stipple, pattern, tile set and font whenever it becomes the target.
        /// </summary>
        void setRenderTarget(Bitmap bitmap) {
            renderTarget = bitmap;
            bitmap.Ink = ink;
            bitmap.PixelOperator = pixelOperator;
            bitmap.PixelMask = pixelMask;
            bitmap.LineStipple = lineStipple;
            bitmap.SetPattern(pattern);
            bitmap.SetTileSet(tileSet);
            bitmap.SetFont(font);
        }

        /// <summary>
        /// Fills the current tile map target with character code 32; NoTileMap when the target is a
        /// bitmap or there is none.
        /// </summary>
        public void ClearTileMap() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Clear(32);
        }

        /// <summary>
        /// Clears the current bitmap target to color zero; NoBitmap when the target is a tile map
        /// or there is none.
        /// </summary>
        public void ClearBitmap() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Clear(0x000000000);
        }

        /// <summary>
        /// Selects the active tile set and, unlike the other Target commands, leaves renderTarget
        /// alone. It needs a loaded slot, whereas TileSet(id) also accepts an empty one.
        /// </summary>
        public void TargetTileSet(int tileSetId) {
            if (tileSetId < 1 || tileSetId > MAX_TILESETS) throw new BasicException(BasicError.IllegalQuantity);
            if (tileSets[tileSetId].TileSet == null) throw new BasicException(BasicError.NoTileSet);

            activeTileSet = tileSetId;
        }

        /// <summary>
        /// Makes a table tile map the render target and gives it the stored ink and highlight.
        /// </summary>
        public void TargetTileMap(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            setRenderTarget(tileMap);
        }

        public void TargetBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            setRenderTarget(bitmap);
        }

        /// <summary>
        /// Patterns 1 to 32 are built in and cannot be drawn on. The second check then only rejects
        /// ids below 1 or above 64, so id 5 gives PatternIsReadOnly, id 0 gives IllegalQuantity,
        /// and id 40 is targeted if its slot holds a bitmap.
        /// </summary>
        public void TargetPattern(int patternId) {
            if (patternId >= 1 && patternId <= 32) throw new BasicException(BasicError.PatternIsReadOnly);
            if (patternId < 33 || patternId > MAX_PATTERNS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap pattern = patterns[patternId].Bitmap;
            if (pattern == null) throw new BasicException(BasicError.NoBitmap);
            setRenderTarget(pattern);
        }

        /// <summary>
        /// Targets whatever the layer shows: the tile map behind its TileMapSprite in tile map
        /// mode, or its sprite's image cast to Bitmap in bitmap mode. A free layer throws NoLayer.
        /// </summary>
        public void TargetLayer(int layerId) {
            if (layerId < 1 || layerId > MAX_LAYERS) throw new BasicException(BasicError.IllegalQuantity);
            Mode layerMode = layers[layerId].Mode;

            switch (layerMode) {
                case Mode.TileMap:
                    TileMap tileMap = layers[layerId].TileMapSprite.TileMap;
                    setRenderTarget(tileMap);
                    return;
                case Mode.Bitmap: {
                    Bitmap bitmap = layers[layerId].Sprite.Image as Bitmap;
                    setRenderTarget(bitmap);
                    return;
                }
                default:
                    throw new BasicException(BasicError.NoLayer);
            }
        }

        /// <summary>
        /// Same as TargetLayer, except that a free layer clears the render target instead of
        /// throwing.
        /// </summary>
        public void TargetLayerSafe(int layerId) {
            if (layerId < 1 || layerId > MAX_LAYERS) throw new BasicException(BasicError.IllegalQuantity);
            Mode layerMode = layers[layerId].Mode;

            switch (layerMode) {
                case Mode.TileMap:
                    TileMap tileMap = layers[layerId].TileMapSprite.TileMap;
                    setRenderTarget(tileMap);
                    return;
                case Mode.Bitmap: {
                    Bitmap bitmap = layers[layerId].Sprite.Image as Bitmap;
                    setRenderTarget(bitmap);
                    return;
                }
                default:
                    clearRenderTarget();
                    return;
            }
        }

        /// <summary>
        /// Sprite counterpart of TargetLayer; a free sprite throws NoSprite.
        /// </summary>
        public void TargetSprite(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            Mode spriteMode = sprites[spriteId].Mode;

            switch (spriteMode) {
                case Mode.TileMap:
                    TileMap tileMap = sprites[spriteId].TileMapSprite.TileMap;
                    setRenderTarget(tileMap);
                    return;
                case Mode.Bitmap: {
                    Bitmap bitmap = sprites[spriteId].Sprite.Image as Bitmap;
                    setRenderTarget(bitmap);
                    return;
                }
                default:
                    throw new BasicException(BasicError.NoSprite);
            }
        }

        /// <summary>
        /// Same as TargetSprite, except that a free sprite clears the render target instead of
        /// throwing.
        /// </summary>
        public void TargetSpriteSafe(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            Mode spriteMode = sprites[spriteId].Mode;

            switch (spriteMode) {
                case Mode.TileMap:
                    TileMap tileMap = sprites[spriteId].TileMapSprite.TileMap;
                    setRenderTarget(tileMap);
                    return;
                case Mode.Bitmap: {
                    Bitmap bitmap = sprites[spriteId].Sprite.Image as Bitmap;
                    setRenderTarget(bitmap);
                    return;
                }
                default:
                clearRenderTarget();
                    return;
            }
        }
        #endregion Targets

        #region Modes

        /// <summary>
        /// Frees both sprite objects of the active layer and resets its slot to a free, unscaled
        /// state. The tile map or bitmap it showed stays in its table. The render target is cleared
        /// in every case, even when it pointed at something unrelated to this layer.
        /// </summary>
        public void NoMode() {
            TileMapSprite tileMapSprite = layers[activeLayer].TileMapSprite;
            Sprite sprite = layers[activeLayer].Sprite;

            sandbox.ObjectPool.Free(tileMapSprite);
            tileMapSprite = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;

            layers[activeLayer].Mode = Mode.None;
            layers[activeLayer].TileMapId = 0;
            layers[activeLayer].BitmapId = 0;
            layers[activeLayer].TileMapSprite = null;
            layers[activeLayer].Sprite = null;
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = 1.0;
            layers[activeLayer].YSize = 1.0;
            clearRenderTarget();
        }

        /// <summary>
        /// Turns the active layer into a tile map layer of columns by rows cells on built-in tile
        /// set 1 and makes that map the render target. fit chooses the scale; Center uses the xSize
        /// and ySize passed in.
        /// </summary>
        public void TileMapMode(int tileMapId, int columns, int rows, Fit fit = Fit.Center, double xSize = 1.0, double ySize = 1.0) {
            // Id 0 means: reuse the tile map the layer already shows when it is in tile map mode,
            // otherwise take the first free tile map slot. A full table gives 0 and an error.
            if (tileMapId == 0) {
                if (layers[activeLayer].Mode == Mode.TileMap) tileMapId = layers[activeLayer].TileMapId;
                else {
                    tileMapId = FreeTileMap();
                    if (tileMapId == 0) throw new BasicException(BasicError.NoTileSet);
                }
            }

            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            // Columns and rows are bounded by MAX_BITMAPS here, 1 to 1024 each.
            if (columns < 1 || columns > MAX_BITMAPS || rows < 1 || rows > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);

            // NoMode frees the layer's old sprites first. TileMap then selects the slot and
            // TileMapNew replaces its map with a fresh one on tile set 1; replaceTileMap moves any
            // other layer or sprite that showed the old map before freeing it.
            NoMode();
            TileMap(tileMapId);
            TileMapNew(columns, rows, 1);

            TileMap tileMap = tileMaps[tileMapId].TileMap;
            TileMapSprite tileMapSprite = sandbox.ObjectFactory.NewTileMapSprite(tileMap, thisId);
            tileMapSprite.Show();
            // Base of the layer's priority band: layer 3 draws at 3 * 1000001 = 3000003.
            tileMapSprite.Priority = activeLayer * PRIORITY_PER_LAYER;

            // Ratios of view size to the map's pixel size, used by the fit modes. For a 640 by 400
            // view and a map 320 by 100 pixels, ratioX is 2 and ratioY is 4, so Stretch gives 2 by
            // 4, Fill takes the larger ratio for 4 by 4, and Fit the smaller for 2 by 2.
            int tmWidth = tileMap.Width;
            int tmHeight = tileMap.Height;
            double ratioX = width / (double)tmWidth;
            double ratioY = height / (double)tmHeight;
            double maxRatio = Math.Max(ratioX, ratioY);
            double minRatio = Math.Min(ratioX, ratioY);

            // Every case except the default sets its own sizes or texture coordinates and then
            // jumps to Center, which alone moves the sprite to the view centre, applies the scale,
            // records the layer and sets the target. Tile keeps the passed sizes and repeats the
            // texture width / tmWidth times across and height / tmHeight times down.
            switch (fit) {
                case Fit.Stretch:
                    xSize = width / (double)tmWidth;
                    ySize = height / (double)tmHeight;
                    goto case Fit.Center;
                case Fit.Fill:
                    xSize = maxRatio;
                    ySize = maxRatio;
                    goto case Fit.Center;
                case Fit.Fit:
                    xSize = minRatio;
                    ySize = minRatio;
                    goto case Fit.Center;
                case Fit.Tile:
                    tileMapSprite.SetTextureCoordinates(0, 0, width / (float)tmWidth, height / (float)tmHeight, width, height);
                    goto case Fit.Center;
                case Fit.Center:
                    tileMapSprite.Move(width / 2, height / 2);
                    tileMapSprite.Scale(xSize, ySize);
                    layers[activeLayer].Mode = Mode.TileMap;
                    layers[activeLayer].TileMapId = tileMapId;
                    layers[activeLayer].BitmapId = 0;
                    layers[activeLayer].TileMapSprite = tileMapSprite;
                    // Sprite gets a pooled copy of the same tile map sprite, cast to Sprite, which
                    // is the handle the Layer commands use.
                    layers[activeLayer].Sprite = sandbox.ObjectPool.Copy(tileMapSprite) as Sprite;
                    layers[activeLayer].XStep = 1.0;
                    layers[activeLayer].YStep = 1.0;
                    layers[activeLayer].XSize = xSize;
                    layers[activeLayer].YSize = ySize;
                    setRenderTarget(tileMap);
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// Bitmap counterpart of TileMapMode. The width and height parameters give the new bitmap's
        /// size and hide the view's fields, so the view size is read as this.width and this.height.
        /// </summary>
        public void BitmapMode(int bitmapId, int width, int height, Fit fit = Fit.Center, double xSize = 1.0, double ySize = 1.0) {
            if (bitmapId == 0) {
                if (layers[activeLayer].Mode == Mode.Bitmap) bitmapId = layers[activeLayer].BitmapId;
                else {
                    bitmapId = FreeBitmap();
                    if (bitmapId == 0) throw new BasicException(BasicError.NoBitmap);
                }
            }

            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            // Each side must be between 1 and Graphics.MaxTextureSize, the same limits BitmapNew
            // applies.
            if (width < 1 || height < 1) throw new BasicException(BasicError.BitmapTooSmall);
            if (width > Graphics.MaxTextureSize || height > Graphics.MaxTextureSize) throw new BasicException(BasicError.BitmapTooBig);

            // NoMode, Bitmap and BitmapNew free the layer's old sprites and replace the bitmap in
            // the chosen slot; replaceBitmap moves other users of the old bitmap to the new one.
            NoMode();
            Bitmap(bitmapId);
            BitmapNew(width, height);

            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            Sprite sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
            sprite.Show();
            sprite.Priority = activeLayer * PRIORITY_PER_LAYER;

            // Same fit arithmetic as TileMapMode, view size over bitmap size: a 320 by 100 bitmap
            // on a 640 by 400 view gives 2 and 4.
            double ratioX = (double)this.width / width;
            double ratioY = (double)this.height / height;
            double maxRatio = Math.Max(ratioX, ratioY);
            double minRatio = Math.Min(ratioX, ratioY);

            switch (fit) {
                case Fit.Stretch:
                    xSize = (double)this.width / width;
                    ySize = (double)this.height / height;
                    goto case Fit.Center;
                case Fit.Fill:
                    xSize = maxRatio;
                    ySize = maxRatio;
                    goto case Fit.Center;
                case Fit.Fit:
                    xSize = minRatio;
                    ySize = minRatio;
                    goto case Fit.Center;
                case Fit.Tile:
                    sprite.SetTextureCoordinates(0, 0, this.width / (float)width, this.height / (float)height, this.width, this.height);
                    goto case Fit.Center;
                case Fit.Center:
                    sprite.Move(this.width / 2, this.height / 2);
                    sprite.Scale(xSize, ySize);
                    layers[activeLayer].Mode = Mode.Bitmap;
                    layers[activeLayer].TileMapId = 0;
                    layers[activeLayer].BitmapId = bitmapId;
                    layers[activeLayer].TileMapSprite = null;
                    layers[activeLayer].Sprite = sprite;
                    layers[activeLayer].XStep = 1.0;
                    layers[activeLayer].YStep = 1.0;
                    layers[activeLayer].XSize = xSize;
                    layers[activeLayer].YSize = ySize;
                    setRenderTarget(bitmap);
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }
        #endregion Modes

        /// <summary>
        /// Ink goes to three places: the stored value for later targets, the text screen, and the
        /// current target of either kind.
        /// </summary>
        public void ViewInk(uint ink) {
            this.ink = ink;

            textMap.Ink = ink;

            TileMap tileMap = renderTarget as TileMap;
            if (tileMap != null) {
                tileMap.Ink = ink;
                return;
            }

            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                bitmap.Ink = ink;
            }
        }

        /// <summary>
        /// Only a tile map target takes the highlight here; a bitmap target has none, and the
        /// stored value is applied when a tile map next becomes the target.
        /// </summary>
        public void ViewHighlight(uint highlight) {
            this.highlight = highlight;
            textMap.Highlight = highlight;

            TileMap tileMap = renderTarget as TileMap;
            if (tileMap != null) {
                tileMap.Highlight = highlight;
                return;
            }
        }

        #region Double Buffering

        /// <summary>
        /// Switches the current target, tile map or bitmap, to a single buffer; with no target of
        /// either kind the error thrown is NoBitmap. DoubleBuffer below works the same way.
        /// </summary>
        public void SingleBuffer() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap != null) {
                tileMap.SingleBuffer();
                return;
            }

            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                bitmap.SingleBuffer();
                return;
            }

            throw new BasicException(BasicError.NoBitmap);
        }

        public void DoubleBuffer() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap != null) {
                tileMap.DoubleBuffer();
                return;
            }

            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                bitmap.DoubleBuffer();
                return;
            }

            throw new BasicException(BasicError.NoBitmap);
        }

        /// <summary>
        /// Only a target already switched to double buffering can swap; a single-buffered one
        /// throws TileMapSingleBuffer or BitmapSingleBuffer.
        /// </summary>
        public void SwapBuffers() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap != null) {
                if (!tileMap.DoubleBuffered) throw new BasicException(BasicError.TileMapSingleBuffer);
                tileMap.SwapBuffers(false);
                return;
            }

            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) {
                if (!bitmap.DoubleBuffered) throw new BasicException(BasicError.BitmapSingleBuffer);
                bitmap.SwapBuffers(false);
                return;
            }

            throw new BasicException(BasicError.NoBitmap);
        }
        #endregion Double Buffering

        #region Tiles

        /// <summary>
        /// Looks the character up in the active tile set slot, not in the drawing copy held in the
        /// tileSet field.
        /// </summary>
        public int Char(int ch) {
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            return tileSet.LookupChar(ch);
        }

        public string Char(string text) {
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            return tileSet.LookupChar(text);
        }

        /// <summary>
        /// Indexes run from 0 to 255; the colors take effect the next time CustomTile draws rows.
        /// </summary>
        public void Palette(int index, uint color) {
            if (palette == null) throw new BasicException(BasicError.NoPalette);
            if (index < 0 || index > 255) throw new BasicException(BasicError.IllegalQuantity);
            palette[index] = color;
        }

        /// <summary>
        /// The four tile edits refuse built-in set 1 and need the active slot loaded; ClearTile
        /// clears the tile to color zero.
        /// </summary>
        public void ClearTile(int tile) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            tileSet.ClearTile(tile, 0x00000000);
        }

        /// <summary>
        /// Draws one scan line of a tile from a data string, with colors taken from the view
        /// palette.
        /// </summary>
        public void CustomTile(int tile, int scanLine, string data) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            tileSet.CustomTile(tile, scanLine, data, palette);
        }

        public void RollTile(int tile, ScrollDirection scrollDirection, int count = 1) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            tileSet.Roll(tile, scrollDirection, count);
        }

        public void ScrollTile(int tile, ScrollDirection scrollDirection, int count = 1) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            tileSet.Scroll(tile, scrollDirection, count);
        }

        /// <summary>
        /// Overloads without an id read the current tile map target; those with an id read a table
        /// slot and need no target. ShiftX, ShiftY and the bitmap size queries split the same way.
        /// </summary>
        public int TileMapColumns() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.Columns;
        }

        public int TileMapColumns(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.Columns;
        }

        public int TileMapRows() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.Rows;
        }

        public int TileMapRows(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.Rows;
        }

        /// <summary>
        /// Returns the map's SCX value, the horizontal shift set by Shift and ShiftRelative.
        /// </summary>
        public int ShiftX() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.SCX;
        }

        public int ShiftX(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.SCX;
        }

        public int ShiftY() {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.SCY;
        }

        public int ShiftY(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.SCY;
        }

        /// <summary>
        /// PokeTile, PokeInk and PokeHighlight address a cell by a single index, whereas GetTile
        /// and PutTile use x and y.
        /// </summary>
        public void PokeTile(int index, int tile) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.PokeTile(index, tile);
        }

        public void PokeInk(int index, uint ink) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.PokeInk(index, ink);
        }

        public void PokeHighlight(int index, uint highlight) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.PokeHighlight(index, highlight);
        }

        public int PeekTile(int index) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.PeekTile(index);
        }

        public uint PeekInk(int index) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.PeekInk(index);
        }

        public uint PeekHighlight(int index) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.PeekHighlight(index);
        }

        public int GetTile(int x, int y) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            return tileMap.GetTile(x, y);
        }

        public void PutTile(int x, int y, int tile) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.PutTile(x, y, tile, true);
        }

        public void PutTiles(int x, int y, string tiles) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.PutTiles(x, y, tiles, true);
        }

        /// <summary>
        /// A horizontal line is a Fill whose two corners share the same row; PutVLine shares the
        /// column instead.
        /// </summary>
        public void PutHLine(int x1, int x2, int y, int tile) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Fill(tile, x1, y, x2, y);
        }

        public void PutVLine(int x, int y1, int y2, int tile) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Fill(tile, x, y1, x, y2);
        }

        /// <summary>
        /// Four Fills, one per edge, with the corners written twice. For (2, 3) to (5, 7): rows 3
        /// and 7 from x 2 to 5, then columns 2 and 5 from y 3 to 7.
        /// </summary>
        public void PutRect(int x1, int y1, int x2, int y2, int tile) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Fill(tile, x1, y1, x2, y1);
            tileMap.Fill(tile, x1, y2, x2, y2);
            tileMap.Fill(tile, x1, y1, x1, y2);
            tileMap.Fill(tile, x2, y1, x2, y2);
        }

        /// <summary>
        /// A single Fill over the whole rectangle, corners included.
        /// </summary>
        public void PutRectFill(int x1, int y1, int x2, int y2, int tile) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Fill(tile, x1, y1, x2, y2);
        }

        public void Shift(int scx, int scy) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Shift(scx, scy);
        }

        /// <summary>
        /// Adds dx and dy to the current shift and wraps the result into the map's Width and
        /// Height. With Width 320 and SCX 300, dx 50 gives 350, wrapped to 30; from SCX 10, dx -50
        /// gives -40, wrapped to 280.
        /// </summary>
        public void ShiftRelative(int dx, int dy) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);

            int twidth = tileMap.Width;
            int theight = tileMap.Height;
            // Each delta must lie strictly inside -Width..Width, so one wrap by a single Width or
            // Height is enough.
            if (dx <= -twidth || dx >= twidth || dy <= -theight || dy >= theight) throw new BasicException(BasicError.IllegalQuantity);

            int scx = tileMap.SCX + dx;
            int scy = tileMap.SCY + dy;

            if (scx < 0) scx += twidth;
            else if (scx >= twidth) scx -= twidth;

            if (scy < 0) scy += theight;
            else if (scy >= theight) scy -= theight;

            tileMap.Shift(scx, scy);
        }

        /// <summary>
        /// The second overload of RollTileMap and of ScrollTileMap passes a rectangle from x1, y1
        /// to x2, y2 to the tile map along with the direction and count.
        /// </summary>
        public void RollTileMap(ScrollDirection scrollDirection, int count = 1) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Roll(scrollDirection, count);
        }

        public void RollTileMap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Roll(scrollDirection, x1, y1, x2, y2, count);
        }

        public void ScrollTileMap(ScrollDirection scrollDirection, int count = 1) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Scroll(scrollDirection, count);
        }

        public void ScrollTileMap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            TileMap tileMap = renderTarget as TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.Scroll(scrollDirection, x1, y1, x2, y2, count);
        }

        #endregion Tiles

        #region Bitmaps

        /// <summary>
        /// Does nothing when the argument is already the held pattern. Otherwise it frees the held
        /// copy, keeps a pooled copy of the argument and hands the argument itself to a bitmap
        /// target.
        /// </summary>
        void setPattern(Bitmap pattern) {
            if (pattern == null) throw new BasicException(BasicError.NoPattern);
            if (this.pattern != pattern) {
                sandbox.ObjectPool.Free(this.pattern);
                this.pattern = null;
                this.pattern = sandbox.ObjectPool.Copy(pattern) as Bitmap;

                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.SetPattern(pattern);
                }
            }
        }

        /// <summary>
        /// Same steps as setPattern, for the drawing tile set.
        /// </summary>
        void setTileSet(TileSet tileSet) {
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);
            if (this.tileSet != tileSet) {
                sandbox.ObjectPool.Free(this.tileSet);
                this.tileSet = null;
                this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;

                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.SetTileSet(tileSet);
                }
            }
        }

        /// <summary>
        /// Same steps as setPattern, for the drawing font.
        /// </summary>
        void setFont(Font font) {
            if (font == null) throw new BasicException(BasicError.NoFont);
            if (this.font != font) {
                sandbox.ObjectPool.Free(this.font);
                this.font = null;
                this.font = sandbox.ObjectPool.Copy(font) as Font;

                Bitmap bitmap = renderTarget as Bitmap;
                if (bitmap != null) {
                    bitmap.SetFont(font);
                }
            }
        }

        /// <summary>
        /// Width of the bitmap target; the overload below reads a table bitmap instead.
        /// </summary>
        public int BitmapWidth() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Width;
        }

        public int BitmapWidth(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Width;
        }

        public int BitmapHeight() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Height;
        }

        public int BitmapHeight(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Height;
        }

        /// <summary>
        /// The clip rectangle goes to the bitmap target only and is not part of the stored state,
        /// so a later target does not receive it.
        /// </summary>
        public void Clip(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Clip(x1, y1, x2, y2);
        }

        public void Smooth(bool linearFilter) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Smooth(linearFilter);
        }

        /// <summary>
        /// Needs a bitmap target, then stores the operator so later bitmap targets get it as well;
        /// SetPixelMask below works the same way.
        /// </summary>
        public void SetPixelOperator(PixelOperator pixelOperator) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            this.pixelOperator = pixelOperator;
            bitmap.PixelOperator = pixelOperator;
        }

        public void SetPixelMask(uint pixelMask) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            this.pixelMask = pixelMask;
            bitmap.PixelMask = pixelMask;
        }

        /// <summary>
        /// Unlike the operator and mask, the stipple may be set with no bitmap target; it is stored
        /// and applied when a bitmap becomes the target.
        /// </summary>
        public void SetLineStipple(uint lineStipple) {
            this.lineStipple = lineStipple;
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap != null) bitmap.LineStipple = lineStipple;
        }

        /// <summary>
        /// Any id from 1 to 64 is accepted, the read-only built-ins included, and no bitmap target
        /// is needed, unlike SetTileSet and SetFont.
        /// </summary>
        public void SetPattern(int patternId) {
            if (patternId < 1 || patternId > MAX_PATTERNS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap pattern = patterns[patternId].Bitmap;
            if (pattern == null) throw new BasicException(BasicError.NoBitmap);

            setPattern(pattern);
        }

        /// <summary>
        /// Needs a bitmap target, checked before the id; SetFont below does the same.
        /// </summary>
        public void SetTileSet(int tileSetId) {
            if ((renderTarget as Bitmap) == null) throw new BasicException(BasicError.NoBitmap);
            if (tileSetId < 1 || tileSetId > MAX_TILESETS) throw new BasicException(BasicError.IllegalQuantity);
            TileSet tileSet = tileSets[tileSetId].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            setTileSet(tileSet);
        }

        public void SetFont(int fontId) {
            if ((renderTarget as Bitmap) == null) throw new BasicException(BasicError.NoBitmap);
            if (fontId < 1 || fontId > MAX_FONTS) throw new BasicException(BasicError.IllegalQuantity);
            Font font = fonts[fontId].Font;
            if (font == null) throw new BasicException(BasicError.NoFont);

            setFont(font);
        }

        /// <summary>
        /// Poke and Peek address the target's pixels by a single index; Plot and Point use x and y.
        /// </summary>
        public void Poke(int index, uint color) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Poke(index, color);
        }

        public uint Peek(int index) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Peek(index);
        }

        public void Swap(uint oldColor, uint newColor) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Swap(oldColor, newColor);
        }

        public void Swap(uint oldColor, uint newColor, int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Swap(oldColor, newColor, x1, y1, x2, y2);
        }

        public void Plot(int x, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Plot(x, y);
        }

        public uint Point(int x, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Point(x, y);
        }

        public uint Sample(double x, double y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Sample(x, y);
        }

        public void HLine(int x1, int x2, int y) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.HLine(x1, x2, y);
        }

        public void VLine(int x, int y1, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.VLine(x, y1, y2);
        }

        public void Line(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Line(x1, y1, x2, y2);
        }

        public void Radial(int x, int y, double direction, double step) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Radial(x, y, direction, step);
        }

        public void SmoothLine(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.SmoothLine(x1, y1, x2, y2);
        }

        /// <summary>
        /// filled picks outline or filled shape, and pattern, looked at only when filled, picks a
        /// fill with the current pattern. Rect, Circle and Ellipse choose among their three calls
        /// the same way.
        /// </summary>
        public void Strip(int x1, int y1, int x2, int y2, int x3, int y3, bool filled = false, bool pattern = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (!filled) bitmap.Triangle(x1, y1, x2, y2, x3, y3);
            else if (!pattern) bitmap.TriangleFill(x1, y1, x2, y2, x3, y3);
            else bitmap.TrianglePatternFill(x1, y1, x2, y2, x3, y3);
        }

        public void Rect(int x1, int y1, int x2, int y2, bool filled = false, bool pattern = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (!filled) bitmap.Rectangle(x1, y1, x2, y2);
            else if (!pattern) bitmap.RectangleFill(x1, y1, x2, y2);
            else bitmap.RectanglePatternFill(x1, y1, x2, y2);
        }

        public void Circle(int cx, int cy, int radius, bool filled = false, bool pattern = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (!filled) bitmap.Circle(cx, cy, radius);
            else if (!pattern) bitmap.CircleFill(cx, cy, radius);
            else bitmap.CirclePatternFill(cx, cy, radius);
        }

        public void Ellipse(int cx, int cy, int xRadius, int yRadius, bool filled = false, bool pattern = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (!filled) bitmap.Ellipse(cx, cy, xRadius, yRadius);
            else if (!pattern) bitmap.EllipseFill(cx, cy, xRadius, yRadius);
            else bitmap.EllipsePatternFill(cx, cy, xRadius, yRadius);
        }

        public void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.BezierCurve(x0, y0, x1, y1, x2, y2, x3, y3);
        }

        /// <summary>
        /// pattern selects a flood fill with the current pattern instead of a plain fill.
        /// </summary>
        public void FloodFill(int x, int y, bool pattern = false) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (!pattern) bitmap.FloodFill(x, y);
            else bitmap.FloodPatternFill(x, y);
        }

        /// <summary>
        /// Draws text onto the bitmap target with the font that setRenderTarget and setFont last
        /// gave it.
        /// </summary>
        public void Print(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Print(x, y, text, hAlign, vAlign);
        }

        public string Copy(int x1, int y1, int x2, int y2) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            return bitmap.Copy(x1, y1, x2, y2);
        }

        public void Paste(int x, int y, string data) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Paste(x, y, data);
        }

        /// <summary>
        /// An id of -1 means the bitmap render target; any other id must be 1 to 1024 and names a
        /// table bitmap, which need not be the target. The rectangle overload below follows the
        /// same rule.
        /// </summary>
        public void Fill(int destBitmapId, uint color) {
            Bitmap target = renderTarget as Bitmap;

            if (destBitmapId != -1) {
                if (destBitmapId < 1 || destBitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[destBitmapId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            target.Fill(color);
        }

        public void Fill(int destBitmapId, uint color, int x1, int y1, int x2, int y2) {
            Bitmap target = renderTarget as Bitmap;

            if (destBitmapId != -1) {
                if (destBitmapId < 1 || destBitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[destBitmapId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            target.Fill(color, x1, y1, x2, y2);
        }

        /// <summary>
        /// Source and destination are each -1 for the bitmap render target or a table id, chosen
        /// independently: Copy(2, 0, 0, 15, 15, -1, 100, 50) copies a region of bitmap 2 into the
        /// target at (100, 50). Both resolved bitmaps must exist.
        /// </summary>
        public void Copy(int sourceBitmapId, int x1, int y1, int x2, int y2, int destBitmapId, int cx, int cy) {
            Bitmap source = renderTarget as Bitmap;

            if (sourceBitmapId != -1) {
                if (sourceBitmapId < 1 || sourceBitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                source = bitmaps[sourceBitmapId].Bitmap;
            }

            Bitmap dest = renderTarget as Bitmap;

            if (destBitmapId != -1) {
                if (destBitmapId < 1 || destBitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                dest = bitmaps[destBitmapId].Bitmap;
            }

            if (source == null || dest == null) throw new BasicException(BasicError.NoBitmap);
            dest.Copy(source, x1, y1, x2, y2, cx, cy);
        }

        public void RollBitmap(ScrollDirection scrollDirection, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Roll(scrollDirection, count);
        }

        public void RollBitmap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Roll(scrollDirection, x1, y1, x2, y2, count);
        }

        public void ScrollBitmap(ScrollDirection scrollDirection, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Scroll(scrollDirection, count);
        }

        public void ScrollBitmap(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Scroll(scrollDirection, x1, y1, x2, y2, count);
        }

        /// <summary>
        /// targetId follows the -1 convention of Fill.
        /// </summary>
        public void StampTile(int targetId, int x, int y, int tile, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap target = renderTarget as Bitmap;

            if (targetId != -1) {
                if (targetId < 1 || targetId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[targetId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            target.StampTile(x, y, tile, hAlign, vAlign);
        }

        public void StampTiles(int targetId, int x, int y, string tiles, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap target = renderTarget as Bitmap;

            if (targetId != -1) {
                if (targetId < 1 || targetId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[targetId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            target.StampTiles(x, y, tiles, hAlign, vAlign);
        }

        public void StampTileMap(int targetId, int x, int y, int tileMapId, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap target = renderTarget as Bitmap;

            if (targetId != -1) {
                if (targetId < 0 || targetId >= MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[targetId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            if (tileMapId < 0 || tileMapId >= MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            // The tile map must also have a Bitmap, checked before stamping.
            if (tileMap.Bitmap == null) throw new BasicException(BasicError.NoBitmap);
            target.StampTileMap(x, y, tileMap, hAlign, vAlign);
        }

        public void StampBitmap(int targetId, int x, int y, int bitmapId, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap target = renderTarget as Bitmap;

            if (targetId != -1) {
                if (targetId < 1 || targetId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[targetId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            target.StampImage(x, y, bitmap, hAlign, vAlign);
        }

        /// <summary>
        /// Stamps one named sub-texture of a sheet bitmap; a name the bitmap lacks throws
        /// SubtextureNotFound.
        /// </summary>
        public void StampBitmap(int targetId, int x, int y, int bitmapId, string name, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            Bitmap target = renderTarget as Bitmap;

            if (targetId != -1) {
                if (targetId < 1 || targetId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
                target = bitmaps[targetId].Bitmap;
            }

            if (target == null) throw new BasicException(BasicError.NoBitmap);
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (!bitmap.HasSubTexture(name)) throw new BasicException(BasicError.SubtextureNotFound);
            target.StampImage(x, y, bitmap, name, hAlign, vAlign);
        }

        #region Affine transform

        /// <summary>
        /// BlitReset, BlitTranslate, BlitScale, BlitRotate and BlitShear pass transform steps to
        /// the bitmap target; BlitBitmap then calls BlitImage on that same target. Each needs a
        /// bitmap target.
        /// </summary>
        public void BlitReset() {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.BlitReset();
        }

        public void BlitTranslate(float ox, float oy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.BlitTranslate(ox, oy);
        }

        public void BlitScale(float sx, float sy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.BlitScale(sx, sy);
        }

        public void BlitRotate(float theta) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.BlitRotate(theta);
        }
        public void BlitShear(float sx, float sy) {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.BlitShear(sx, sy);
        }

        public void BlitBitmap(int bitmapId) {
            Bitmap target = renderTarget as Bitmap;
            if (target == null) throw new BasicException(BasicError.NoBitmap);

            if (bitmapId < 0 || bitmapId >= MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            target.BlitImage(bitmap);
        }
        #endregion Affine transform

        #endregion Bitmaps

        #region Off Screen Bitmaps

        /// <summary>
        /// Passes a table bitmap and the position, angle, near, far and fovHalf values to the
        /// target's BlitFrustum; the second overload adds a rectangle.
        /// </summary>
        public void BlitFrustum(int sourceId, double worldX, double worldY, double worldA, double near, double far, double fovHalf) {
            Bitmap target = renderTarget as Bitmap;
            if (target == null) throw new BasicException(BasicError.NoBitmap);

            if (sourceId < 0 || sourceId >= MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap source = bitmaps[sourceId].Bitmap;
            if (source == null) throw new BasicException(BasicError.NoBitmap);
            target.BlitFrustum(source, worldX, worldY, worldA, near, far, fovHalf);
        }

        public void BlitFrustum(int sourceId, double worldX, double worldY, double worldA, double near, double far, double fovHalf, int x1, int y1, int x2, int y2) {
            Bitmap target = renderTarget as Bitmap;
            if (target == null) throw new BasicException(BasicError.NoBitmap);

            if (sourceId < 0 || sourceId >= MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap source = bitmaps[sourceId].Bitmap;
            if (source == null) throw new BasicException(BasicError.NoBitmap);
            target.BlitFrustum(source, worldX, worldY, worldA, near, far, fovHalf, x1, y1, x2, y2);
        }
        #endregion Off Screen Bitmaps

        #region Copper Commands

        /// <summary>
        /// The copper commands work with or without a render target, since they touch only copper
        /// and copperSprite.
        /// </summary>
        public void CopperShow() {
            copperSprite.Show();
        }

        public void CopperHide() {
            copperSprite.Hide();
        }

        public void CopperClear() {
            copper.Clear(0);
        }

        /// <summary>
        /// Sets every scanline to one color; CopperClear is the same with zero.
        /// </summary>
        public void CopperFill(uint color) {
            copper.Clear(color);
        }

        /// <summary>
        /// The copper bitmap is one pixel wide, so the pixel index equals the row: CopperSet(100,
        /// c) colors scanline 100.
        /// </summary>
        public void CopperSet(int scanline, uint color) {
            copper.Poke(scanline, color);
        }

        public void CopperRoll(ScrollDirection scrollDirection, int count = 1) {
            copper.Roll(scrollDirection, count);
        }

        public void CopperScroll(ScrollDirection scrollDirection, int count = 1) {
            copper.Scroll(scrollDirection, count);
        }
        #endregion Copper Commands

        #region Image Filtering

        /// <summary>
        /// Runs one named filter over the bitmap target. The command is looked up twice: first for
        /// its argument count, then to parse the arguments and call the filter.
        /// </summary>
        public void ApplyFilter(string command, string argumentList = "") {
            Bitmap bitmap = renderTarget as Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);

            // Trimmed and lower-cased, so "Blur" and " blur " both match.
            command = command.Trim().ToLower();

            // Split up front even for commands that take none; those are checked against the raw
            // string instead.
            string[] arguments = Util.SplitText(argumentList, ',', '\n', '"').ToArray();

            int requiredArgumentCount = -1;

            switch (command) {
                case "blur":
                case "tile":
                case "dilate":
                case "emboss":
                case "invert":
                case "edgehorizontal":
                case "edgevertical":
                case "equalizefull":
                case "equalizestretch":
                case "erode":
                case "sepia":
                case "grayscale":
                case "mediancut":
                case "sculpture":
                case "logpolar":
                case "sharpen":
                    requiredArgumentCount = 0;
                    break;
                case "wood":
                case "tunnel":
                case "kaleidoscope":
                case "maketileable":
                case "motionblur":
                    requiredArgumentCount = 1;
                    break;
                case "move":
                case "pixels":
                case "noise":
                case "twirl":
                    requiredArgumentCount = 2;
                    break;
                case "adjusthsv":
                case "adjustrgb":
                case "scalehsv":
                case "scalergb":
                case "sinergb":
                    requiredArgumentCount = 3;
                    break;
                case "sine":
                    requiredArgumentCount = 4;
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }

            // A no-argument command needs argumentList to be exactly empty, so even a single space
            // fails. Others need the exact count: "twirl" with "45,2" gives two arguments and
            // passes, while "twirl" with "45" throws InvalidNumberOfArguments.
            if (requiredArgumentCount == 0) {
                if (argumentList != "") throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            else if (arguments.Length != requiredArgumentCount) {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            // A filter object is made for this one call on the target bitmap and freed once the
            // command has run.
            ImageFilter filter = sandbox.ObjectFactory.NewImageFilter(bitmap, thisId);
            switch (command) {
                case "adjusthsv":
                    float h = Util.Float(arguments[0]);
                    float s = Util.Float(arguments[1]);
                    float v = Util.Float(arguments[2]);
                    filter.AdjustHSV(h, s, v);
                    break;
                case "adjustrgb":
                    float r = Util.Float(arguments[0]);
                    float g = Util.Float(arguments[1]);
                    float b = Util.Float(arguments[2]);
                    filter.AdjustRGB(r, g, b);
                    break;
                case "blur":
                    filter.Blur();
                    break;
                case "dilate":
                    filter.Dilate();
                    break;
                case "edgehorizontal":
                    filter.EdgeHorizontal();
                    break;
                case "edgevertical":
                    filter.EdgeVertical();
                    break;
                case "emboss":
                    filter.Emboss();
                    break;
                case "equalizefull":
                    filter.EqualizeFull();
                    break;
                case "equalizestretch":
                    filter.EqualizeStretch();
                    break;
                case "erode":
                    filter.Erode();
                    break;
                case "grayscale":
                    filter.GrayScale();
                    break;
                case "invert":
                    filter.Invert();
                    break;
                case "kaleidoscope":
                    int numSegments = Util.Int(arguments[0]);
                    filter.Kaleidoscope(numSegments);
                    break;
                case "logpolar":
                    filter.LogPolar();
                    break;
                case "maketileable":
                    int tolerance = Util.Int(arguments[0]);
                    filter.MakeTileable(tolerance);
                    break;
                case "mediancut":
                    filter.MedianCut();
                    break;
                case "motionblur":
                    int blurLevel = Util.Int(arguments[0]);
                    filter.MotionBlur(blurLevel);
                    break;
                case "move":
                    int xShift = Util.Int(arguments[0]);
                    int yShift = Util.Int(arguments[1]);
                    filter.MoveDistort(xShift, yShift);
                    break;
                case "noise":
                    int amount = Util.Int(arguments[0]);
                    int density = Util.Int(arguments[1]);
                    filter.Noise(amount, density);
                    break;
                case "pixels":
                    uint colorKey = Util.UInt(arguments[0]);
                    int limit = Util.Int(arguments[1]);
                    filter.Pixels(colorKey, limit);
                    break;
                case "scalehsv":
                    float hScalar = Util.Float(arguments[0]), sScalar = Util.Float(arguments[1]), vScalar = Util.Float(arguments[2]);
                    filter.ScaleHSV(hScalar, sScalar, vScalar);
                    break;
                case "scalergb":
                    float rScalar = Util.Float(arguments[0]), gScalar = Util.Float(arguments[1]), bScalar = Util.Float(arguments[2]);
                    filter.ScaleRGB(rScalar, gScalar, bScalar);
                    break;
                case "sculpture":
                    filter.Sculpture();
                    break;
                case "sepia":
                    filter.Sepia();
                    break;
                case "sharpen":
                    filter.Sharpen();
                    break;
                case "sine":
                    double xVol = Util.Double(arguments[0]), yVol = Util.Double(arguments[1]), xFreq = Util.Double(arguments[2]), yFreq = Util.Double(arguments[3]);
                    filter.SineDistort(xVol, yVol, xFreq, yFreq);
                    break;
                case "sinergb":
                    float rFreq = Util.Float(arguments[0]), gFreq = Util.Float(arguments[1]), bFreq = Util.Float(arguments[2]);
                    filter.SineRGB(rFreq, gFreq, bFreq);
                    break;
                case "tile":
                    filter.Tile();
                    break;
                case "tunnel":
                    double dist = Util.Double(arguments[0]);
                    filter.Tunnel(dist);
                    break;
                case "twirl":
                    double degrees = Util.Double(arguments[0]), speed = Util.Double(arguments[1]);
                    filter.Twirl(degrees, speed);
                    break;
                case "wood":
                    int ringCount = Util.Int(arguments[0]);
                    filter.Wood(ringCount);
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }

            sandbox.ObjectPool.Free(filter);
            filter = null;
        }
        #endregion Image Filtering

        #region Tilesets

        /// <summary>
        /// Frees the old tile set and stores the new one in the active slot; every caller reads
        /// oldTileSet from that same slot.
        /// </summary>
        void replaceTileSet(TileSet oldTileSet, TileSet newTileSet) {
            sandbox.ObjectPool.Free(oldTileSet);
            oldTileSet = null;
            tileSets[activeTileSet].TileSet = newTileSet;
        }

        /// <summary>
        /// Scans from 2 because slot 1 holds the built-in set; returns 0 when all are taken.
        /// </summary>
        public int FreeTileSet() {
            for (int tileSetId = 2; tileSetId < tileSets.Length; tileSetId++) {
                if (tileSets[tileSetId].TileSet == null) return tileSetId;
            }
            return 0;
        }

        /// <summary>
        /// Only selects; the slot may be empty, and TileSetNew, TileSetCopy and TileSetLoad then
        /// fill it.
        /// </summary>
        public void TileSet(int tileSetId) {
            if (tileSetId < 1 || tileSetId > MAX_TILESETS) throw new BasicException(BasicError.IllegalQuantity);

            activeTileSet = tileSetId;
        }

        /// <summary>
        /// Tile sides must be 8 to 256. The backing image is eight tiles wide and eight tall, so 16
        /// by 16 tiles give a 128 by 128 image. The image is freed once the tile set has been made
        /// from it.
        /// </summary>
        public void TileSetNew(int tileWidth, int tileHeight) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            if (tileWidth < 8 || tileHeight < 8) throw new BasicException(BasicError.TileTooSmall);
            if (tileWidth > 256 || tileHeight > 256) throw new BasicException(BasicError.TileTooBig);

            Image image = sandbox.ObjectFactory.NewImage(tileWidth * 8, tileHeight * 8, thisId);
            if (image == null) throw new BasicException(BasicError.NoBitmap);

            TileSet oldTileSet = tileSets[activeTileSet].TileSet;
            TileSet newTileSet = sandbox.ObjectFactory.NewTileSet(image, tileWidth, tileHeight, tileWidth, tileHeight, thisId);

            replaceTileSet(oldTileSet, newTileSet);
            sandbox.ObjectPool.Free(image);
            image = null;
        }

        /// <summary>
        /// Builds the tile set from a table bitmap, which stays in its slot and is not freed.
        /// </summary>
        public void TileSetNew(int tileWidth, int tileHeight, int bitmapId) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap image = bitmaps[bitmapId].Bitmap;
            if (image == null) throw new BasicException(BasicError.NoBitmap);

            if (tileWidth < 8 || tileHeight < 8) throw new BasicException(BasicError.TileTooSmall);
            if (tileWidth > 256 || tileHeight > 256) throw new BasicException(BasicError.TileTooBig);

            TileSet oldTileSet = tileSets[activeTileSet].TileSet;
            TileSet newTileSet = sandbox.ObjectFactory.NewTileSet(image, tileWidth, tileHeight, tileWidth, tileHeight, thisId);

            replaceTileSet(oldTileSet, newTileSet);
        }

        /// <summary>
        /// The copy is made before replaceTileSet frees the old set, so copying the active slot
        /// onto itself still reads the original.
        /// </summary>
        public void TileSetCopy(int tileSetId) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);
            if (tileSetId < 1 || tileSetId > MAX_TILESETS) throw new BasicException(BasicError.IllegalQuantity);
            TileSet tileSet = tileSets[tileSetId].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            TileSet oldTileSet = tileSets[activeTileSet].TileSet;
            TileSet newTileSet = sandbox.ObjectFactory.NewTileSet(tileSet, thisId);

            replaceTileSet(oldTileSet, newTileSet);
        }

        /// <summary>
        /// The active slot is freed and emptied before the file is read, so a file whose tiles are
        /// under 8 or over 256 pixels is freed too and leaves the slot empty.
        /// </summary>
        public void TileSetLoad(string path) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            TileSet tileSet = tileSets[activeTileSet].TileSet;
            sandbox.ObjectPool.Free(tileSet);
            tileSets[activeTileSet].TileSet = null;
            tileSet = null;
            tileSet = sandbox.ObjectFactory.NewTileSet(path, thisId);

            if (tileSet.TileWidth < 8 || tileSet.TileHeight < 8) {
                sandbox.ObjectPool.Free(tileSet);
                tileSet = null;
                throw new BasicException(BasicError.TileTooSmall);
            }
            if (tileSet.TileWidth > 256 || tileSet.TileHeight > 256) {
                sandbox.ObjectPool.Free(tileSet);
                tileSet = null;
                throw new BasicException(BasicError.TileTooBig);
            }

            tileSets[activeTileSet].TileSet = tileSet;
        }

        /// <summary>
        /// Saving works from any slot, the built-in set 1 included.
        /// </summary>
        public void TileSetSave(string path) {
            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            tileSet.SaveFileAs(path);
        }

        /// <summary>
        /// The MapChar overloads pass the character code or string and the tile straight to the
        /// active tile set; set 1 is refused.
        /// </summary>
        public void TileSetMapChar(int ch, int tile, int count) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            tileSet.MapCharacters(ch, tile, count);
        }

        public void TileSetMapChar(string text, int tile) {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            tileSet.MapTheseCharacters(text, tile);
        }

        /// <summary>
        /// Calls MapCharacters with 0, 0 and a count of MaxTileCount - 1.
        /// </summary>
        public void TileSetMapCharAll() {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            TileSet tileSet = tileSets[activeTileSet].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            tileSet.MapCharacters(0, 0, tileSet.MaxTileCount - 1);
        }

        /// <summary>
        /// Set 1 is refused; any other active slot is freed and left empty.
        /// </summary>
        public void TileSetFree() {
            if (activeTileSet == 1) throw new BasicException(BasicError.TileSetIsReadOnly);

            TileSet tileSet = tileSets[activeTileSet].TileSet;
            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;
            tileSets[activeTileSet].TileSet = null;
        }

        /// <summary>
        /// Returns the slot struct by value; the TileSet inside is the live object, not a copy.
        /// </summary>
        public FatTileSet DebugTileSet(int tileSetId) {
            if (tileSetId < 1 || tileSetId > MAX_TILESETS) throw new BasicException(BasicError.IllegalQuantity);
            return tileSets[tileSetId];
        }

        #endregion Tilesets

        #region Tilemaps

        /// <summary>
        /// Moves every tile-map layer and sprite, and the render target, from the old map to the
        /// new one before freeing the old, so none is left pointing at a freed map. The new map
        /// goes into the active slot, which is where every caller read oldTileMap.
        /// </summary>
        void replaceTileMap(TileMap oldTileMap, TileMap newTileMap) {
            for (int layerId = 1; layerId < layers.Length; layerId++) {
                if (layers[layerId].Mode == Mode.TileMap) {
                    TileMapSprite tileMapSprite = layers[layerId].TileMapSprite;
                    if (tileMapSprite.TileMap == oldTileMap) tileMapSprite.SetTileMap(newTileMap);
                }
            }
            for (int spriteId = 1; spriteId < sprites.Length; spriteId++) {
                if (sprites[spriteId].Mode == Mode.TileMap) {
                    TileMapSprite tileMapSprite = sprites[spriteId].TileMapSprite;
                    if (tileMapSprite.TileMap == oldTileMap) tileMapSprite.SetTileMap(newTileMap);
                }
            }
            // Goes through setRenderTarget rather than a bare assignment, so the new map also gets
            // the stored ink and highlight.
            if (renderTarget != null && renderTarget == oldTileMap) setRenderTarget(newTileMap);

            // Freed only after every reference above has been moved.
            sandbox.ObjectPool.Free(oldTileMap);
            oldTileMap = null;
            tileMaps[activeTileMap].TileMap = newTileMap;
        }

        /// <summary>
        /// Scans from 1, since no tile map is built in; 0 when the table is full.
        /// </summary>
        public int FreeTileMap() {
            for (int tileMapId = 1; tileMapId < tileMaps.Length; tileMapId++) {
                if (tileMaps[tileMapId].TileMap == null) return tileMapId;
            }
            return 0;
        }

        public void TileMap(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            activeTileMap = tileMapId;
        }

        /// <summary>
        /// Columns and rows are limited to 1..MAX_TILEMAPS, 1 to 256, and the map uses built-in
        /// tile set 1.
        /// </summary>
        public void TileMapNew(int columns, int rows) {
            if (columns < 1 || rows < 1) throw new BasicException(BasicError.TileMapTooSmall);
            if (columns > MAX_TILEMAPS || rows > MAX_TILEMAPS) throw new BasicException(BasicError.TileMapTooBig);

            TileMap oldTileMap = tileMaps[activeTileMap].TileMap;
            TileSet tileSet = tileSets[1].TileSet;  // cannot be null
            TileMap newTileMap = sandbox.ObjectFactory.NewTileMap(columns, rows, tileSet, thisId);
            replaceTileMap(oldTileMap, newTileMap);
        }

        /// <summary>
        /// Builds on a chosen tile set; here columns and rows may run up to MAX_BITMAPS, 1024.
        /// </summary>
        public void TileMapNew(int columns, int rows, int tileSetId) {
            if (tileSetId < 1 || tileSetId > MAX_TILESETS) throw new BasicException(BasicError.IllegalQuantity);
            TileSet tileSet = tileSets[tileSetId].TileSet;
            if (tileSet == null) throw new BasicException(BasicError.NoTileSet);

            if (columns < 1 || rows < 1) throw new BasicException(BasicError.TileMapTooSmall);
            if (columns > MAX_BITMAPS || rows > MAX_BITMAPS) throw new BasicException(BasicError.TileMapTooBig);
            TileMap oldTileMap = tileMaps[activeTileMap].TileMap;
            TileMap newTileMap = sandbox.ObjectFactory.NewTileMap(columns, rows, tileSet, thisId);
            replaceTileMap(oldTileMap, newTileMap);
        }

        /// <summary>
        /// The copy is taken before the active slot's map is freed, so copying a map onto its own
        /// slot works.
        /// </summary>
        public void TileMapCopy(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap srcTileMap = tileMaps[tileMapId].TileMap;

            if (srcTileMap == null) throw new BasicException(BasicError.NoTileMap);

            TileMap oldTileMap = tileMaps[activeTileMap].TileMap;
            TileMap newTileMap = sandbox.ObjectFactory.NewTileMap(srcTileMap, thisId);
            replaceTileMap(oldTileMap, newTileMap);
        }

        /// <summary>
        /// Unlike TileSetLoad, the old map is kept until the new one passes the size checks; a
        /// rejected file frees only the new map.
        /// </summary>
        public void TileMapLoad(string path) {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            TileMap oldTileMap = tileMaps[activeTileMap].TileMap;
            TileMap newTileMap = sandbox.ObjectFactory.NewTileMap(path, thisId);

            // Loaded sizes are held to 1..1024 per side, as in the tile-set overload of
            // TileMapNew.
            if (newTileMap.Columns < 1 || newTileMap.Rows < 1) {
                sandbox.ObjectPool.Free(newTileMap);
                newTileMap = null;
                throw new BasicException(BasicError.TileMapTooSmall);
            }

            if (newTileMap.Columns > MAX_BITMAPS || newTileMap.Rows > MAX_BITMAPS) {
                sandbox.ObjectPool.Free(newTileMap);
                newTileMap = null;
                throw new BasicException(BasicError.TileMapTooBig);
            }

            replaceTileMap(oldTileMap, newTileMap);
        }

        public void TileMapSave(string path) {
            TileMap tileMap = tileMaps[activeTileMap].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);
            tileMap.SaveFileAs(path);
        }

        /// <summary>
        /// Frees the active slot's map and empties the slot.
        /// </summary>
        public void TileMapFree() {
            TileMap tileMap = tileMaps[activeTileMap].TileMap;
            sandbox.ObjectPool.Free(tileMap);
            tileMap = null;
            tileMaps[activeTileMap].TileMap = null;
        }

        /// <summary>
        /// A single-buffered map gets Refresh called before the slot is returned; double-buffered
        /// maps are returned as they are.
        /// </summary>
        public FatTileMap DebugTileMap(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            FatTileMap fatTileMap = tileMaps[tileMapId];
            TileMap tileMap = fatTileMap.TileMap;
            if (tileMap != null && !tileMap.DoubleBuffered) tileMap.Refresh();
            return fatTileMap;
        }
        #endregion Tilemaps

        #region Fonts
        /// <summary>
        /// Scans from 1, since no font slot is built in; 0 when the table is full.
        /// </summary>
        public int FreeFont() {
            for (int fontId = 1; fontId < fonts.Length; fontId++) {
                if (fonts[fontId].Font == null) return fontId;
            }
            return 0;
        }

        public void Font(int fontId) {
            if (fontId < 1 || fontId > MAX_FONTS) throw new BasicException(BasicError.IllegalQuantity);
            activeFont = fontId;
        }

        /// <summary>
        /// The slot is freed before loading and then filled with the font loaded at fontSize.
        /// </summary>
        public void FontLoad(string path, int fontSize) {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            Font font = fonts[activeFont].Font;
            sandbox.ObjectPool.Free(font);
            fonts[activeFont].Font = null;
            font = null;
            font = sandbox.ObjectFactory.NewFont(path, fontSize, thisId);
            fonts[activeFont].Font = font;
        }

        public void FontFree() {
            Font font = fonts[activeFont].Font;
            sandbox.ObjectPool.Free(font);
            font = null;
            fonts[activeFont].Font = null;
        }

        public FatFont DebugFont(int fontId) {
            if (fontId < 1 || fontId > MAX_FONTS) throw new BasicException(BasicError.IllegalQuantity);
            return fonts[fontId];
        }
        #endregion Fonts

        #region Bitmaps

        /// <summary>
        /// Puts a new blank bitmap into the active slot through replaceBitmap and returns it.
        /// </summary>
        Bitmap newBitmap(int width, int height) {
            Bitmap oldBitmap = bitmaps[activeBitmap].Bitmap;
            Bitmap newBitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
            replaceBitmap(oldBitmap, newBitmap);
            return newBitmap;
        }

        /// <summary>
        /// Same for a Texture, which replaceBitmap takes as a Bitmap; BitmapTexture draws into it.
        /// </summary>
        Texture newTexture() {
            Bitmap oldBitmap = bitmaps[activeBitmap].Bitmap;
            Texture newTexture = sandbox.ObjectFactory.NewTexture(thisId);
            replaceBitmap(oldBitmap, newTexture);
            return newTexture;
        }

        /// <summary>
        /// Moves bitmap-mode layers and sprites and the render target from the old bitmap to the
        /// new one, then frees the old and fills the active slot. setRenderTarget reapplies the
        /// stored drawing state to the new bitmap.
        /// </summary>
        void replaceBitmap(Bitmap oldBitmap, Bitmap newBitmap) {
            for (int layerId = 1; layerId < layers.Length; layerId++) {
                if (layers[layerId].Mode == Mode.Bitmap) {
                    Sprite sprite = layers[layerId].Sprite;
                    if (sprite.Image == oldBitmap) sprite.SetImage(newBitmap);
                }
            }
            for (int spriteId = 1; spriteId < sprites.Length; spriteId++) {
                if (sprites[spriteId].Mode == Mode.Bitmap) {
                    Sprite sprite = sprites[spriteId].Sprite;
                    if (sprite.Image == oldBitmap) sprite.SetImage(newBitmap);
                }
            }
            if (renderTarget != null && renderTarget == oldBitmap) setRenderTarget(newBitmap);

            sandbox.ObjectPool.Free(oldBitmap);
            oldBitmap = null;
            bitmaps[activeBitmap].Bitmap = newBitmap;
        }

        /// <summary>
        /// Scans from 1; 0 when all 1024 slots are taken.
        /// </summary>
        public int FreeBitmap() {
            for (int bitmapId = 1; bitmapId < bitmaps.Length; bitmapId++) {
                if (bitmaps[bitmapId].Bitmap == null) return bitmapId;
            }
            return 0;
        }

        public void Bitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            activeBitmap = bitmapId;
        }

        /// <summary>
        /// Replaces the active slot's bitmap with a blank one; each side must be 1 to
        /// Graphics.MaxTextureSize.
        /// </summary>
        public void BitmapNew(int width, int height) {
            if (width < 1 || height < 1) throw new BasicException(BasicError.BitmapTooSmall);
            if (width > Graphics.MaxTextureSize || height > Graphics.MaxTextureSize) throw new BasicException(BasicError.BitmapTooBig);

            newBitmap(width, height);
        }

        /// <summary>
        /// The copy is made before the active slot is freed, so copying a bitmap onto its own slot
        /// works.
        /// </summary>
        public void BitmapCopy(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap srcBitmap = bitmaps[bitmapId].Bitmap;
            if (srcBitmap == null) throw new BasicException(BasicError.NoBitmap);

            Bitmap oldBitmap = bitmaps[activeBitmap].Bitmap;
            Bitmap newBitmap = sandbox.ObjectFactory.NewBitmap(srcBitmap, thisId);
            replaceBitmap(oldBitmap, newBitmap);
        }

        /// <summary>
        /// Generates a texture into bitmap slot bitmapId. The slot is selected for the call and the
        /// previous active bitmap restored at the end. Commands are checked for their argument
        /// count first, as in ApplyFilter: "checkerboard" needs four arguments and "perlinnoise"
        /// six.
        /// </summary>
        public void BitmapTexture(int bitmapId, string command, string argumentList = "") {
            int saveBitmapId = activeBitmap;
            Bitmap(bitmapId);

            command = command.Trim().ToLower();

            string[] arguments = Util.SplitText(argumentList, ',', '\n', '"').ToArray();

            int requiredArgumentCount = -1;

            switch (command) {
                case "fill":
                case "particle":
                    requiredArgumentCount = 1;
                    break;
                case "cellmachine":
                    requiredArgumentCount = 2;
                    break;
                case "blobs":
                case "sineplasma":
                    requiredArgumentCount = 3;
                    break;
                case "mandelbrot":
                case "checkerboard":
                case "subplasma":
                    requiredArgumentCount = 4;
                    break;
                case "perlinnoise":
                    requiredArgumentCount = 6;
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }

            if (requiredArgumentCount == 0) {
                if (argumentList != "") throw new BasicException(BasicError.InvalidNumberOfArguments);
            }
            else if (arguments.Length != requiredArgumentCount) {
                throw new BasicException(BasicError.InvalidNumberOfArguments);
            }

            // The slot's old bitmap is replaced by a new Texture before the generator runs, so the
            // generator writes into that fresh texture.
            Texture texture = newTexture();
            switch (command) {
                case "fill":
                    uint color = Util.UInt(arguments[0]);
                    texture.Clear(color);
                    break;
                case "blobs":
                    int blobs_iterations = Util.Int(arguments[0]);
                    int blobs_particleCount = Util.Int(arguments[1]);
                    // Flag arguments are integers, any non-zero value meaning true.
                    bool blobs_edgeFade = Util.Int(arguments[2]) != 0;
                    texture.Blobs(blobs_iterations, blobs_particleCount, blobs_edgeFade);
                    break;
                case "cellmachine":
                    int cellmachine_seed = Util.Int(arguments[0]);
                    int cellmachine_iterations = Util.Int(arguments[1]);
                    texture.CellMachine(cellmachine_seed, cellmachine_iterations);
                    break;
                case "checkerboard":
                    int checkerboard_xMod = Util.Int(arguments[0]);
                    int checkerboard_yMod = Util.Int(arguments[1]);
                    uint checkerboard_color1 = Util.UInt(arguments[2]);
                    uint checkerboard_color2 = Util.UInt(arguments[3]);
                    texture.Checkerboard(checkerboard_xMod, checkerboard_yMod, checkerboard_color1, checkerboard_color2);
                    break;
                case "mandelbrot":
                    double mandel_centerX = Util.Double(arguments[0]);
                    double mandel_centerY = Util.Double(arguments[1]);
                    double mandel_width = Util.Double(arguments[2]);
                    double mandel_height = Util.Double(arguments[3]);
                    texture.Mandelbrot(mandel_centerX, mandel_centerY, mandel_width, mandel_height, 16);
                    break;
                case "particle":
                    double particle_angle = Util.Double(arguments[0]);
                    texture.Particle(particle_angle);
                    break;
                case "perlinnoise":
                    int perlin_seed = Util.Int(arguments[0]);
                    int perlin_iterations = Util.Int(arguments[1]);
                    int perlin_freqX = Util.Int(arguments[2]);
                    int perlin_freqY = Util.Int(arguments[3]);
                    int perlin_timeStep = Util.Int(arguments[4]);
                    bool perlin_doLoop = Util.Int(arguments[5]) != 0;
                    texture.PerlinNoise(perlin_seed, perlin_iterations, perlin_freqX, perlin_freqY, perlin_timeStep, perlin_doLoop);
                    break;
                case "sineplasma":
                    double sineplasma_freq = Util.Double(arguments[0]);
                    double sineplasma_hue = Util.Double(arguments[1]);
                    double sineplasma_timeStep = Util.Double(arguments[2]);
                    texture.SinePlasma(sineplasma_freq, sineplasma_hue, sineplasma_timeStep);
                    break;
                case "subplasma":
                    int subplasma_seed = Util.Int(arguments[0]);
                    int subplasma_iterations = Util.Int(arguments[1]);
                    int subplasma_timeStep = Util.Int(arguments[2]);
                    bool subplasma_doLoop = Util.Int(arguments[3]) != 0;
                    texture.SubPlasma(subplasma_seed, subplasma_iterations, subplasma_timeStep, subplasma_doLoop);
                    break;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
            // Restores the selection made before the call, so BitmapTexture leaves the active
            // bitmap as it found it.
            activeBitmap = saveBitmapId;
        }

        /// <summary>
        /// Writes a generated image file at path from the prompt and size; it does not load the
        /// file into a slot, which BitmapLoad does.
        /// </summary>
        public void BitmapImage(string path, string prompt, int size = 256) {
            if (!Program.HasOpenAI) throw new BasicException(BasicError.NoCopilot);
            if (!imageGenerator.CreateImageFile(path, prompt, size)) {
                // The generator raised its error on the process, which would crash it: this BASIC
                // error takes its place.
                process.ClearError();
                throw new BasicException(BasicError.UnableToGenerateImage);
            }
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound);
        }

        /// <summary>
        /// Loads into the active slot. The old bitmap stays until the new one passes the size
        /// checks; a rejected file frees only the new bitmap.
        /// </summary>
        public void BitmapLoad(string path) {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            Bitmap oldBitmap = bitmaps[activeBitmap].Bitmap;
            Bitmap newBitmap = sandbox.ObjectFactory.NewBitmap(path, thisId);

            if (newBitmap.Width < 1 || newBitmap.Height < 1) {
                sandbox.ObjectPool.Free(newBitmap);
                newBitmap = null;
                throw new BasicException(BasicError.BitmapTooSmall);
            }

            if (newBitmap.Width > Graphics.MaxTextureSize || newBitmap.Height > Graphics.MaxTextureSize) {
                sandbox.ObjectPool.Free(newBitmap);
                newBitmap = null;
                throw new BasicException(BasicError.BitmapTooBig);
            }

            replaceBitmap(oldBitmap, newBitmap);
        }

        /// <summary>
        /// Passes size along with the path; size is checked to 1..Graphics.MaxTextureSize before
        /// loading.
        /// </summary>
        public void BitmapLoad(string path, int size) {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            if (size < 1) throw new BasicException(BasicError.BitmapTooSmall);
            if (size > Graphics.MaxTextureSize) throw new BasicException(BasicError.BitmapTooBig);

            Bitmap oldBitmap = bitmaps[activeBitmap].Bitmap;
            Bitmap newBitmap = sandbox.ObjectFactory.NewBitmap(path, size, thisId);
            replaceBitmap(oldBitmap, newBitmap);
        }

        /// <summary>
        /// Loads a sheet into a new bitmap; a repeated sub-texture name shows up as
        /// ErrorCode.DuplicateKey on the process, which becomes DuplicateSubtexture.
        /// </summary>
        public void BitmapLoadSheet(string path, string stripText = "") {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            Bitmap oldBitmap = bitmaps[activeBitmap].Bitmap;
            Bitmap newBitmap = sandbox.ObjectFactory.NewBitmap(thisId);

            newBitmap.LoadSheet(path, stripText);
            if (process.ErrorCode == ErrorCode.DuplicateKey) throw new BasicException(BasicError.DuplicateSubtexture);

            replaceBitmap(oldBitmap, newBitmap);
        }

        public void BitmapSave(string path) {
            Bitmap bitmap = bitmaps[activeBitmap].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.SaveFileAs(path);
        }

        /// <summary>
        /// Rescales the active slot's bitmap in place, so layers and sprites showing it keep the
        /// same object.
        /// </summary>
        public void BitmapRescale(int width, int height) {
            Bitmap bitmap = bitmaps[activeBitmap].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            bitmap.Rescale(width, height);
        }

        public void BitmapFree() {
            Bitmap bitmap = bitmaps[activeBitmap].Bitmap;
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
            bitmaps[activeBitmap].Bitmap = null;
        }

        /// <summary>
        /// Joins the sheet names with commas and trims the trailing one: names a and b give "a,b",
        /// and no names give an empty string.
        /// </summary>
        public string BitmapSheetNames(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);
            string names = "";
            foreach (string name in bitmap.GetSubTextureNames()) {
                names += name + ",";
            }
            names = names.TrimEnd(',');
            return names;
        }

        public FatBitmap DebugBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            return bitmaps[bitmapId];
        }

        #endregion Bitmaps

        #region Patterns

        /// <summary>
        /// Moves the render target if it pointed at the old pattern, frees the old pattern and
        /// stores the new one in the active slot.
        /// </summary>
        void replacePattern(Bitmap oldBitmap, Bitmap newBitmap) {
            // PatternIsReadOnly error is handled before calling this.            
            if (renderTarget != null && renderTarget == oldBitmap) setRenderTarget(newBitmap);
            sandbox.ObjectPool.Free(oldBitmap);
            oldBitmap = null;
            sandbox.ObjectPool.Copy(newBitmap);
            patterns[activePattern].Bitmap = newBitmap;
        }

        /// <summary>
        /// Scans from 33, the first id that is not built in.
        /// </summary>
        public int FreePattern() {
            for (int patternId = 33; patternId < patterns.Length; patternId++) {
                if (patterns[patternId].Bitmap == null) return patternId;
            }
            return 0;
        }

        public void Pattern(int patternId) {
            if (patternId < 1 || patternId > MAX_PATTERNS) throw new BasicException(BasicError.IllegalQuantity);
            activePattern = patternId;
        }

        /// <summary>
        /// Puts a 32 by 32 table bitmap into the active pattern slot; the slot receives that bitmap
        /// object itself.
        /// </summary>
        public void PatternUseBitmap(int bitmapId) {
            if (activePattern >= 1 && activePattern <= 32) throw new BasicException(BasicError.PatternIsReadOnly);
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap srcBitmap = bitmaps[bitmapId].Bitmap;
            if (srcBitmap == null) throw new BasicException(BasicError.NoBitmap);
            if (srcBitmap.Width != 32 || srcBitmap.Height != 32) throw new BasicException(BasicError.PatternWrongSize);
            Bitmap oldBitmap = patterns[activePattern].Bitmap;
            Bitmap newBitmap = srcBitmap;
            replacePattern(oldBitmap, newBitmap);
        }

        /// <summary>
        /// The file is loaded and size-checked before the active slot is touched.
        /// </summary>
        public void PatternLoad(string path) {
            if (activePattern >= 1 && activePattern <= 32) throw new BasicException(BasicError.PatternIsReadOnly);
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            Bitmap srcBitmap = sandbox.ObjectFactory.NewBitmap(path, thisId);
            if (srcBitmap.Width != 32 || srcBitmap.Height != 32) {
                sandbox.ObjectPool.Free(srcBitmap);
                srcBitmap = null;
                throw new BasicException(BasicError.PatternWrongSize);
            }
            Bitmap oldBitmap = patterns[activePattern].Bitmap;
            Bitmap newBitmap = srcBitmap;
            replacePattern(oldBitmap, newBitmap);
            sandbox.ObjectPool.Free(srcBitmap);
            srcBitmap = null;
        }

        /// <summary>
        /// Any pattern, built in or not, may be saved.
        /// </summary>
        public void PatternSave(string path) {
            Bitmap pattern = patterns[activePattern].Bitmap;
            if (pattern == null) throw new BasicException(BasicError.NoPattern);
            pattern.SaveFileAs(path);
        }

        /// <summary>
        /// Built-in patterns 1 to 32 cannot be freed.
        /// </summary>
        public void PatternFree() {
            if (activePattern >= 1 && activePattern <= 32) throw new BasicException(BasicError.PatternIsReadOnly);
            Bitmap pattern = patterns[activePattern].Bitmap;
            sandbox.ObjectPool.Free(pattern);
            pattern = null;
            patterns[activePattern].Bitmap = null;
        }

        public FatPattern DebugPattern(int patternId) {
            if (patternId < 1 || patternId > MAX_PATTERNS) throw new BasicException(BasicError.IllegalQuantity);
            return patterns[patternId];
        }

        #endregion Patterns

        #region Layers

        /// <summary>
        /// A layer is free when its Mode is None, not when a reference is null.
        /// </summary>
        public int FreeLayer() {
            for (int layerId = 1; layerId < layers.Length; layerId++) {
                if (layers[layerId].Mode == Mode.None) return layerId;
            }
            return 0;
        }

        public void Layer(int layerId) {
            if (layerId < 1 || layerId > MAX_LAYERS) throw new BasicException(BasicError.IllegalQuantity);
            activeLayer = layerId;
        }

        /// <summary>
        /// The first use on a free layer creates a tile map sprite at the view centre with the
        /// layer's base priority and unit sizes; no Show call is made, unlike TileMapMode. A layer
        /// that already has a TileMapSprite just swaps in the new map and keeps its position and
        /// scale. The render target is not touched.
        /// </summary>
        public void LayerUseTileMap(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);

            TileMapSprite tileMapSprite = layers[activeLayer].TileMapSprite;
            if (tileMapSprite == null) {
                tileMapSprite = sandbox.ObjectFactory.NewTileMapSprite(tileMap, thisId);
                tileMapSprite.Priority = activeLayer * PRIORITY_PER_LAYER;
                tileMapSprite.Move(width / 2, height / 2);
                layers[activeLayer].Mode = Mode.TileMap;
                layers[activeLayer].TileMapId = tileMapId;
                layers[activeLayer].BitmapId = 0;
                layers[activeLayer].TileMapSprite = tileMapSprite;
                layers[activeLayer].Sprite = sandbox.ObjectPool.Copy(tileMapSprite) as Sprite;
                layers[activeLayer].XStep = 1.0;
                layers[activeLayer].YStep = 1.0;
                layers[activeLayer].XSize = 1.0;
                layers[activeLayer].YSize = 1.0;
            }
            else {
                tileMapSprite.SetTileMap(tileMap);
            }
        }

        /// <summary>
        /// Bitmap counterpart of LayerUseTileMap, with the same first-use and reuse rules.
        /// </summary>
        public void LayerUseBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);

            Sprite sprite = layers[activeLayer].Sprite;
            if (sprite == null) {
                sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
                sprite.Priority = activeLayer * PRIORITY_PER_LAYER;
                sprite.Move(width / 2, height / 2);
                layers[activeLayer].Mode = Mode.Bitmap;
                layers[activeLayer].TileMapId = 0;
                layers[activeLayer].BitmapId = bitmapId;
                layers[activeLayer].TileMapSprite = null;
                layers[activeLayer].Sprite = sprite;
                layers[activeLayer].XStep = 1.0;
                layers[activeLayer].YStep = 1.0;
                layers[activeLayer].XSize = 1.0;
                layers[activeLayer].YSize = 1.0;
            }
            else {
                sprite.SetImage(bitmap);
            }
        }

        /// <summary>
        /// Show and hide act on the Sprite field, which tile map layers also fill.
        /// </summary>
        public void LayerShow() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            layers[activeLayer].Sprite.Show();
        }

        public void LayerHide() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            layers[activeLayer].Sprite.Hide();
        }

        /// <summary>
        /// Puts the layer at the view centre at unit scale and no rotation, with the whole image
        /// mapped once. Stretch, Fill, Fit and Tile below share these steps and differ only in
        /// scale and texture repeat; all refuse a sprite showing a sub-texture.
        /// </summary>
        public void LayerCenter() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            if (sprite.SubTexture != null) throw new BasicException(BasicError.ModifierNotForSubtextures);
            Bitmap image = sprite.Image as Bitmap;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            double xSize = 1.0;
            double ySize = 1.0;


            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0, 0, 1, 1, imageWidth, imageHeight);
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = xSize;
            layers[activeLayer].YSize = ySize;
        }

        public void LayerStretch() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            if (sprite.SubTexture != null) throw new BasicException(BasicError.ModifierNotForSubtextures);
            Bitmap image = sprite.Image as Bitmap;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            // Independent ratios: a 320 by 100 image on a 640 by 400 view scales by 2 across and 4
            // down.
            double xSize = width / (double)imageWidth;
            double ySize = height / (double)imageHeight;

            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0, 0, 1, 1, imageWidth, imageHeight);
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = xSize;
            layers[activeLayer].YSize = ySize;
        }

        public void LayerFill() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            if (sprite.SubTexture != null) throw new BasicException(BasicError.ModifierNotForSubtextures);
            Bitmap image = sprite.Image as Bitmap;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            double ratioX = width / (double)imageWidth;
            double ratioY = height / (double)imageHeight;
            // The larger ratio on both axes: 4 in that example, so the image covers the view.
            double ratio = Math.Max(ratioX, ratioY);
            double xSize = ratio;
            double ySize = ratio;

            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0, 0, 1, 1, imageWidth, imageHeight);
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = xSize;
            layers[activeLayer].YSize = ySize;
        }

        public void LayerFit() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            if (sprite.SubTexture != null) throw new BasicException(BasicError.ModifierNotForSubtextures);
            Bitmap image = sprite.Image as Bitmap;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            double ratioX = width / (double)imageWidth;
            double ratioY = height / (double)imageHeight;
            // The smaller ratio on both axes: 2 in that example, so the whole image stays inside
            // the view.
            double ratio = Math.Min(ratioX, ratioY);
            double xSize = ratio;
            double ySize = ratio;

            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0, 0, 1, 1, imageWidth, imageHeight);
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = xSize;
            layers[activeLayer].YSize = ySize;
        }

        public void LayerTile() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            if (sprite.SubTexture != null) throw new BasicException(BasicError.ModifierNotForSubtextures);
            Bitmap image = sprite.Image as Bitmap;

            int imageWidth = image.Width;
            int imageHeight = image.Height;
            // Scale stays at 1 and the texture repeats instead: a 64 by 64 image on a 640 by 400
            // view repeats 10 times across and 6.25 times down, over a quad the size of the view.
            double repeatX = width / (double)imageWidth;
            double repeatY = height / (double)imageHeight;
            double xSize = 1.0;
            double ySize = 1.0;

            sprite.Move(width / 2, height / 2);
            sprite.Scale(xSize, ySize);
            sprite.Rotate(0.0);
            sprite.SetTextureCoordinates(0, 0, (float)repeatX, (float)repeatY, width, height);
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = xSize;
            layers[activeLayer].YSize = ySize;
        }

        /// <summary>
        /// Both sizes must be 1 to 16. The current scale divided by the old size gives the factor
        /// LayerScale applied, which is kept on top of the new size: x-scale 6 with XSize 2 is a
        /// factor of 3, and a new size of 4 gives x-scale 12.
        /// </summary>
        public void LayerXYSize(double xSize, double ySize) {
            if (xSize < 1 || xSize > 16 || ySize < 1 || ySize > 16) throw new BasicException(BasicError.IllegalQuantity);
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);

            Sprite sprite = layers[activeLayer].Sprite;
            double currentScaleX = (sprite.GetAttribute("x-scale").CastToDouble() / layers[activeLayer].XSize);
            double currentScaleY = (sprite.GetAttribute("y-scale").CastToDouble() / layers[activeLayer].YSize);
            sprite.Scale(xSize * currentScaleX, ySize * currentScaleY);
            layers[activeLayer].XSize = xSize;
            layers[activeLayer].YSize = ySize;
        }

        /// <summary>
        /// The sprite scale is the layer's base size times the factor, so XSize 2 with xScale 1.5
        /// gives 3. Factors run 0 to 65535. Duration 0 applies the scale at once; any other
        /// duration must be 25 to MAX_PRIORITY and animates it.
        /// </summary>
        public void LayerScale(double xScale, double yScale, int duration = 0, bool enqueue = true) {
            if (xScale < 0 || xScale > 65535 || yScale < 0 || yScale > 65535) throw new BasicException(BasicError.IllegalQuantity);
            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);

            Sprite sprite = layers[activeLayer].Sprite;
            double xSize = layers[activeLayer].XSize;
            double ySize = layers[activeLayer].YSize;

            if (duration == 0) {
                sprite.Scale(xSize * xScale, ySize * yScale);
            }
            else {
                sprite.ScaleTo(xSize * xScale, ySize * yScale, duration, enqueue);
            }
        }

        /// <summary>
        /// Degrees run from -36000 to 36000, with the same duration rule as LayerScale.
        /// </summary>
        public void LayerRotate(double degrees, int duration = 0, bool enqueue = true) {
            if (degrees < -36000 || degrees > 36000) throw new BasicException(BasicError.IllegalQuantity);

            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }

            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;

            if (duration == 0) {
                sprite.Rotate(degrees);
            }
            else {
                sprite.RotateTo(degrees, duration, enqueue);
            }
        }

        /// <summary>
        /// Tint follows the same duration rule as LayerScale.
        /// </summary>
        public void LayerTint(uint color, int duration = 0, bool enqueue = true) {
            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);

            Sprite sprite = layers[activeLayer].Sprite;

            if (duration == 0) {
                sprite.Tint(color);
            }
            else {
                sprite.TintTo(color, duration, false);
            }
        }

        /// <summary>
        /// Flip toggles MirrorY and Mirror toggles MirrorX, so calling either twice puts the sprite
        /// back.
        /// </summary>
        public void LayerFlip() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            sprite.MirrorY = !sprite.MirrorY;
        }

        public void LayerMirror() {
            if (layers[activeLayer].Mode == Mode.None) throw new BasicException(BasicError.NoLayer);
            Sprite sprite = layers[activeLayer].Sprite;
            sprite.MirrorX = !sprite.MirrorX;
        }

        /// <summary>
        /// Frees the layer's sprites and resets the slot as NoMode does, but leaves renderTarget as
        /// it is.
        /// </summary>
        public void LayerFree() {
            TileMapSprite tileMapSprite = layers[activeLayer].TileMapSprite;
            Sprite sprite = layers[activeLayer].Sprite;

            sandbox.ObjectPool.Free(tileMapSprite);
            tileMapSprite = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;

            layers[activeLayer].Mode = Mode.None;
            layers[activeLayer].TileMapId = 0;
            layers[activeLayer].BitmapId = 0;
            layers[activeLayer].TileMapSprite = null;
            layers[activeLayer].Sprite = null;
            layers[activeLayer].XStep = 1.0;
            layers[activeLayer].YStep = 1.0;
            layers[activeLayer].XSize = 1.0;
            layers[activeLayer].YSize = 1.0;
        }

        public FatLayer DebugLayer(int layerId) {
            if (layerId < 1 || layerId > MAX_LAYERS) throw new BasicException(BasicError.IllegalQuantity);
            return layers[layerId];
        }

        #endregion Layers

        #region Sprites
        /// <summary>
        /// A sprite slot is free when its Mode is None; 0 when all 256 are in use.
        /// </summary>
        public int FreeSprite() {
            for (int spriteId = 1; spriteId < sprites.Length; spriteId++) {
                if (sprites[spriteId].Mode == Mode.None) return spriteId;
            }
            return 0;
        }

        public void Sprite(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            activeSprite = spriteId;
        }

        /// <summary>
        /// Like LayerUseTileMap, but the sprite is placed inside the active layer's band: with
        /// layer 2 and sprite 5 its priority is 2 * 1000001 + 1 + 5 = 2000008. The slot records
        /// that layer and an in-layer priority equal to the sprite's id.
        /// </summary>
        public void SpriteUseTileMap(int tileMapId) {
            if (tileMapId < 1 || tileMapId > MAX_TILEMAPS) throw new BasicException(BasicError.IllegalQuantity);
            TileMap tileMap = tileMaps[tileMapId].TileMap;
            if (tileMap == null) throw new BasicException(BasicError.NoTileMap);

            TileMapSprite tileMapSprite = sprites[activeSprite].TileMapSprite;
            if (tileMapSprite == null) {
                tileMapSprite = sandbox.ObjectFactory.NewTileMapSprite(tileMap, thisId);
                tileMapSprite.Priority = activeLayer * PRIORITY_PER_LAYER + 1 + activeSprite;
                tileMapSprite.Move(width / 2, height / 2);
                sprites[activeSprite].Mode = Mode.TileMap;
                sprites[activeSprite].TileMapId = tileMapId;
                sprites[activeSprite].BitmapId = 0;
                sprites[activeSprite].TileMapSprite = tileMapSprite;
                sprites[activeSprite].Sprite = sandbox.ObjectPool.Copy(tileMapSprite) as Sprite;
                sprites[activeSprite].Layer = activeLayer;
                sprites[activeSprite].Priority = activeSprite;
                sprites[activeSprite].XStep = 1.0;
                sprites[activeSprite].YStep = 1.0;
                sprites[activeSprite].XSize = 1.0;
                sprites[activeSprite].YSize = 1.0;
            }
            else {
                tileMapSprite.SetTileMap(tileMap);
            }
        }

        /// <summary>
        /// Bitmap counterpart of SpriteUseTileMap, with the same priority and reuse rules.
        /// </summary>
        public void SpriteUseBitmap(int bitmapId) {
            if (bitmapId < 1 || bitmapId > MAX_BITMAPS) throw new BasicException(BasicError.IllegalQuantity);
            Bitmap bitmap = bitmaps[bitmapId].Bitmap;
            if (bitmap == null) throw new BasicException(BasicError.NoBitmap);

            Sprite sprite = sprites[activeSprite].Sprite;
            if (sprite == null) {
                sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
                sprite.Priority = activeLayer * PRIORITY_PER_LAYER + 1 + activeSprite;
                sprite.Move(width / 2, height / 2);
                sprites[activeSprite].Mode = Mode.Bitmap;
                sprites[activeSprite].TileMapId = 0;
                sprites[activeSprite].BitmapId = bitmapId;
                sprites[activeSprite].TileMapSprite = null;
                sprites[activeSprite].Sprite = sprite;
                sprites[activeSprite].Layer = activeLayer;
                sprites[activeSprite].Priority = activeSprite;
                sprites[activeSprite].XStep = 1.0;
                sprites[activeSprite].YStep = 1.0;
                sprites[activeSprite].XSize = 1.0;
                sprites[activeSprite].YSize = 1.0;
            }
            else {
                sprite.SetImage(bitmap);
            }
        }

        /// <summary>
        /// Needs a bitmap sprite whose image has the named sub-texture; SpriteSelectAll returns it
        /// to the full image.
        /// </summary>
        public void SpriteSelect(string name) {
            if (sprites[activeSprite].Mode != Mode.Bitmap) throw new BasicException(BasicError.NoBitmap);
            Sprite sprite = sprites[activeSprite].Sprite;
            if (!sprite.HasSubTexture(name)) throw new BasicException(BasicError.SubtextureNotFound);
            sprite.SelectSubTexture(name);
        }

        public void SpriteSelectAll() {
            if (sprites[activeSprite].Mode != Mode.Bitmap) throw new BasicException(BasicError.NoBitmap);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.SelectSubTextureFull();
        }

        public void SpriteShow() {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            sprites[activeSprite].Sprite.Show();
        }

        public void SpriteHide() {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            sprites[activeSprite].Sprite.Hide();
        }

        /// <summary>
        /// Moves the sprite into another layer's band and keeps its in-layer priority: priority 5
        /// on layer 3 gives 3000003 + 1 + 5 = 3000009.
        /// </summary>
        public void SpriteLayer(int layer) {
            if (layer < 1 || layer > MAX_LAYERS) throw new BasicException(BasicError.IllegalQuantity);

            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;

            int priority = sprites[activeSprite].Priority;
            sprite.Priority = layer * PRIORITY_PER_LAYER + 1 + priority;
            sprites[activeSprite].Layer = layer;
        }

        /// <summary>
        /// Priorities 0 to 999999 keep a sprite inside its layer band: 999999 on layer 1 gives
        /// 1000001 + 1 + 999999 = 2000001, one below layer 2 at 2000002.
        /// </summary>
        public void SpritePriority(int priority) {
            if (priority < 0 || priority >= MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);

            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;

            int layer = sprites[activeSprite].Layer;
            sprite.Priority = layer * PRIORITY_PER_LAYER + 1 + priority;
            sprites[activeSprite].Priority = priority;
        }

        /// <summary>
        /// Anchors are fractions from 0 to 1 on each axis.
        /// </summary>
        public void SpriteAnchor(float anchorX, float anchorY) {
            if (anchorX < 0 || anchorX > 1 || anchorY < 0 || anchorY > 1) throw new BasicException(BasicError.IllegalQuantity);

            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.AnchorX = anchorX; sprite.AnchorY = anchorY;
        }

        /// <summary>
        /// Same arithmetic as LayerXYSize, applied to the sprite slot.
        /// </summary>
        public void SpriteXYSize(double xSize, double ySize) {
            if (xSize < 1 || xSize > 16 || ySize < 1 || ySize > 16) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            double currentScaleX = (sprite.GetAttribute("x-scale").CastToDouble() / sprites[activeSprite].XSize);
            double currentScaleY = (sprite.GetAttribute("y-scale").CastToDouble() / sprites[activeSprite].YSize);
            sprite.Scale(xSize * currentScaleX, ySize * currentScaleY);
            sprites[activeSprite].XSize = xSize;
            sprites[activeSprite].YSize = ySize;
        }

        /// <summary>
        /// Steps must be 1 to 16. The pixel position divided by the old step is the logical
        /// position, which is multiplied by the new step and rounded: x-position 100 with XStep 2
        /// is logical 50, and a new step of 4 moves the sprite to 200.
        /// </summary>
        public void SpriteXYStep(double xStep, double yStep) {
            if (xStep < 1 || xStep > 16 || yStep < 1 || yStep > 16) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            double currentMoveX = (sprite.GetAttribute("x-position").CastToDouble() / sprites[activeSprite].XStep);
            double currentMoveY = (sprite.GetAttribute("y-position").CastToDouble() / sprites[activeSprite].YStep);
            sprite.Move((int)Math.Round(xStep * currentMoveX), (int)Math.Round(yStep * currentMoveY));
            sprites[activeSprite].XStep = xStep;
            sprites[activeSprite].YStep = yStep;
        }

        /// <summary>
        /// Logical coordinates run from -32768 to 32767 and are multiplied by the sprite's steps
        /// and rounded: with XStep 2, x 15 moves to pixel 30. Duration follows the same rule as the
        /// layer commands.
        /// </summary>
        public void SpriteMove(int xPosition, int yPosition, int duration = 0, bool enqueue = true) {
            if (xPosition < -32768 || xPosition > 32767 || yPosition < -32768 || yPosition > 32767) throw new BasicException(BasicError.IllegalQuantity);
            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);

            Sprite sprite = sprites[activeSprite].Sprite;
            double xStep = sprites[activeSprite].XStep;
            double yStep = sprites[activeSprite].YStep;

            if (duration == 0) {
                sprite.Move((int)Math.Round(xStep * xPosition), (int)Math.Round(yStep * yPosition));
            }
            else {
                sprite.MoveTo((int)Math.Round(xStep * xPosition), (int)Math.Round(yStep * yPosition), duration, enqueue);
            }
        }

        /// <summary>
        /// Moves by logical amounts scaled by the steps and rounded, with the same coordinate
        /// limits as SpriteMove.
        /// </summary>
        public void SpriteMoveRelative(int xPosition, int yPosition) {
            if (xPosition < -32768 || xPosition > 32767 || yPosition < -32768 || yPosition > 32767) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);

            Sprite sprite = sprites[activeSprite].Sprite;
            double xStep = sprites[activeSprite].XStep;
            double yStep = sprites[activeSprite].YStep;

            sprite.MoveRelative((int)Math.Round(xStep * xPosition), (int)Math.Round(yStep * yPosition));
        }

        /// <summary>
        /// Same as LayerScale, on the sprite's own base size.
        /// </summary>
        public void SpriteScale(double xScale, double yScale, int duration = 0, bool enqueue = true) {
            if (xScale < 0 || xScale > 65535 || yScale < 0 || yScale > 65535) throw new BasicException(BasicError.IllegalQuantity);
            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);

            Sprite sprite = sprites[activeSprite].Sprite;
            double xSize = sprites[activeSprite].XSize;
            double ySize = sprites[activeSprite].YSize;

            if (duration == 0) {
                sprite.Scale(xSize * xScale, ySize * yScale);
            }
            else {
                sprite.ScaleTo(xSize * xScale, ySize * yScale, duration, enqueue);
            }
        }

        /// <summary>
        /// Same limits and duration rule as LayerRotate.
        /// </summary>
        public void SpriteRotate(double degrees, int duration = 0, bool enqueue = true) {
            if (degrees < -36000 || degrees > 36000) throw new BasicException(BasicError.IllegalQuantity);

            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }

            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;

            if (duration == 0) {
                sprite.Rotate(degrees);
            }
            else {
                sprite.RotateTo(degrees, duration, enqueue);
            }
        }

        public void SpriteTint(uint color, int duration = 0, bool enqueue = true) {
            if (duration != 0) {
                if (duration < 25 || duration > MAX_PRIORITY) throw new BasicException(BasicError.IllegalQuantity);
            }
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);

            Sprite sprite = sprites[activeSprite].Sprite;

            if (duration == 0) {
                sprite.Tint(color);
            }
            else {
                sprite.TintTo(color, duration, false);
            }
        }

        public void SpriteFlip() {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.MirrorY = !sprite.MirrorY;
        }

        public void SpriteMirror() {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.MirrorX = !sprite.MirrorX;
        }

        /// <summary>
        /// Sets the radius passed to the sprite's CollisionCircle; the two commands below switch
        /// its display on and off.
        /// </summary>
        public void SpriteCollisionCircle(int radius) {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.CollisionCircle = radius;
        }

        public void SpriteShowCollisionCircle() {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.ShowCollisionCircle = true;
        }

        public void SpriteHideCollisionCircle() {
            if (sprites[activeSprite].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[activeSprite].Sprite;
            sprite.ShowCollisionCircle = false;
        }

        /// <summary>
        /// Frees both sprite objects and resets the slot, its layer and priority included, to a
        /// free state.
        /// </summary>
        public void SpriteFree() {
            TileMapSprite tileMapSprite = sprites[activeSprite].TileMapSprite;
            Sprite sprite = sprites[activeSprite].Sprite;

            sandbox.ObjectPool.Free(tileMapSprite);
            tileMapSprite = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;

            sprites[activeSprite].Mode = Mode.None;
            sprites[activeSprite].TileMapId = 0;
            sprites[activeSprite].BitmapId = 0;
            sprites[activeSprite].TileMapSprite = null;
            sprites[activeSprite].Sprite = null;
            sprites[activeSprite].Layer = 0;
            sprites[activeSprite].Priority = 0;
            sprites[activeSprite].XStep = 1.0;
            sprites[activeSprite].YStep = 1.0;
            sprites[activeSprite].XSize = 1.0;
            sprites[activeSprite].YSize = 1.0;
        }

        /// <summary>
        /// Returns the raw x-position attribute, which is in pixels and not divided by XStep: after
        /// SpriteMove(15, ...) with XStep 2, SpriteX gives 30.
        /// </summary>
        public int SpriteX(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            return sprites[spriteId].Sprite.GetAttribute("x-position").CastToInt();
        }

        public int SpriteY(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            return sprites[spriteId].Sprite.GetAttribute("y-position").CastToInt();
        }

        /// <summary>
        /// Both ids must be in range and in use; the test itself is the sprite's Inside, and the
        /// next two use Intersect and Touch.
        /// </summary>
        public bool SpriteInside(int spriteId, int otherSpriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (otherSpriteId < 1 || otherSpriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None || sprites[otherSpriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[spriteId].Sprite;
            Sprite other = sprites[otherSpriteId].Sprite;
            return sprite.Inside(other);
        }

        public bool SpriteIntersect(int spriteId, int otherSpriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (otherSpriteId < 1 || otherSpriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None || sprites[otherSpriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[spriteId].Sprite;
            Sprite other = sprites[otherSpriteId].Sprite;
            return sprite.Intersect(other);
        }

        public bool SpriteTouch(int spriteId, int otherSpriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (otherSpriteId < 1 || otherSpriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None || sprites[otherSpriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            Sprite sprite = sprites[spriteId].Sprite;
            Sprite other = sprites[otherSpriteId].Sprite;
            return sprite.Touch(other);
        }

        /// <summary>
        /// Reads the sprite's IsHover flag; SpriteClicked reads IsClicked.
        /// </summary>
        public bool SpriteHover(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            return sprites[spriteId].Sprite.IsHover;
        }

        public bool SpriteClicked(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            if (sprites[spriteId].Mode == Mode.None) throw new BasicException(BasicError.NoSprite);
            return sprites[spriteId].Sprite.IsClicked;
        }

        public FatSprite DebugSprite(int spriteId) {
            if (spriteId < 1 || spriteId > MAX_SPRITES) throw new BasicException(BasicError.IllegalQuantity);
            return sprites[spriteId];
        }
        #endregion Sprites

        #region Sounds
        /// <summary>
        /// First free sound slot from 1, or 0 when all are loaded.
        /// </summary>
        public int FreeSound() {
            for (int soundId = 1; soundId < sounds.Length; soundId++) {
                if (sounds[soundId].Sound == null) return soundId;
            }
            return 0;
        }

        public void Sound(int soundId) {
            if (soundId < 1 || soundId > MAX_SOUNDS) throw new BasicException(BasicError.IllegalQuantity);
            activeSound = soundId;
        }

        /// <summary>
        /// The active slot's sound is freed before the file is loaded into it.
        /// </summary>
        public void SoundLoad(string path) {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            Sound sound = sounds[activeSound].Sound;
            sandbox.ObjectPool.Free(sound);
            sound = null;
            sound = sandbox.ObjectFactory.NewSound(path, thisId);
            sounds[activeSound].Sound = sound;
        }

        /// <summary>
        /// Play, pause, resume, stop and volume act on the active slot and need a loaded sound
        /// there.
        /// </summary>
        public void SoundPlay() {
            Sound sound = sounds[activeSound].Sound;
            if (sound == null) throw new BasicException(BasicError.NoSound);
            sound.Play();
        }

        public void SoundPause() {
            Sound sound = sounds[activeSound].Sound;
            if (sound == null) throw new BasicException(BasicError.NoSound);
            sound.Pause();
        }

        public void SoundResume() {
            Sound sound = sounds[activeSound].Sound;
            if (sound == null) throw new BasicException(BasicError.NoSound);
            sound.Resume();
        }

        public void SoundStop() {
            Sound sound = sounds[activeSound].Sound;
            if (sound == null) throw new BasicException(BasicError.NoSound);
            sound.Stop();
        }

        public void SoundVolume(int volume) {
            Sound sound = sounds[activeSound].Sound;
            if (sound == null) throw new BasicException(BasicError.NoSound);
            sound.Volume(volume);
        }

        /// <summary>
        /// Frees the active slot's sound and empties the slot.
        /// </summary>
        public void SoundFree() {
            Sound sound = sounds[activeSound].Sound;
            sandbox.ObjectPool.Free(sound);
            sound = null;
            sounds[activeSound].Sound = null;
        }

        public FatSound DebugSound(int soundId) {
            if (soundId < 1 || soundId > MAX_SOUNDS) throw new BasicException(BasicError.IllegalQuantity);
            return sounds[soundId];
        }
        #endregion Sounds

        #region Voices
        /// <summary>
        /// Comma-joined voice names, empty when there are none.
        /// </summary>
        public string VoiceGetInstalledVoices() {
            if (voice == null) throw new BasicException(BasicError.NoVoice);
            string names = "";
            foreach (string name in voice.GetInstalledVoices()) names += name + ",";
            names = names.TrimEnd(',');
            return names;
        }

        public void VoiceSelect(string name) {
            if (voice == null) throw new BasicException(BasicError.NoVoice);
            voice.SelectVoice(name);
        }

        public void VoiceSay(string textToSpeak) {
            if (voice == null) throw new BasicException(BasicError.NoVoice);
            // An input of "c=" in any letter case is spoken as a fixed phrase instead.
            if (textToSpeak.ToLower() == "c=") textToSpeak = "chicken lips";
            voice.Speak(textToSpeak);
        }

        public void VoiceSayAsync(string textToSpeak) {
            if (voice == null) throw new BasicException(BasicError.NoVoice);
            if (textToSpeak.ToLower() == "c=") textToSpeak = "chicken lips";
            voice.SpeakAsync(textToSpeak);
        }

        public void VoiceVolume(int volume) {
            if (voice == null) throw new BasicException(BasicError.NoVoice);
            voice.Volume(volume);
        }

        #endregion Voices

        #region Text Screens
        /// <summary>
        /// Picks a text screen: modes 1 and 2 hand over to the path overload with 16 by 32 and 10
        /// by 25 tiles, mode 0 builds one from the retro tile set at double scale, and any other
        /// mode throws IllegalQuantity.
        /// </summary>
        public void Screen(int mode) {
            TileSet tileSet;

            switch (mode) {
                case 0:
                    tileSet = sandbox.ResourceManager.LoadRetroTileSet(thisId);
                    break;
                case 1:
                    Screen(Program.AssetsPath + "CharacterSets\\BigFontSemibold.png", 16, 32);
                    return;
                case 2:
                    Screen(Program.AssetsPath + "CharacterSets\\SmallFontSemibold.png", 10, 25);
                    return;
                default:
                    throw new BasicException(BasicError.IllegalQuantity);
            }

            // Whether the old text map had focus is noted before it is freed, so the new one can
            // take focus back at the end.
            bool hasFocus = sandbox.Focus == textMap;
            sandbox.ObjectPool.Free(textMap);
            textMap = null;
            sandbox.ObjectPool.Free(textMapSprite);
            textMapSprite = null;

            int scaleX = 2;
            int scaleY = 2;

            // Retro cursor
            tileSet.Palette(88, 0xffffffff);
            tileSet.ClearTile(127, 0x000000000);
            tileSet.CustomTile(127, 7, "XXXXXXXX");
            tileSet.CustomTile(127, 9, "XXXXXXXX");
            tileSet.Palette(88, 0x00000000);
            // Columns and rows come from the scaled tile size: if the tiles were 8 by 8, scale 2
            // makes them 16 by 16, and a 640 by 400 view would give 40 columns and 25 rows.
            int tileWidth = tileSet.TileWidth * scaleX;
            int tileHeight = tileSet.TileHeight * scaleY;
            int columnCount = width / tileWidth;
            int rowCount = height / tileHeight;

            textMap = sandbox.ObjectFactory.NewTextMap(columnCount, rowCount, tileSet, thisId);
            textMapSprite = sandbox.ObjectFactory.NewTextMapSprite(textMap, thisId);

            // Highest priority is reserved for the text map overlay.
            textMapSprite.Priority = RESERVED_PRIORITY + PRIORITY_PER_LAYER * MAX_LAYERS; // 8000009

            // The text sprite is centred in the view and scaled by 2, matching the scaled tile
            // size used for the grid.
            textMapSprite.Show();
            textMapSprite.Center();
            textMapSprite.Scale(scaleX, scaleY);

            // The tile set is freed after the text map has been made with it.
            if (hasFocus) sandbox.Focus = textMap;
            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;
        }

        /// <summary>
        /// Builds a text screen from a font image laid out 16 tiles across and 6 down, the 96 tiles
        /// that the mappings below assign.
        /// </summary>
        public void Screen(string path, int tileWidth, int tileHeight) {
            if (!File.Exists(path)) throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));

            // Tiles must be 8 to 32 pixels on each side.
            if (tileWidth < 8 || tileHeight < 8) throw new BasicException(BasicError.TileTooSmall);
            if (tileWidth > 32 || tileHeight > 32) throw new BasicException(BasicError.TileTooBig);

            Image image = sandbox.ObjectFactory.NewImage(path, thisId);
            // The image must be exactly 16 * tileWidth by 6 * tileHeight: 10 by 25 tiles need 160
            // by 150 pixels; a smaller image gives BitmapTooSmall and a larger one BitmapTooBig.
            if (image.Width < tileWidth * 16 || image.Height < tileHeight * 6) {
                sandbox.ObjectPool.Free(image);
                image = null;
                throw new BasicException(BasicError.BitmapTooSmall);
            }

            if (image.Width > tileWidth * 16 || image.Height > tileHeight * 6) {
                sandbox.ObjectPool.Free(image);
                image = null;
                throw new BasicException(BasicError.BitmapTooBig);
            }

            bool hasFocus = sandbox.Focus == textMap;
            sandbox.ObjectPool.Free(textMap);
            textMap = null;
            sandbox.ObjectPool.Free(textMapSprite);
            textMapSprite = null;

            TileSet tileSet = sandbox.ObjectFactory.NewTileSet(image, tileWidth, tileHeight, tileWidth, tileHeight, thisId);
            // Six runs of 16: codes 32 to 47 map to tiles 0 to 15, codes 48 to 63 to tiles 16 to
            // 31, and so on up to codes 112 to 127 on tiles 80 to 95.
            tileSet.MapCharacters(32, 0, 16);
            tileSet.MapCharacters(48, 16, 16);
            tileSet.MapCharacters(64, 32, 16);
            tileSet.MapCharacters(80, 48, 16);
            tileSet.MapCharacters(96, 64, 16);
            tileSet.MapCharacters(112, 80, 16);
            sandbox.ObjectPool.Free(image);
            image = null;

            // Add cursor.
            int halfTileHeight = tileHeight / 2;
            int offset = tileHeight / 10;
            tileSet.Palette(88, 0xffffffff);
            string line = new string('X', tileWidth);
            tileSet.ClearTile(0x5F, 0x000000000);
            tileSet.CustomTile(0x5F, halfTileHeight - offset, line);
            tileSet.CustomTile(0x5F, halfTileHeight - offset - 1, line);
            tileSet.CustomTile(0x5F, halfTileHeight + offset + 1, line);
            tileSet.CustomTile(0x5F, halfTileHeight + offset, line);
            tileSet.Palette(88, 0x00000000);
            // No scaling on this path, so columns are the view width over the tile width: 10-pixel
            // tiles on a 640-wide view give 64.
            int columnCount = width / tileWidth;
            int rowCount = height / tileHeight;

            textMap = sandbox.ObjectFactory.NewTextMap(columnCount, rowCount, tileSet, thisId);
            textMapSprite = sandbox.ObjectFactory.NewTextMapSprite(textMap, thisId);

            // Highest priority is reserved for the text map overlay.
            textMapSprite.Priority = RESERVED_PRIORITY + PRIORITY_PER_LAYER * MAX_LAYERS; // 8000009

            textMapSprite.Show();
            textMapSprite.Center();

            if (hasFocus) sandbox.Focus = textMap;

            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;
        }

        /// <summary>
        /// Fills the text screen with character code 32.
        /// </summary>
        public void TextCls() {
            textMap.Clear(32);
        }

        public void TextInk(uint ink) {
            textMap.Ink = ink;
        }

        public void TextHighlight(uint highlight) {
            textMap.Highlight = highlight;
        }

        public void TextBlink(bool blink) {
            textMap.Blink(blink);
        }

        public void TextBold(bool bold) {
            textMap.Bold(bold);
        }

        public void TextUnderline(bool underline) {
            textMap.Underline(underline);
        }

        /// <summary>
        /// x and y must lie inside the text grid; TextLocate uses the same check.
        /// </summary>
        public int TextGetChar(int x, int y) {
            if (x < 0 || x >= textMap.Columns || y < 0 || y >= textMap.Rows) throw new BasicException(BasicError.IllegalQuantity);
            return textMap.GetChar(x, y);
        }

        public void TextHome() {
            textMap.Locate(0, 0);
        }

        public void TextLocate(int x, int y) {
            if (x < 0 || x >= textMap.Columns || y < 0 || y >= textMap.Rows) throw new BasicException(BasicError.IllegalQuantity);
            textMap.Locate(x, y);
        }

        /// <summary>
        /// If the text sprite holds focus, focus moves to the text map before input starts;
        /// TextInputBasicLine does the same.
        /// </summary>
        public bool TextInputLine() {
            if (sandbox.Focus == textMapSprite) sandbox.Focus = textMap;
            return textMap.InputLine();
        }

        public bool TextInputBasicLine() {
            if (sandbox.Focus == textMapSprite) sandbox.Focus = textMap;
            return textMap.InputBasicLine();
        }

        public void TextEndInput() {
            textMap.EndInput();
        }

        /// <summary>
        /// Breaks the line only when the cursor is not already at column 0, so calling it twice
        /// leaves no blank line.
        /// </summary>
        public void TextNewLine() {
            if (textMap.CursorX != 0) textMap.PrintLine();
        }

        public void TextPrint(char ch, bool logicalLines = false) {
            textMap.Print(ch, logicalLines);
        }

        public void TextPrint(string text, bool logicalLines = false) {
            textMap.Print(text, logicalLines);
        }

        public void TextPrintLine() {
            textMap.PrintLine();
        }

        public void TextPrintLine(string text, bool logicalLines = false) {
            textMap.PrintLine(text, logicalLines);
        }

        public void TextPrintTab(int x) {
            textMap.PrintTab(x);
        }

        public void TextCenter(string text) {
            textMap.Center(text);
        }

        public void TextCenter(string text, uint highlight) {
            textMap.Center(text, highlight);
        }

        public void TextWordWrap(string text) {
            textMap.WordWrap(text);
        }

        public void TextWordWrap(string text, int columns) {
            textMap.WordWrap(text, columns);
        }

        /// <summary>
        /// Prints the error in a fixed style and then restores the ink, highlight, blink, bold and
        /// underline that were in force.
        /// </summary>
        public void TextPrintError(string error) {
            uint ink = textMap.Ink;
            uint highlight = textMap.Highlight;
            bool blink = textMap.IsBlink;
            bool bold = textMap.IsBold;
            bool underline = textMap.IsUnderline;

            // Errors are always at the start of the line for clarity.
            if (textMap.CursorX != 0) textMap.PrintLine();

            textMap.Ink = 0xFF0000FF;
            textMap.Highlight = 0x00000000;
            textMap.Blink(false);
            textMap.Bold(false);
            textMap.Underline(false);

            // Each line of a multi-line message gets its own PrintLine, so every line starts at
            // column 0.
            foreach (string line in error.Split('\n')) {
                textMap.PrintLine(line, false);
            }

            textMap.Ink = ink;
            textMap.Highlight = highlight;
            textMap.Blink(blink);
            textMap.Bold(bold);
            textMap.Underline(underline);
        }

        public void TextRefresh(bool hideCursor) {
            textMap.Refresh(hideCursor);
        }
        #endregion Text Screens

        #region Editor
        /// <summary>
        /// Builds edit mode: a text strip with a centred title and a help line on its last row, and
        /// a code editor over it, both at priority 1; editMode then makes renderChildren draw only
        /// these.
        /// </summary>
        public void RunEditor(Code code) {
            TileSet tileSet = sandbox.ResourceManager.LoadHiResTileSet(Program.AssetsPath + "CharacterSets\\SmallFontSemibold.png", 10, 25, thisId);

            int tileWidth = tileSet.TileWidth;
            int tileHeight = tileSet.TileHeight;

            // Grid from the unscaled tile size of the editor font.
            int tmColumnCount = width / tileWidth;
            int tmRowCount = height / tileHeight;
            editorTextMap = sandbox.ObjectFactory.NewTextMap(tmColumnCount, tmRowCount, tileSet, thisId);
            editorTextMap.AutoScroll = false;
            editorTextMap.Center("EDIT MODE", 0xFF0000FF);
            editorTextMap.Locate(0, tmRowCount - 1);
            editorTextMap.Highlight = 0xFFFF0000;
            // The help text is padded to the full row width so its highlight spans the bottom row.
            editorTextMap.Print(" Press F5 to run, F8 to toggle screens, ESC to exit edit mode".PadRight(tmColumnCount), false);
            editorTextMapSprite = sandbox.ObjectFactory.NewTextMapSprite(editorTextMap, thisId);
            editorTextMapSprite.Priority = 1;
            editorTextMapSprite.Show();
            editorTextMapSprite.Center();
            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;

            // The editor is two tile rows shorter than the view: with 25-pixel tiles, 50 pixels
            // shorter.
            codeEditor = sandbox.ObjectFactory.NewCodeEditor(width, height - tileHeight * 2, code, true, false, false, thisId);
            codeEditor.Priority = 1;
            codeEditor.Show();
            codeEditor.Move(width / 2, height / 2);
            editMode = true;
        }

        /// <summary>
        /// Hiding the editor lets renderChildren draw the normal view again while editMode stays
        /// true.
        /// </summary>
        public void ShowEditor() {
            editorTextMapSprite.Show();
            codeEditor.Show();
        }

        public void HideEditor() {
            editorTextMapSprite.Hide();
            codeEditor.Hide();
        }

        /// <summary>
        /// Frees the editor objects and leaves edit mode; RunEditor has to run again to re-enter
        /// it.
        /// </summary>
        public void StopEditor() {
            sandbox.ObjectPool.Free(codeEditor);
            codeEditor = null;
            sandbox.ObjectPool.Free(editorTextMap);
            editorTextMap = null;
            sandbox.ObjectPool.Free(editorTextMapSprite);
            editorTextMapSprite = null;
            editMode = false;
        }

        #endregion Editor

        #region Debugger

        /// <summary>
        /// Creates the debugger panel for the BasicInterpreter running this view, replacing any
        /// earlier panel. It sits outside the render tree at the text screen's priority, placed at
        /// (1280, 0) with right and top alignment; ShowDebugger makes it visible.
        /// </summary>
        public void RunDebugger() {
            BasicInterpreter basicInterpreter = process as BasicInterpreter;

            sandbox.ObjectPool.Free(basicDebuggerView);
            basicDebuggerView = null;

            basicDebuggerView = sandbox.ObjectFactory.NewBasicDebuggerView(426, 800, basicInterpreter, thisId);
            basicDebuggerView.IncludeInRenderTree = false;
            basicDebuggerView.Priority = RESERVED_PRIORITY + PRIORITY_PER_LAYER * MAX_LAYERS; // 8000009
            basicDebuggerView.Move(1280, 0);
            basicDebuggerView.HAlign(HorizontalAlignment.Right);
            basicDebuggerView.VAlign(VerticalAlignment.Top);
        }

        public void ShowDebugger() {
            basicDebuggerView.Show();
        }

        public void PauseDebugging() {
            basicDebuggerView.PauseDebugging();
        }

        public void HideDebugger() {
            basicDebuggerView.Hide();
        }

        public void SetProgramToDebug(SortedList<int,string> program) {
            basicDebuggerView.SetProgram(program);
        }

        public void UpdateDebuggerLineNumber(int lineNumber) {
            basicDebuggerView.UpdateLineNumber(lineNumber);
        }

        public void FreeDebugger() {
            sandbox.ObjectPool.Free(basicDebuggerView);
            basicDebuggerView = null;
        }
        #endregion Debugger

        /// <summary>
        /// Draws the view's content inside a pushed transform. In edit mode with the editor
        /// showing, only the editor strip and code editor are drawn; otherwise the copper comes
        /// first, then this view's object tree, then the debugger panel if visible, so the copper
        /// sits behind everything else.
        /// </summary>
        protected override void renderChildren(Ortho gl) {
            gl.PushMatrix();
            // A locked view ignores the scroll offset.
            if (!isLocked) gl.Translate(x1 - xOffset, y1 - yOffset);
            else gl.Translate(x1, y1);

            // Render the layers and sprites in the view.
            if (editMode && editorTextMapSprite.IsVisible && codeEditor.IsVisible) {
                editorTextMapSprite.VRender(editorTextMapSprite.LiquidClass, gl);
                codeEditor.VRender(codeEditor.LiquidClass, gl);
            }
            else {
                if (copperSprite.IsVisible) copperSprite.VRender(copperSprite.LiquidClass, gl);
                sandbox.ObjectTrees.RenderChildren(thisId, gl);
                if (basicDebuggerView.IsVisible) basicDebuggerView.VRender(basicDebuggerView.LiquidClass, gl);
            }

            gl.PopMatrix();
        }

        /// <summary>
        /// Releases everything the view owns: the drawing copies, image generator, copper, every
        /// table through the lower-case clear helpers, the voice, text screen, editor and debugger.
        /// The arrays are nulled only after the helpers that read them have run and after
        /// base.shutdown.
        /// </summary>
        protected override void shutdown() {
            sandbox.ObjectPool.Free(pattern);
            pattern = null;
            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;
            sandbox.ObjectPool.Free(font);
            font = null;
            sandbox.ObjectPool.Free(imageGenerator);
            imageGenerator = null;

            sandbox.ObjectPool.Free(copper);
            copper = null;
            sandbox.ObjectPool.Free(copperSprite);
            copperSprite = null;

            // The lower-case helpers free slot contents without rebuilding any built-ins, unlike
            // the public Clear commands.
            clearTileSets();
            clearTileMaps();
            clearFonts();
            clearBitmaps();
            clearPatterns();
            clearLayers();
            clearSprites();
            clearSounds();
            sandbox.ObjectPool.Free(voice);
            voice = null;

            sandbox.ObjectPool.Free(textMap);
            textMap = null;
            sandbox.ObjectPool.Free(textMapSprite);
            textMapSprite = null;

            sandbox.ObjectPool.Free(codeEditor);
            codeEditor = null;
            sandbox.ObjectPool.Free(editorTextMap);
            editorTextMap = null;
            sandbox.ObjectPool.Free(editorTextMapSprite);
            editorTextMapSprite = null;

            sandbox.ObjectPool.Free(basicDebuggerView);
            basicDebuggerView = null;

            base.shutdown();

            palette = null;
            tileSets = null;
            tileMaps = null;
            fonts = null;
            bitmaps = null;
            patterns = null;
            layers = null;
            sprites = null;
            sounds = null;
            renderTarget = null;
        }
    }
}
