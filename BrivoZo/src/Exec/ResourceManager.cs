/*
 * Loads a fixed set of shaders, images, fonts, font families and tile sets from files under
 * Program.AssetsPath through the sandbox's ObjectFactory, keeps them in string-keyed dictionaries,
 * and later hands each one back to the sandbox's ObjectPool. LoadResources fills the dictionaries
 * and passes every stored object to ObjectPool.Copy. The Get methods look entries up by
 * lower-cased key, and FreeResources frees everything and discards the dictionaries. Each tile-set
 * loader builds a TileSet from a temporary image, maps characters onto it and frees the image
 * before returning. The calls need the order: construct, LoadResources, lookups, then
 * FreeResources at most once, since FreeResources nulls the tables every other method reads.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    /// <summary>
    /// Holds the named resources for one Sandbox; every object is created through that sandbox's
    /// ObjectFactory and released through its ObjectPool.
    /// </summary>
    public class ResourceManager
    {

        /// <summary>
        /// Supplies ObjectFactory and ObjectPool to every load and free; set once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly Sandbox sandbox;
        /// <summary>
        /// Resource tables keyed by the lower-case literals used in LoadResources. They are not
        /// readonly because FreeResources sets each to null; after that, any method that touches
        /// them throws NullReferenceException.
        /// </summary>
        private Dictionary<string, Shader> shaders;
        private Dictionary<string, Image> images;
        private Dictionary<string, Font> fonts;
        private Dictionary<string, FontFamily> fontFamilies;
        private Dictionary<string, TileSet> tileSets;

        /// <summary>
        /// Only creates empty tables. Nothing is loaded until LoadResources, so before then the Has
        /// methods return false and the Get methods throw KeyNotFoundException.
        /// </summary>
        public ResourceManager(Sandbox sandbox)
        {

            this.sandbox = sandbox;

            shaders = new Dictionary<string, Shader>();
            images = new Dictionary<string, Image>();
            fonts = new Dictionary<string, Font>();
            fontFamilies = new Dictionary<string, FontFamily>();
            tileSets = new Dictionary<string, TileSet>();

        }

        /// <summary>
        /// The public Load methods only forward to the private loaders. A tile set returned this
        /// way is not put into tileSets, so FreeResources never frees it and this class keeps no
        /// reference to it.
        /// </summary>
        public TileSet LoadIcons(int parentId)
        {
            return loadIcons(parentId);
        }

        public TileSet LoadC64TileSet(int parentId)
        {
            return loadC64TileSet(parentId);
        }

        public TileSet LoadPCTileSet(int parentId)
        {
            return loadPCTileSet(parentId);
        }

        public TileSet LoadRetroTileSet(int parentId)
        {
            return loadRetroTileSet(parentId);
        }

        /// <summary>
        /// The same tileWidth and tileHeight are passed for both size pairs of NewTileSet, matching
        /// how every fixed loader here repeats its own size.
        /// </summary>
        public TileSet LoadHiResTileSet(string path, int tileWidth, int tileHeight, int parentId)
        {
            return loadHiResTileSet(path, tileWidth, tileHeight, parentId);
        }

        /// <summary>
        /// Builds the icon tile set of 31 by 41 pixel tiles from a color picture that is first
        /// turned into a white mask whose top byte comes from the pixel's brightness.
        /// </summary>
        private TileSet loadIcons(int parentId)
        {
          
            Image image;
            image = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "Images\\IconSet-2.png", parentId);

            // The low three bytes of each pixel are averaged, and the average becomes the top byte
            // over 0x00ffffff; the pixel's original top byte is discarded. Example: 0x00604020
            // gives r=32, g=64, b=96, v=64, so the pixel becomes 0x40ffffff. Integer division
            // rounds down, so a sum below 3, such as 1, 1, 0, also gives v=0 and the pixel becomes
            // 0x00000000.
            for (int n=0; n<image.Size; n++) {
                uint c = image.Data[n];
                uint r = (c & 0x000000ff);
                uint g = ((c & 0x0000ff00) >> 8);
                uint b = ((c & 0x00ff0000) >> 16);
                uint v = (r + g + b) / 3;
                c = (v != 0) ? (0x00ffffff | (v << 24)) : 0x00000000; 
                image.Data[n] = c;
            }

            // The pixel array was edited in place, so the image is flagged modified and not
            // refreshed, then SwapBuffers(true) is called before the image is passed to
            // NewTileSet; keep this order if the pixel loop changes.
            image.IsModified = true;
            image.IsRefreshed = false;
            image.SwapBuffers(true);

            TileSet tileSet = sandbox.ObjectFactory.NewTileSet(image, 31, 41, 31, 41, parentId);
            // The temporary image is handed back to the pool right after the tile set is made;
            // only the tile set leaves the method.
            sandbox.ObjectPool.Free(image);
            image = null; 
            return tileSet;

        }

        /// <summary>
        /// C64 character set of 8 by 8 tiles, mapped first by character strings and then by numeric
        /// ranges.
        /// </summary>
        private TileSet loadC64TileSet(int parentId)
        {

            Image image;
            image = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "CharacterSets\\C64.png", parentId);
            TileSet tileSet = sandbox.ObjectFactory.NewTileSet(image, 8, 8, 8, 8, parentId);
            // Each string is mapped from the number after it. The first four strings hold 16
            // characters each at 0, 16, 32 and 48, while the upper-case strings hold 15 at 65 and
            // 11 at 80.
            tileSet.MapTheseCharacters("@abcdefghijklmno", 0);
            tileSet.MapTheseCharacters("pqrstuvwxyz[\\]^_", 16);
            tileSet.MapTheseCharacters(" !\"#$%&'()*+,-./", 32);
            tileSet.MapTheseCharacters("0123456789:;<=>?", 48);
            tileSet.MapTheseCharacters("ABCDEFGHIJKLMNO", 65);
            tileSet.MapTheseCharacters("PQRSTUVWXYZ", 80);
            // MapCharacters takes two start numbers and a count. The last three calls run back to
            // back on both numbers: 224+12=236, 236+16=252, 252+4=256, and 352+12=364, 364+16=380.
            tileSet.MapCharacters(192, 320, 32); // PETSCII Symbols
            tileSet.MapCharacters(149, 341, 7);  // High Line and Quad Contours
            tileSet.MapCharacters(224, 352, 12); // Box Elements and Shadow
            tileSet.MapCharacters(236, 364, 16); // Blocks
            tileSet.MapCharacters(252, 380, 4);  // Keys
            // As in every loader here, the image is freed after all mappings are done, so any
            // further mapping must be added above this line.
            sandbox.ObjectPool.Free(image);
            image = null;
            return tileSet;
        }

        /// <summary>
        /// MS-DOS set of 8 by 16 tiles; one call maps 224 entries from 32 on both numbers, and
        /// 32+224=256, so it stops at 255.
        /// </summary>
        private TileSet loadPCTileSet(int parentId)
        {
            Image image;
            image = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "CharacterSets\\MS-DOS.png", parentId);
            TileSet tileSet = sandbox.ObjectFactory.NewTileSet(image, 8, 16, 8, 16, parentId);
            tileSet.MapCharacters(32, 32, 224); // Characters 32...256
            sandbox.ObjectPool.Free(image);
            image = null;
            return tileSet;
        }

        /// <summary>
        /// Same 8 by 16 tile size as the MS-DOS set, but six rows of 16 cover 32 through 127, 6 ×
        /// 16 = 96 entries, with equal start numbers in each call.
        /// </summary>
        private TileSet loadRetroTileSet(int parentId)
        {
            Image image;
            image = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "CharacterSets\\Retro.png", parentId);
            TileSet tileSet = sandbox.ObjectFactory.NewTileSet(image, 8, 16, 8, 16, parentId);
            tileSet.MapCharacters(32, 32, 16);  // SPACE ! " # $ % & ' ( ) * + , - . /
            tileSet.MapCharacters(48, 48, 16);  // 0 1 2 3 4 5 6 7 8 9 : ; < = > ?
            tileSet.MapCharacters(64, 64, 16);  // @ A B C D E F G H I J K L M N O
            tileSet.MapCharacters(80, 80, 16);  // P Q R S T U V W X Y Z [ \ ] ^ _
            tileSet.MapCharacters(96, 96, 16);  // ` a b c d e f g h i j k l m n o
            tileSet.MapCharacters(112, 112, 16); // p q r s t u v w x y z { | } ~ DEL
            sandbox.ObjectPool.Free(image);
            image = null;
            return tileSet;
        }
        /// <summary>
        /// Loads any caller-given image with a caller-given tile size and maps 96 entries starting
        /// at 32 on the first number and at 0 on the second, so the ranges are 32 to 127 and 0 to
        /// 95. Nothing here checks the path or sizes; any failure comes from the factory calls.
        /// </summary>
        private TileSet loadHiResTileSet(string path, int tileWidth, int tileHeight, int parentId)
        {
            Image image;
            image = sandbox.ObjectFactory.NewImage(path, parentId);
            TileSet tileSet = sandbox.ObjectFactory.NewTileSet(image, tileWidth, tileHeight, tileWidth, tileHeight, parentId);
            tileSet.MapCharacters(32, 0, 96);
            sandbox.ObjectPool.Free(image);
            image = null;
            return tileSet;
        }

        /// <summary>
        /// parentId defaults to 0 and is passed to every factory call. Each group is created first,
        /// and then every object in its table is passed to ObjectPool.Copy once.
        /// </summary>
        public void LoadResources(int parentId = 0)
        {

            // All four shaders share the Sprite.vs vertex shader and differ only in their fragment
            // shader; they are keyed "default", "inverse", "grayscale" and "sepia".
            string p = Program.AssetsPath;

            // SHADERS

            shaders["default"] = sandbox.ObjectFactory.NewShader(p + "Shaders\\Sprite.vs", p + "Shaders\\Sprite.fs", parentId);
            shaders["inverse"] = sandbox.ObjectFactory.NewShader(p + "Shaders\\Sprite.vs", p + "Shaders\\Inverse.fs", parentId);
            shaders["grayscale"] = sandbox.ObjectFactory.NewShader(p + "Shaders\\Sprite.vs", p + "Shaders\\Grayscale.fs", parentId);
            shaders["sepia"] = sandbox.ObjectFactory.NewShader(p + "Shaders\\Sprite.vs", p + "Shaders\\Sepia.fs", parentId);
            foreach (KeyValuePair<string, Shader> kv in shaders)
            {
                sandbox.ObjectPool.Copy(kv.Value);
            }

            // IMAGES

            images["left"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Left.png", 20, parentId);
            images["right"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Right.png", 20, parentId);
            images["up"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Up.png", 20, parentId);
            images["down"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Down.png", 20, parentId);
            images["add"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Add.png", 20, parentId);
            images["addcircle"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\AddCircle.png", 20, parentId);
            images["noteadd"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\NoteAdd.png", 20, parentId);
            images["remove"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Remove.png", 20, parentId);
            images["removecircle"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\RemoveCircle.png", 20, parentId);
            images["create"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\InsertDriveFile.png", 20, parentId);
            images["open"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\FileOpen.png", 20, parentId);
            images["save"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Save.png", 20, parentId);
            images["rename"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Rename.png", 20, parentId);
            images["delete"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Delete.png", 20, parentId);
            images["deleteforever"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\DeleteForever.png", 20, parentId);
            images["coronavirus"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Coronavirus.png", 20, parentId);
            images["close"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Close.png", 20, parentId);
            images["fliptoback"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\FlipToBack.png", 20, parentId);
            images["fliptofront"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\FlipToFront.png", 20, parentId);
            images["switcher"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\MoreVertical.png", 20, parentId);
            images["launch"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Launch.png", 20, parentId);
            images["open"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Folder.png", 20, parentId);
            images["shell"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Computer.png", 20, parentId);
            images["chat"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Psychology.png", 20, parentId);
            images["code"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Games.png", 20, parentId);
            images["home"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Home.png", 20, parentId);
            images["project"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\WYSIWYG.png", 20, parentId);
            images["creator"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\LightBulb.png", 20, parentId);
            images["schema"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Schema.png", 20, parentId);
            images["trainer"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Workspaces.png", 20, parentId);
            images["bold"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Bold.png", 20, parentId);
            images["italic"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Italic.png", 20, parentId);
            images["underline"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Underline.png", 20, parentId);
            images["textdecrease"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\TextDecrease.png", 20, parentId);
            images["textincrease"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\TextIncrease.png", 20, parentId);
            images["insertpicture"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\InsertPicture.png", 20, parentId);
            images["selectall"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\SelectAll.png", 20, parentId);
            images["contentcut"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\ContentCut.png", 20, parentId);
            images["contentcopy"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\ContentCopy.png", 20, parentId);
            images["contentpaste"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\ContentPaste.png", 20, parentId);
            images["search"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Search.png", 20, parentId);
            images["undo"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Undo.png", 20, parentId);
            images["redo"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Redo.png", 20, parentId);
            images["zoomin"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\ZoomIn.png", 20, parentId);
            images["zoomout"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\ZoomOut.png", 20, parentId);
            images["compile"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Settings.png", 20, parentId);
            images["build"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Build.png", 20, parentId);
            images["publish"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Publish.png", 20, parentId);
            images["play"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Play.png", 20, parentId);
            images["pause"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Pause.png", 20, parentId);
            images["stop"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Stop.png", 20, parentId);
            images["restart"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Restart.png", 20, parentId);
            images["bug"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Bug.png", 20, parentId);
            images["security"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\Security.png", 20, parentId);
            // These four circle icons use the NewImage overload without the 20 argument, yet they
            // are still inverted by the loop below because they are added before it runs.
            images["playcircle"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\PlayCircle.png", parentId);
            images["pausecircle"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\PauseCircle.png", parentId);
            images["slowmotioncircle"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\SlowMotionCircle.png", parentId);
            images["stopcircle"] = sandbox.ObjectFactory.NewImage(p + "Icons\\MaterialDesign\\StopCircle.png", parentId);
            // Inverts only the images already in the table at this point, the Material Design
            // group above. For each image a filter is created, Invert is called, and the filter
            // itself is freed while the image stays in the table.
            foreach (KeyValuePair<string, Image> kv in images)
            {
                ImageFilter filter = sandbox.ObjectFactory.NewImageFilter(kv.Value, parentId);
                filter.Invert();
                sandbox.ObjectPool.Free(filter);
                filter = null;
            }

            // Added after the inversion loop, so these GUI icons keep their pixels as loaded; they
            // use the overload without a size argument.
            images["checkmark"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Checkmark.png", parentId);
            images["checkbox1"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Checkbox-1.png", parentId);
            images["checkbox2"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Checkbox-2.png", parentId);
            images["radiobutton1"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\RadioButton-1.png", parentId);
            images["radiobutton2"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\RadioButton-2.png", parentId);
            images["arrowleft"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Arrow-Left.png", parentId);
            images["arrowright"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Arrow-Right.png", parentId);
            images["arrowup"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Arrow-Up.png", parentId);
            images["arrowdown"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Arrow-Down.png", parentId);
            images["windowclose"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Close.png", parentId);
            images["windowclose-hover"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Close-hover.png", parentId);
            images["windowmaximize"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Maximize.png", parentId);
            images["windowmaximize-hover"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Maximize-hover.png", parentId);
            images["windowminimize"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Minimize.png", parentId);
            images["windowminimize-hover"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Minimize-hover.png", parentId);
            images["windowresize"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-Resize.png", parentId);
            images["windowrestoredown"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-RestoreDown.png", parentId);
            images["windowrestoredown-hover"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Window-RestoreDown-hover.png", parentId);
            images["error"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Error.png", parentId);
            images["info"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Info.png", parentId);
            images["question"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Question.png", parentId);
            images["warning"] = sandbox.ObjectFactory.NewImage(p + "Icons\\GUI\\Warning.png", parentId);

            // The four player symbols pass 40 where the Material Design icons pass 20, and they
            // are not inverted either.
            images["basicplay"] = sandbox.ObjectFactory.NewImage(p + "Images\\Symbol Player Play.png", 40, parentId);
            images["basicpause"] = sandbox.ObjectFactory.NewImage(p + "Images\\Symbol Player Pause.png", 40, parentId);
            images["basicslow"] = sandbox.ObjectFactory.NewImage(p + "Images\\Symbol Player Slow.png", 40, parentId);
            images["basicstop"] = sandbox.ObjectFactory.NewImage(p + "Images\\Symbol Player Stop.png", 40, parentId);

            // Copy runs once on every image, inverted or not, only after the table is complete.
            foreach (KeyValuePair<string, Image> kv in images)
            {
                sandbox.ObjectPool.Copy(kv.Value);
            }

            // FONTS

            fonts["twenties"] = sandbox.ObjectFactory.NewFont(p + "Fonts\\MBPictureHouseOne-Regular.ttf", 40, parentId);

            // Only one font is loaded, "twenties", with 40 passed to NewFont; HasFont and GetFont
            // can find only this key.
            foreach (KeyValuePair<string, Font> kv in fonts)
            {
                sandbox.ObjectPool.Copy(kv.Value);
            }

            // FONT FAMILIES

            fontFamilies["sans"] = sandbox.ObjectFactory.NewFontFamily("sans", "Source Sans Pro", p + "Fonts\\SourceSansPro", ".otf", parentId);
            // Each call passes the key again as its first argument, then a name, a path prefix
            // under Fonts and a file extension; GetFontList returns these keys.
            fontFamilies["code"] = sandbox.ObjectFactory.NewFontFamily("code", "Source Code Pro", p + "Fonts\\SourceCodePro", ".otf", parentId);
            fontFamilies["barlow"] = sandbox.ObjectFactory.NewFontFamily("barlow", "Barlow Condensed", p + "Fonts\\BarlowCondensed", ".ttf", parentId);
            fontFamilies["metropolis"] = sandbox.ObjectFactory.NewFontFamily("metropolis", "Metropolis", p + "Fonts\\Metropolis", ".otf", parentId);

            foreach (KeyValuePair<string, FontFamily> kv in fontFamilies)
            {
                sandbox.ObjectPool.Copy(kv.Value);
            }

            // TILE SETS

            tileSets["c64"] = loadC64TileSet(parentId);
            // Only these four tile sets, "c64", "icons", "pc" and "retro", are stored, so they are
            // the only tile sets FreeResources frees; no hi-res set is stored.
            tileSets["icons"] = loadIcons(parentId);
            tileSets["pc"] = loadPCTileSet(parentId);
            tileSets["retro"] = loadRetroTileSet(parentId);

            foreach (KeyValuePair<string, TileSet> kv in tileSets)
            {
                sandbox.ObjectPool.Copy(kv.Value);
            }

        }


        /// <summary>
        /// Unlike the Get methods, the Has methods match the key as given. Since every stored key
        /// is lower case, HasShader("Default") is false while GetShader("Default") returns the
        /// "default" shader.
        /// </summary>
        public bool HasShader(string key)
        {
            return shaders.ContainsKey(key);
        }

        public bool HasFont(string key)
        {
            return fonts.ContainsKey(key);
        }

        public bool HasFontFamily(string key)
        {
            return fontFamilies.ContainsKey(key);
        }

        /// <summary>
        /// Every Get method lower-cases the key and then uses the indexer: an unknown key throws
        /// KeyNotFoundException, and a null key throws NullReferenceException at ToLower.
        /// </summary>
        public Liquid.Shader GetShader(string key)
        {
            key = key.ToLower();
            return this.shaders[key];
        }

        public Liquid.Image GetImage(string key)
        {
            key = key.ToLower();
            return this.images[key];
        }

        public Liquid.Font GetFont(string key)
        {
            key = key.ToLower();
            return this.fonts[key];
        }

        /// <summary>
        /// Builds a new list of the font family keys on each call, not the keys of the fonts table;
        /// changing the list does not affect this manager. Its order is whatever order the
        /// Dictionary enumerates in.
        /// </summary>
        public List<string> GetFontList()
        {
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, FontFamily> kv in fontFamilies) list.Add(kv.Key);
            return list;
        }

        /// <summary>
        /// GetFontFamily("Sans") finds the "sans" entry because of the lower-casing, whereas
        /// HasFontFamily("Sans") returns false.
        /// </summary>
        public Liquid.FontFamily GetFontFamily(string key)
        {
            key = key.ToLower();
            return this.fontFamilies[key];
        }

        public Liquid.TileSet GetTileSet(string key)
        {
            key = key.ToLower();
            return this.tileSets[key];
        }

        /// <summary>
        /// Frees every stored object, table by table: shaders, images, fonts, font families, then
        /// tile sets. It then nulls each table, so afterwards every other method here, including
        /// LoadResources or a second FreeResources, throws NullReferenceException.
        /// </summary>
        public void FreeResources()
        {

            foreach (KeyValuePair<string, Shader> kv in shaders)
            {
                Shader shader = kv.Value;
                sandbox.ObjectPool.Free(shader);
                shader = null;
            }

            // Clear runs only after the loop ends, because changing a Dictionary while foreach is
            // enumerating it throws InvalidOperationException; every table below follows the same
            // order.
            shaders.Clear();
            shaders = null;

            foreach (KeyValuePair<string, Image> kv in images)
            {
                Image image = kv.Value;
                sandbox.ObjectPool.Free(image);
                image = null;
            }

            images.Clear();
            images = null;

            foreach (KeyValuePair<string, Font> kv in fonts)
            {
                Font font = kv.Value;
                sandbox.ObjectPool.Free(font);
                font = null;
            }

            fonts.Clear();
            fonts = null;

            foreach (KeyValuePair<string, FontFamily> kv in fontFamilies)
            {
                FontFamily fontFamily = kv.Value;
                sandbox.ObjectPool.Free(fontFamily);
                fontFamily = null;
            }

            fontFamilies.Clear();
            fontFamilies = null;

            // Tile sets returned by the public Load methods were never stored here and are not
            // freed by this loop.
            foreach (KeyValuePair<string, TileSet> kv in tileSets)
            {
                TileSet tileSet = kv.Value;
                sandbox.ObjectPool.Free(tileSet);
                tileSet = null;
            }

            tileSets.Clear();
            tileSets = null;
        }

    }
}
