/*
 * Holds an image split into a grid of equal-sized tiles as a document. Beside the image it keeps,
 * per tile, an availability flag and its top-left corner in the image, plus a 256-entry palette
 * and a 256-entry map from character codes to tile numbers. Four Constructor overloads build an
 * empty set, derive the grid from an image, load a file, or clone another tile set. A GLTileSet
 * mirrors every tile rectangle for rendering; mapTiles fills it together with the coordinate
 * arrays. Tile edits change pixels inside one tile's rectangle and set isModified, and loadFile
 * and saveFile store the image as base64 followed by every field in one fixed order.
 */
using System;
using System.IO;

using Liquid = BrivoZo.Liquid;
using Sprockets = BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class TileSet : Document
    {
        protected string name;

        protected Image image;

        protected Sprockets.Graphics.GLTileSet glTileSet;

        protected int tileWidth;            // width of tile, in pixels
        protected int tileHeight;           // height of tile, in pixels
        protected int pixelWidth;           // width of pixel, in pixels
        protected int pixelHeight;          // height of pixel, in pixels
        protected int tileSpaceX;           // horizontal distance between adjacent tiles
        protected int tileSpaceY;           // vertical distance between adjacent tiles
        protected int tilesAcross;          // number of tiles across the tileset
        protected int tilesDown;            // number of tiles down the tileset
        protected int maxTileCount;         // maximum number of tiles in the tileset

        /// <summary>
        /// Indexed by tile number, with length maxTileCount.
        /// </summary>
        protected Boolean[] isAvailable;       // TRUE if the tile is available in the tileset
        protected Int32[] x1;                  // x coordinate of tile within image
        protected Int32[] y1;                  // y coordinate of tile within image
        /// <summary>
        /// Colour per palette index, used by CustomTile to turn characters of a scan line into
        /// pixels.
        /// </summary>
        protected UInt32[] palette;            // color for each palette index
        /// <summary>
        /// Tile number per character code 0 to 255. mapCharacter stores -1 when the target tile is
        /// unavailable.
        /// </summary>
        protected Int32[] characterMap;        // tile for each character code

        public Image Image
        {
            get { return image; }
        }

        public string Name
        {
            get { return name; }
        }

        public Sprockets.Graphics.GLTileSet GLTileSet
        {
            get { return glTileSet; }
        }

        public Int32 TileWidth
        {
            get { return tileWidth; }
        }

        public Int32 TileHeight
        {
            get { return tileHeight; }
        }

        public Int32 PixelWidth
        {
            get { return pixelWidth; }
        }

        public Int32 PixelHeight
        {
            get { return pixelHeight; }
        }

        public Int32 MaxTileCount
        {
            get { return maxTileCount; }
        }

        public Int32[] X1
        {
            get { return x1; }
        }

        public Int32[] Y1
        {
            get { return y1; }
        }

        public TileSet(Exec.Sandbox sandbox, Int32 id) : base(sandbox, id)
        {
        }

        public override String Inspect()
        {
            return "TileSet (Name: \"" + name + "\")";
        }

        /// <summary>
        /// Leaves the tile set empty, with no image, no arrays and no GL tile set. Because
        /// maxTileCount is 0, every tile-index check rejects every tile.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();

            dataType = DataType.TileSet;
            fileFilter = "TileSet files (*.lts)|*.lts";

            palette = null;

            image = null;
            tileWidth = 0;
            tileHeight = 0;
            pixelWidth = 0;
            pixelHeight = 0;
            tileSpaceX = 0;
            tileSpaceY = 0;
            tilesAcross = 0;
            tilesDown = 0;
            maxTileCount = 0;

            isAvailable = null;
            x1 = null;
            y1 = null;
            palette = null;
            characterMap = null;

            glTileSet = null;

            RegisterEvent("dispose");
        }

        /// <summary>
        /// A zero argument takes a default: tile size becomes one eighth of the image size, and
        /// pixel size becomes the tile size.
        /// </summary>
        public void Constructor(Image image, Int32 tileWidth = 0, Int32 tileHeight = 0, Int32 pixelWidth = 0, Int32 pixelHeight = 0, Int32 tileSpaceX = 0, Int32 tileSpaceY = 0)
        {
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            base.Constructor();

            dataType = DataType.TileSet;
            fileFilter = "TileSet files (*.lts)|*.lts";

            // Stores a pooled copy rather than the caller's image.
            this.image = sandbox.ObjectPool.Copy(image) as Image;

            // determine tilesize
            tileWidth = tileWidth == 0 ? image.Width / 8 : tileWidth;
            tileHeight = tileHeight == 0 ? image.Height / 8 : tileHeight;
            pixelWidth = pixelWidth == 0 ? tileWidth : pixelWidth;
            pixelHeight = pixelHeight == 0 ? tileHeight : pixelHeight;

            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
            this.tileSpaceX = tileSpaceX;
            this.tileSpaceY = tileSpaceY;
            // The spacing is added to the image size because the last tile in a row or column has
            // no gap after it. A 130-pixel-wide image with 16-pixel tiles and 2-pixel spacing
            // gives (130+2)/(16+2) = 7 tiles across.
            tilesAcross = (image.Width + tileSpaceX) / (tileWidth + tileSpaceX);
            tilesDown = (image.Height + tileSpaceY) / (tileHeight + tileSpaceY);
            maxTileCount = tilesAcross * tilesDown;

            isAvailable = new Boolean[maxTileCount];
            x1 = new Int32[maxTileCount];
            y1 = new Int32[maxTileCount];
            palette = new UInt32[256];
            characterMap = new Int32[256];

            glTileSet = new Sprockets.Graphics.GLTileSet(image.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);
            mapTiles();

            RegisterEvent("dispose");
        }

        /// <summary>
        /// Everything comes from loadFile. A missing file raises FileNotFound there, and the fields
        /// stay unset.
        /// </summary>
        public void Constructor(String path)
        {
            base.Constructor();

            dataType = DataType.TileSet;
            fileFilter = "TileSet files (*.lts)|*.lts";

            loadFile(path);

            RegisterEvent("dispose");
        }

        /// <summary>
        /// Clones the image and every array, so later edits to either tile set leave the other
        /// unchanged. mapTiles then rebuilds the GL tiles from the grid, which also sets
        /// isAvailable, x1 and y1 back to grid values and marks the document modified.
        /// </summary>
        public void Constructor(TileSet tileSet)
        {
            if (tileSet == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            base.Constructor();

            dataType = DataType.TileSet;
            fileFilter = "TileSet files (*.lts)|*.lts";

            // clone image
            image = sandbox.ObjectFactory.NewImage(tileSet.Image, thisId);

            // clone data
            tileWidth = tileSet.tileWidth;
            tileHeight = tileSet.tileHeight;
            pixelWidth = tileSet.pixelWidth;
            pixelHeight = tileSet.pixelHeight;
            tileSpaceX = tileSet.tileSpaceX;
            tileSpaceY = tileSet.tileSpaceY;
            tilesAcross = tileSet.tilesAcross;
            tilesDown = tileSet.tilesDown;
            maxTileCount = tileSet.maxTileCount;

            isAvailable = (Boolean[])tileSet.isAvailable.Clone();
            x1 = (Int32[])tileSet.x1.Clone();
            y1 = (Int32[])tileSet.y1.Clone();
            palette = (UInt32[])tileSet.palette.Clone();
            characterMap = (Int32[])tileSet.characterMap.Clone();

            glTileSet = new Sprockets.Graphics.GLTileSet(image.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);
            mapTiles();

            RegisterEvent("dispose");
        }

        /// <summary>
        /// Replaces the current image with a 128x128 checkerboard of 8x8 squares. The colours are
        /// swapped at every eighth row and at the start of every eighth column. A row makes 16
        /// swaps, an even count, so rows 0 to 7 match; row 8 inverts them. Pixel (0,0) is
        /// 0xFF606060, while (0,8) and (8,0) are 0xFF404040. The result is 8x8 tiles, 16 across and
        /// 16 down, 256 in all.
        /// </summary>
        void init()
        {
            // free the image
            sandbox.ObjectPool.Free(image);
            image = null;

            // create new image
            // checkerboard pattern
            Image tempImage = sandbox.ObjectFactory.NewImage(128, 128, thisId);

            // set the colors
            UInt32 color1 = 0xFF606060u;
            UInt32 color2 = 0xFF404040u;

            int k = 0;
            for (int i = 0; i < 128; i++)
            {
                if (i % 8 == 0) Util.Swap(ref color1, ref color2);

                for (int j = 0; j < 128; j++)
                {
                    if (j % 8 == 0) Util.Swap(ref color1, ref color2);

                    tempImage.FastPoke(k++, color1);
                }
            }
            tempImage.IsModified = true;
            tempImage.IsRefreshed = false;

            // duplicate the image
            image = sandbox.ObjectPool.Copy(tempImage) as Image;

            // initialize tile data
            tileWidth = 8;
            tileHeight = 8;
            pixelWidth = 8;
            pixelHeight = 8;
            tilesAcross = tempImage.Width / tileWidth;
            tilesDown = tempImage.Height / tileHeight;
            maxTileCount = tilesAcross * tilesDown;

            isAvailable = new Boolean[maxTileCount];
            x1 = new Int32[maxTileCount];
            y1 = new Int32[maxTileCount];
            palette = new UInt32[256];
            characterMap = new Int32[256];

            // initialize gl tiles
            if (glTileSet != null)
            {
                glTileSet.Free();
                glTileSet = null;
            }

            // The GL tile set is built from the temporary image's texture before that image is
            // returned to the pool below.
            glTileSet = new Sprockets.Graphics.GLTileSet(tempImage.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);

            // create the mapping on the image
            mapTiles();

            // destroy tempImage
            sandbox.ObjectPool.Free(tempImage);
            tempImage = null;
        }

        #region IO
        /// <summary>
        /// Starts a new, unsaved tile set from the checkerboard, so the document begins modified.
        /// </summary>
        protected override void create()
        {
            // file structure
            initFileStructure();

            init();

            // document structure
            isModified = true;
        }

        /// <summary>
        /// Resolves the path, builds the checkerboard and writes it to disk at once.
        /// </summary>
        protected override void createFile(string path)
        {
            string fullPath = process.FileManager.GetFullPath(path);

            // file structure
            initFileStructure(fullPath);

            init();

            // create and save the file
            saveFile();
        }

        /// <summary>
        /// FindMedia returns an empty string when the file cannot be found; the error then names
        /// only the file, not the full path. The old image and GL tile set are released before the
        /// new data is read.
        /// </summary>
        protected override void loadFile(String path)
        {
            string fullPath = process.FileManager.FindMedia(path);

            // if the file does not exist
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            // file structure
            initFileStructure(fullPath);

            using (BinaryReader br = new BinaryReader(File.OpenRead(fullPath)))
            {
                // free the image
                sandbox.ObjectPool.Free(image);
                image = null;

                // free gl objects
                if (glTileSet != null)
                {
                    glTileSet.Free();
                    glTileSet = null;
                }

                // Fields are read in exactly the order saveFile writes them, so both methods must
                // change together.
                String base64Image = Reader.ReadString(br);
                tileWidth = Reader.ReadInt(br);
                tileHeight = Reader.ReadInt(br);
                pixelWidth = Reader.ReadInt(br);
                pixelHeight = Reader.ReadInt(br);
                tilesAcross = Reader.ReadInt(br);
                tilesDown = Reader.ReadInt(br);
                maxTileCount = Reader.ReadInt(br);
                isAvailable = Reader.ReadBoolArray(br);
                x1 = Reader.ReadIntArray(br);
                y1 = Reader.ReadIntArray(br);
                palette = Reader.ReadUIntArray(br);
                characterMap = Reader.ReadIntArray(br);

                image = sandbox.ObjectFactory.NewImage(thisId);
                image.CastFromBase64(base64Image, true);

                glTileSet = new Sprockets.Graphics.GLTileSet(image.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);

                // initialize the tiles for gl representation
                for (int i = 0; i < isAvailable.Length; i++)
                {
                    // GL tiles are rebuilt only for available tiles, from the stored corners
                    // rather than from the grid, with each corner extended by the tile width and
                    // height.
                    if (isAvailable[i])
                    {
                        int x1 = this.x1[i];
                        int x2 = x1 + tileWidth;
                        int y1 = this.y1[i];
                        int y2 = y1 + tileHeight;
                        glTileSet.AddTile(i, x1, y1, x2, y2);
                    }
                }
            }

            // A freshly loaded file counts as unmodified.
            isModified = false;
        }

        protected override void saveFile()
        {
            // Writes to the document's own path, replacing any existing file. Tile spacing is not
            // written; loadFile relies on the stored x1 and y1, which already include it.
            using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
            {
                String base64Image = image.CastToBase64(true);

                Writer.Write(bw, base64Image);
                Writer.Write(bw, tileWidth);
                Writer.Write(bw, tileHeight);
                Writer.Write(bw, pixelWidth);
                Writer.Write(bw, pixelHeight);
                Writer.Write(bw, tilesAcross);
                Writer.Write(bw, tilesDown);
                Writer.Write(bw, maxTileCount);
                Writer.Write(bw, isAvailable);
                Writer.Write(bw, x1);
                Writer.Write(bw, y1);
                Writer.Write(bw, palette);
                Writer.Write(bw, characterMap);
            }

            isModified = false;

            BroadcastEvent("dataSaved", "");
        }
        #endregion

        #region create tileset
        /// <summary>
        /// Tile i sits at column i % tilesAcross and row i / tilesAcross, with each step covering a
        /// tile plus its spacing. With 8 tiles across, 16x8 tiles and horizontal spacing 2, tile 10
        /// is at column 2, row 1, so x1 = 2*18 = 36 and y1 = 8. Every tile is marked available.
        /// </summary>
        private void mapTiles()
        {
            // create mapping on the image
            for (int i = 0; i < maxTileCount; i++)
            {
                int x1 = (i % tilesAcross) * (tileWidth + tileSpaceX);
                int x2 = x1 + tileWidth;
                int y1 = (i / tilesAcross) * (tileHeight + tileSpaceY);
                int y2 = y1 + tileHeight;

                glTileSet.AddTile(i, x1, y1, x2, y2);

                isAvailable[i] = true;
                this.x1[i] = x1;
                this.y1[i] = y1;
            }

            isModified = true;
        }

        /// <summary>
        /// Returns false after raising an error, so the batch mapping methods stop at the first bad
        /// character or tile.
        /// </summary>
        private Boolean mapCharacter(Int32 ch, Int32 tile)
        {
            if (ch < 0 || ch > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return false;
            }

            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return false;
            }

            characterMap[ch] = isAvailable[tile] ? tile : -1;
            return true;
        }
        #endregion

        /// <summary>
        /// Fills the tile's rectangle row by row. Pixel (x, y) sits at index y * image.Width + x,
        /// so each row starts at its own offset.
        /// </summary>
        public void ClearTile(Int32 tile, UInt32 color = 0u)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            int x1 = this.x1[tile];
            int y1 = this.y1[tile];
            for (int y = y1; y < y1 + tileHeight; y++)
            {
                int i = y * image.Width + x1;
                for (int x = x1; x < x1 + tileWidth; x++)
                    image.FastPoke(i++, color);
            }

            isModified = true;
        }

        /// <summary>
        /// Writes one row of a tile. Each character of data is a palette index, and characters
        /// beyond data's length leave the rest of the row untouched. A caller-supplied palette
        /// replaces the tile set's own palette for this call only. If a character above 255
        /// appears, the pixels written before it stay written.
        /// </summary>
        public void CustomTile(Int32 tile, Int32 scanLine, String data, UInt32[] palette = null)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (scanLine < 0 || scanLine >= tileHeight || data.Length > tileWidth)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (palette == null) palette = this.palette;

            int x1 = this.x1[tile];
            int i = (y1[tile] + scanLine) * image.Width + x1;
            foreach (char ch in data)
            {
                if (ch < 0 || ch > 255)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return;
                }

                UInt32 color = palette[ch];
                image.FastPoke(i++, color);
            }

            isModified = true;
        }

        /// <summary>
        /// Treats each character as a tile number and adds pixelWidth, not tileWidth, for each one.
        /// Three tiles with pixelWidth 16 give 48. An empty string gives 0, and any out-of-range or
        /// unavailable tile raises Denied and returns 0.
        /// </summary>
        public Int32 GetWidth(String tiles)
        {
            Int32 width = 0;
            foreach (char ch in tiles)
            {
                if (ch >= maxTileCount || !isAvailable[ch])
                {
                    RaiseError(ErrorCode.Denied, "");
                    return 0;
                }

                width += pixelWidth;
            }

            return width;
        }

        public Boolean IsAvailable(Int32 tile)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return false;
            }

            return isAvailable[tile];
        }

        /// <summary>
        /// Returns the mapped tile number, or -1 for a character mapped to an unavailable tile.
        /// After construction from an image, a character that was never mapped gives 0.
        /// </summary>
        public Int32 LookupChar(Int32 ch)
        {
            if (ch < 0 || ch > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return 0;
            }

            return characterMap[ch];
        }

        /// <summary>
        /// Turns each character into the character whose code is its tile number, so the result can
        /// go straight to GetWidth. A mapping of -1 becomes U+FFFF. Any character above 255 raises
        /// an error and returns an empty string.
        /// </summary>
        public String LookupChar(String text)
        {
            String str = "";
            foreach (Char ch in text)
            {
                if (ch > 255)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return "";
                }

                str += ((char)characterMap[ch]).ToString();
            }

            return str;
        }

        public void MapCharacter(Int32 ch, Int32 tile)
        {
            mapCharacter(ch, tile);
        }

        /// <summary>
        /// Maps count consecutive characters to consecutive tiles: character 65, tile 10 and count
        /// 3 map 65 to 10, 66 to 11 and 67 to 12. The loop stops at the first failure, and earlier
        /// mappings are kept.
        /// </summary>
        public void MapCharacters(Int32 ch, Int32 tile, Int32 count)
        {
            if (count < 1)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // map the characters
            for (Int32 i = 1; i <= count; i++)
            {
                if (!mapCharacter(ch, tile)) return;

                ch++;
                tile++;
            }
        }

        /// <summary>
        /// Maps the characters of text in order to consecutive tiles starting at tile. Empty text
        /// changes nothing.
        /// </summary>
        public void MapTheseCharacters(String text, Int32 tile)
        {
            foreach (Char ch in text)
            {
                if (!mapCharacter(ch, tile)) return;

                tile++;
            }
        }

        public void Palette(Int32 index, UInt32 color)
        {
            if (index < 0 || index > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            palette[index] = color;

            isModified = true;
        }

        public void Roll(Int32 tile, ScrollDirection scrollDirection, Int32 count = 1)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (count < 0 || count > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            int x1 = this.x1[tile];
            int y1 = this.y1[tile];

            // The corners are inclusive, hence the -1. A 16x8 tile at (32,8) covers (32,8) to
            // (47,15).
            image.Roll(scrollDirection, x1, y1, x1 + tileWidth - 1, y1 + tileHeight - 1, count);

            isModified = true;
        }

        public void Scroll(Int32 tile, ScrollDirection scrollDirection, Int32 count = 1)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (count < 0 || count > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            int x1 = this.x1[tile];
            int y1 = this.y1[tile];

            // Uses the same inclusive rectangle and count limits as Roll; what moves and what is
            // cleared depends on Image.Scroll.
            image.Scroll(scrollDirection, x1, y1, x1 + tileWidth - 1, y1 + tileHeight - 1, count);

            isModified = true;
        }

        /// <summary>
        /// The GL tile set is freed here, and the "dispose" event registered by the constructors
        /// goes out before the base dispose.
        /// </summary>
        protected override void dispose()
        {
            if (glTileSet != null) glTileSet.Free();

            BroadcastEvent("dispose", "");

            base.dispose();
        }

        /// <summary>
        /// The GL tile set is only dropped here, because dispose already freed it.
        /// </summary>
        protected override void shutdown()
        {
            // free the image
            sandbox.ObjectPool.Free(image);
            image = null;

            // free gl objects
            glTileSet = null;

            // shutdown object
            base.shutdown();

            // release array storage
            isAvailable = null;
            x1 = null;
            y1 = null;
            palette = null;
            characterMap = null;
        }
    }
}
