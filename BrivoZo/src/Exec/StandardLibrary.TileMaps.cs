/*
 * Registers the script routines of the TileSet, TileMap and TextMap classes. Each bind method
 * finds its class by name, makes it extend Document, and hands addMethod or addFunction one
 * delegate per signature. Those wrappers count parameters from the signature string, store the
 * calling process in the shared caller field, and wrap the receiver and each stack slot in a
 * MapArgument. native pushes a delegate's return value, converted by NativeCall.Result for the
 * declared class, only when that class is not None and the process is still running. The delegates
 * do no checks of their own: they convert raw slots through MapArgument and pass them on to the
 * map object.
 */
using System;
using System.Security.Principal;
using BrivoZo.Liquid;
using Color = System.UInt32;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        /// <summary>
        /// Sets up the TileSet routines. Constructors fill the receiver in place, while the static
        /// functions build new objects and hand their ids back to the script.
        /// </summary>
        private void bindTileSet()
        {
            // The LiquidClass value found here is the key for every routine registered below, so
            // the name must match the script-side class.
            LiquidClass tileSetClass = sandbox.ClassPool.Find("TileSet");
            // Each class is registered as extending Document. Every bound delegate receives its
            // receiver and arguments as MapArgument and casts them back to the concrete type.
            sandbox.ClassPool.Extends(tileSetClass, LiquidClass.Document);
            // "(Image)" is longer than two characters and has no comma, so arguments() counts one
            // parameter and mapArguments reads only stack[sp].
            addMethod(tileSetClass, "Constructor", "(Image)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    // MapArgument's Image operator looks the slot's id up in ObjectPool and casts
                    // with "as", so an object of another class arrives here as null rather than
                    // throwing.
                    Image image = (Image)arguments[0];
                    ((TileSet)_this).Constructor(image);
                    // Every method that returns a value of type None returns the receiver itself,
                    // so script calls can be chained.
                    return _this;
                });
            // "(Image,int,int)" splits into three pieces, so arguments[0] is stack[sp],
            // arguments[1] is stack[sp - 1] and arguments[2] is stack[sp - 2], which matches the
            // VM pushing arguments last to first.
            addMethod(tileSetClass, "Constructor", "(Image,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    Image image = (Image)arguments[0];
                    // An int parameter's slot holds the number itself, so Int32Value returns it
                    // without any pool lookup.
                    int width = Int32Value(arguments[1]);
                    int height = Int32Value(arguments[2]);
                    ((TileSet)_this).Constructor(image, width, height);
                    // With return class None, native neither calls Result nor pushes anything, so
                    // the script receives nothing from this return.
                    return _this;
                });
            // Five parameters, so five slots are read, from stack[sp] down to stack[sp - 4]. No
            // range check is made here, and every value goes to Constructor as given.
            addMethod(tileSetClass, "Constructor", "(Image,int,int,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    Image image = (Image)arguments[0];
                    int width = Int32Value(arguments[1]);
                    int height = Int32Value(arguments[2]);
                    // Unlike the three-argument form, this one passes the pixel size as well as
                    // the width and height, so both sizes are set in a single call.
                    int pixelWidth = Int32Value(arguments[3]);
                    int pixelHeight = Int32Value(arguments[4]);
                    ((TileSet)_this).Constructor(image, width, height, pixelWidth, pixelHeight);
                    return _this;
                });
            // The single parameter is a StringPool id, and the prefix test below runs on the text
            // that id names.
            addMethod(tileSetClass, "Constructor", "(string)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    // string.StartsWith with a plain string argument compares under the current
                    // culture, and the comparison is case-sensitive, so "c64:" selects nothing.
                    string command = StringValue(arguments[0]);
                    bool dynamic = false;
                    // The prefix selects a built-in character set. A prefix followed by '!' rather
                    // than ':' is accepted for each set as well. A string matching none of the
                    // prefixes leaves the tile set unfilled.
                    if (command.StartsWith("C64:") || command.StartsWith("C64!"))
                    {
                        dynamic = command.StartsWith("C64!");
                        // This fills the receiver from the named resource set. The static C64()
                        // function below makes a new TileSet object instead.
                        tileset.Constructor(sandbox.GetResourceTileSet("c64"));
                    }
                    else if (command.StartsWith("Icons:") || command.StartsWith("Icons!"))
                    {
                        dynamic = command.StartsWith("Icons!");
                        // Same pattern as the C64 branch, using the "icons" resource.
                        tileset.Constructor(sandbox.GetResourceTileSet("icons"));
                    }
                    else if (command.StartsWith("PC:") || command.StartsWith("PC!"))
                    {
                        dynamic = command.StartsWith("PC!");
                        // Same pattern as the C64 branch, using the "pc" resource.
                        tileset.Constructor(sandbox.GetResourceTileSet("pc"));
                    }
                    else if (command.StartsWith("Retro:") || command.StartsWith("Retro!"))
                    {
                        dynamic = command.StartsWith("Retro!");
                        // Same pattern as the C64 branch, using the "retro" resource.
                        tileset.Constructor(sandbox.GetResourceTileSet("retro"));
                    }
                    // This is reached whether or not a prefix matched, and as a None routine it
                    // pushes nothing.
                    return _this;
                });
            // These static functions build a new tile set from a built-in set each time, so every
            // call returns a separate object.
            addFunction(tileSetClass, "C64", "()", LiquidClass.TileSet, LiquidClass.None,
                delegate (MapArgument[] arguments)
                {
                    // addFunction's wrapper sets caller just before this delegate runs, so
                    // caller.ThisId is the calling process's id. NewTileSet receives it the same
                    // way the pools receive Process.ThisId for results.
                    TileSet result = sandbox.ObjectFactory.NewTileSet(sandbox.GetResourceTileSet("c64"), caller.ThisId);
                    // An int falls to Result's default case and is pushed as the object id
                    // unchanged, with no ObjectPool.Copy, because the routine made this object
                    // itself.
                    return result.ThisId;
                });
            addFunction(tileSetClass, "Icons", "()", LiquidClass.TileSet, LiquidClass.None,
                delegate (MapArgument[] arguments)
                {
                    // Same as C64() with the "icons" resource, and again owned by the calling
                    // process.
                    TileSet result = sandbox.ObjectFactory.NewTileSet(sandbox.GetResourceTileSet("icons"), caller.ThisId);
                    // Returned as an int id, so Result pushes it without adding a reference.
                    return result.ThisId;
                });
            addFunction(tileSetClass, "PC", "()", LiquidClass.TileSet, LiquidClass.None,
                delegate (MapArgument[] arguments)
                {
                    // Same as C64() with the "pc" resource.
                    TileSet result = sandbox.ObjectFactory.NewTileSet(sandbox.GetResourceTileSet("pc"), caller.ThisId);
                    return result.ThisId;
                });
            addFunction(tileSetClass, "Retro", "()", LiquidClass.TileSet, LiquidClass.None,
                delegate (MapArgument[] arguments)
                {
                    // Same as C64() with the "retro" resource.
                    TileSet result = sandbox.ObjectFactory.NewTileSet(sandbox.GetResourceTileSet("retro"), caller.ThisId);
                    return result.ThisId;
                });
            // One parameter, the tile index, passed through unchecked.
            addMethod(tileSetClass, "ClearTile", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    // The raw slot value is the tile number, and any range check is left to
                    // TileSet.ClearTile.
                    int tile = Int32Value(arguments[0]);
                    tileset.ClearTile(tile);
                    return _this;
                });
            // Three parameters are read top-down: the tile, the character, and a string from
            // StringPool.
            addMethod(tileSetClass, "CustomTile", "(int,int,string)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int tile = Int32Value(arguments[0]);
                    int character = Int32Value(arguments[1]);
                    // The colour here is text read from StringPool, not a color slot, so it is
                    // handed to CustomTile as a string and not cast through MapArgument's uint
                    // operator.
                    string color = StringValue(arguments[2]);
                    tileset.CustomTile(tile, character, color);
                    return _this;
                });
            // Returns the tile set's pixel height. The separate height given to the three- and
            // five-argument constructors is not what comes back here.
            addMethod(tileSetClass, "GetHeight", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    // Int64Wrap widens the int to a long, and Result's Int case turns it back with
                    // Convert.ToInt32, so a height of 8 becomes 8L and is pushed as 8. A widened
                    // int fits on the way back.
                    return Int64Wrap(tileset.PixelHeight);
                });
            // Its return class is Image, so native pushes the value the delegate gives back.
            addMethod(tileSetClass, "GetImage", "()", LiquidClass.Image, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    // The new image belongs to caller.ThisId, the calling process. Its ThisId is
                    // returned as an int, so Result pushes that id as it stands, without
                    // ObjectPool.Copy.
                    TileSet tileset = (TileSet)_this;
                    // A clone is returned so that a script which edits the returned image does not
                    // change the tile set's own source image.
                    return sandbox.ObjectFactory.NewImage(tileset.Image, caller.ThisId).ThisId;
                });
            // The script's GetWidth() gives PixelWidth, the counterpart of GetHeight's
            // PixelHeight.
            addMethod(tileSetClass, "GetWidth", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    // Same long-to-int round trip as GetHeight.
                    return Int64Wrap(tileset.PixelWidth);
                });
            // This overload is chosen by its "(string)" signature, and it reads one parameter.
            addMethod(tileSetClass, "GetWidth", "(string)", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    string tiles = StringValue(arguments[0]);
                    // The value from the tile set's GetWidth goes through Int64Wrap and back to
                    // int in Result.
                    return Int64Wrap(tileset.GetWidth(tiles));
                });
            // Its return class is Bool, so Result pushes 1 for true and 0 for false.
            addMethod(tileSetClass, "IsAvailable", "(int)", LiquidClass.Bool, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int tile = Int32Value(arguments[0]);
                    // The bool returned here matches Result's "value is bool" test.
                    return tileset.IsAvailable(tile);
                });
            // The character comes first and the tile second, the reverse of CustomTile, where the
            // tile leads.
            addMethod(tileSetClass, "MapCharacter", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int character = Int32Value(arguments[0]);
                    int tile = Int32Value(arguments[1]);
                    // A single mapping; MapCharacters and MapTheseCharacters below reuse this call
                    // once per character.
                    tileset.MapCharacter(character, tile);
                    return _this;
                });
            // Three parameters: the first character, the last character, then the first tile.
            addMethod(tileSetClass, "MapCharacters", "(int,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int firstCharacter = Int32Value(arguments[0]);
                    int lastCharacter = Int32Value(arguments[1]);
                    // tile is a local copy of the slot, so the increment in the loop below changes
                    // only this local and not the caller's value.
                    int tile = Int32Value(arguments[2]);
                    // The range is inclusive at both ends, so MapCharacters(65, 90, t) maps 26
                    // characters to tiles t to t+25. If the end is below the start, nothing is
                    // mapped.
                    for (int character = firstCharacter; character <= lastCharacter; ++character)
                        tileset.MapCharacter(character, tile++);
                    return _this;
                });
            // Two parameters: a StringPool id for the characters, then the first tile.
            addMethod(tileSetClass, "MapTheseCharacters", "(string,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    string characters = StringValue(arguments[0]);
                    int tile = Int32Value(arguments[1]);
                    // An empty string maps nothing. Each character of the string takes the next
                    // tile in order, so "AB" with tile 10 maps 'A' to 10 and 'B' to 11.
                    for (int i = 0; i < characters.Length; ++i)
                    {
                        // The value is the UTF-16 code unit of the character, so a character
                        // outside the Basic Multilingual Plane takes two entries and consumes two
                        // tiles.
                        int character = (int)characters[i];
                        // A character that appears twice in the string is mapped twice, each time
                        // to a later tile, because tile advances on every code unit.
                        tileset.MapCharacter(character, tile++);
                    }
                    return _this;
                });
            // Two parameters: the palette entry as an int, then a color slot.
            addMethod(tileSetClass, "Palette", "(int,color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int entry = Int32Value(arguments[0]);
                    // The uint operator only reinterprets the slot's bits, so a slot of -1 becomes
                    // 0xFFFFFFFF. No conversion or clamping takes place.
                    Color color = (Color)arguments[1];
                    tileset.Palette(entry, color);
                    return _this;
                });
            // Two parameters: the tile, then a direction number.
            addMethod(tileSetClass, "Roll", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int tile = Int32Value(arguments[0]);
                    int direction = Int32Value(arguments[1]);
                    // A C# cast from int to an enum keeps any value, including ones no
                    // ScrollDirection member names, so how the direction is read is up to
                    // TileSet.Roll.
                    tileset.Roll(tile, (ScrollDirection)direction);
                    return _this;
                });
            // Takes the same parameters in the same order as Roll.
            addMethod(tileSetClass, "Scroll", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileSet tileset = (TileSet)_this;
                    int tile = Int32Value(arguments[0]);
                    int direction = Int32Value(arguments[1]);
                    // Same enum cast as Roll: the int passes through unchanged.
                    tileset.Scroll(tile, (ScrollDirection)direction);
                    return _this;
                });
        }

        /// <summary>
        /// Sets up the TileMap routines. Cells are read either as a single cell number (the Peek
        /// and Poke routines) or as a column and row (PutTile and PutTiles).
        /// </summary>
        private void bindTileMap()
        {
            LiquidClass tileMapClass = sandbox.ClassPool.Find("TileMap");
            // As with TileSet, the Extends call must come before any routine is registered for
            // this class.
            sandbox.ClassPool.Extends(tileMapClass, LiquidClass.Document);
            // Three parameters: columns at stack[sp], rows at stack[sp - 1], and the tile set id
            // at stack[sp - 2].
            addMethod(tileMapClass, "Constructor", "(int,int,TileSet)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int columns = Int32Value(arguments[0]);
                    // The sizes are passed on unchecked; a zero or negative count goes to
                    // TileMap.Constructor as given.
                    int rows = Int32Value(arguments[1]);
                    // The map keeps the tile set object it is given. Changes made to that tile set
                    // later are seen by every map that uses it.
                    TileSet tileset = (TileSet)arguments[2];
                    // tileset is null here if the third slot named something other than a TileSet,
                    // because of the "as" cast in MapArgument.
                    tilemap.Constructor(columns, rows, tileset);
                    return _this;
                });
            addMethod(tileMapClass, "Clear", "()", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    // This "()" overload reads no slots, because arguments() returns 0 for a
                    // two-character signature.
                    TileMap tilemap = (TileMap)_this;
                    // With no argument, the tile map is cleared with tile 0.
                    tilemap.Clear(0);
                    return _this;
                });
            addMethod(tileMapClass, "Clear", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int tile = Int32Value(arguments[0]);
                    // Any int is passed through as the fill tile.
                    tilemap.Clear(tile);
                    return _this;
                });
            // Returns the column count as an int.
            addMethod(tileMapClass, "GetColumns", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // Same long-to-int round trip through Int64Wrap and Result's Int case.
                    return Int64Wrap(tilemap.Columns);
                });
            // Its return class is Color, so Result pushes the uint's bits as an int.
            addMethod(tileMapClass, "GetHighlight", "()", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // The colour is returned as a uint and hits Result's "value is uint" test, so
                    // 0xFF0000FF is pushed as -16776961 with its bits unchanged.
                    return tilemap.Highlight;
                });
            addMethod(tileMapClass, "GetInk", "()", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // Same uint-to-int bit copy as GetHighlight.
                    return tilemap.Ink;
                });
            addMethod(tileMapClass, "GetRows", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // Returns the row count through the same widening round trip.
                    return Int64Wrap(tilemap.Rows);
                });
            // Its return class is TileSet, so the value falls to Result's default case.
            addMethod(tileMapClass, "GetTileSet", "()", LiquidClass.TileSet, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // If this is a Liquid.Object, Result pushes a new reference from
                    // ObjectPool.Copy, so the script gets its own hold on the map's set. An int
                    // would be pushed as an id instead.
                    return tilemap.TileSet;
                });
            // Sets the colour field that the existing comment on PutTile says is written when
            // writeColors is true.
            addMethod(tileMapClass, "Highlight", "(color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // The slot's bits are stored directly as the map's colour.
                    tilemap.Highlight = (Color)arguments[0];
                    return _this;
                });
            // Same pattern as Highlight, for the ink colour.
            addMethod(tileMapClass, "Ink", "(color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    tilemap.Ink = (Color)arguments[0];
                    return _this;
                });
            // One parameter, a single cell number rather than a column and row.
            addMethod(tileMapClass, "PeekHighlight", "(int)", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    // Color result, pushed through Result's uint branch.
                    return tilemap.PeekHighlight(cell);
                });
            addMethod(tileMapClass, "PeekInk", "(int)", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    // Same as PeekHighlight, for the ink colour.
                    return tilemap.PeekInk(cell);
                });
            addMethod(tileMapClass, "PeekTile", "(int)", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    // The tile index is widened and narrowed back like the other int getters.
                    return Int64Wrap(tilemap.PeekTile(cell));
                });
            // Four parameters, cell at stack[sp] down to highlight at stack[sp - 3]. Both colours
            // go through the uint operator.
            addMethod(tileMapClass, "Poke", "(int,int,color,color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    int tile = Int32Value(arguments[1]);
                    Color ink = (Color)arguments[2];
                    Color highlight = (Color)arguments[3];
                    // Sets the tile and both colours of the cell in one call.
                    tilemap.Poke(cell, tile, ink, highlight);
                    return _this;
                });
            addMethod(tileMapClass, "PokeHighlight", "(int,color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    Color highlight = (Color)arguments[1];
                    // Only the highlight is given, so the cell's tile and ink are not passed on.
                    tilemap.PokeHighlight(cell, highlight);
                    return _this;
                });
            addMethod(tileMapClass, "PokeInk", "(int,color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    Color ink = (Color)arguments[1];
                    // Only the ink is given.
                    tilemap.PokeInk(cell, ink);
                    return _this;
                });
            addMethod(tileMapClass, "PokeTile", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int cell = Int32Value(arguments[0]);
                    // The tile is a raw int, like the tile in PutTile.
                    int tile = Int32Value(arguments[1]);
                    // Only the tile index of the cell changes, and its ink and highlight keep
                    // their previous values.
                    tilemap.PokeTile(cell, tile);
                    return _this;
                });
            // Four parameters. The last is a bool slot in which any nonzero value counts as true.
            addMethod(tileMapClass, "PutTile", "(int,int,int,bool)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // The column comes before the row here, the same order as TextMap.Locate.
                    int x = Int32Value(arguments[0]);
                    int y = Int32Value(arguments[1]);
                    int tile = Int32Value(arguments[2]);
                    // A true value makes PutTile also write the map's current ink and highlight
                    // into the cell.
                    bool writeColors = arguments[3].Bool;
                    // PutTile addresses a column and row, while PokeTile takes a single cell
                    // number.
                    tilemap.PutTile(x, y, tile, writeColors);
                    return _this;
                });
            // Same layout as PutTile, but the third parameter is a string of tiles read from
            // StringPool.
            addMethod(tileMapClass, "PutTiles", "(int,int,string,bool)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int x = Int32Value(arguments[0]);
                    int y = Int32Value(arguments[1]);
                    string tiles = StringValue(arguments[2]);
                    bool writeColors = arguments[3].Bool;
                    // The whole string goes to PutTiles in one call, and an empty string is passed
                    // on as it is.
                    tilemap.PutTiles(x, y, tiles, writeColors);
                    return _this;
                });
            addMethod(tileMapClass, "Roll", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    // The direction is the only parameter of this overload.
                    int direction = Int32Value(arguments[0]);
                    // The single-argument Roll rolls the whole map in the given direction, while
                    // the five-argument form limits it to the rectangle from x1, y1 to x2, y2.
                    tilemap.Roll((ScrollDirection)direction);
                    return _this;
                });
            // The direction comes first here, ahead of the rectangle's corners.
            addMethod(tileMapClass, "Roll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int direction = Int32Value(arguments[0]);
                    int x1 = Int32Value(arguments[1]);
                    int y1 = Int32Value(arguments[2]);
                    int x2 = Int32Value(arguments[3]);
                    int y2 = Int32Value(arguments[4]);
                    // The corners are passed in the order x1, y1, x2, y2 without reordering or
                    // clipping.
                    tilemap.Roll((ScrollDirection)direction, x1, y1, x2, y2);
                    return _this;
                });
            addMethod(tileMapClass, "Scroll", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int direction = Int32Value(arguments[0]);
                    // Same enum cast as Roll.
                    tilemap.Scroll((ScrollDirection)direction);
                    return _this;
                });
            addMethod(tileMapClass, "Scroll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int direction = Int32Value(arguments[0]);
                    int x1 = Int32Value(arguments[1]);
                    int y1 = Int32Value(arguments[2]);
                    int x2 = Int32Value(arguments[3]);
                    int y2 = Int32Value(arguments[4]);
                    // Same argument order as the rectangle form of Roll.
                    tilemap.Scroll((ScrollDirection)direction, x1, y1, x2, y2);
                    return _this;
                });
            // One object parameter.
            addMethod(tileMapClass, "SetTileSet", "(TileSet)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    TileSet tileset = (TileSet)arguments[0];
                    // A slot that does not hold a TileSet reaches SetTileSet as null.
                    tilemap.SetTileSet(tileset);
                    return _this;
                });
            // Two int parameters, x then y, passed unchanged to Shift.
            addMethod(tileMapClass, "Shift", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TileMap tilemap = (TileMap)_this;
                    int x = Int32Value(arguments[0]);
                    int y = Int32Value(arguments[1]);
                    tilemap.Shift(x, y);
                    return _this;
                });
        }

        /// <summary>
        /// Sets up the TextMap routines: output, cursor, style and input. InputLine and InputNumber
        /// can leave the process waiting.
        /// </summary>
        private void bindTextMap()
        {
            LiquidClass textMapClass = sandbox.ClassPool.Find("TextMap");
            // Registered under Document in the same way as TileSet and TileMap.
            sandbox.ClassPool.Extends(textMapClass, LiquidClass.Document);
            addMethod(textMapClass, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int columns = Int32Value(arguments[0]);
                    // Only two slots are read, so this overload builds its own tile set.
                    int rows = Int32Value(arguments[1]);
                    // Without a tile set argument, a fresh tile set built from the C64 built-in
                    // set is created for each text map, so text maps made this way do not share a
                    // tile set.
                    TileSet tileset = sandbox.ObjectFactory.NewTileSet(sandbox.GetResourceTileSet("c64"), textmap.ThisId);
                    // The tile set above was made with textmap.ThisId as the owner id, whereas the
                    // static C64() passes caller.ThisId.
                    textmap.Constructor(columns, rows, tileset);
                    // This drops the reference that NewTileSet handed back, once Constructor has
                    // been given the set, so this routine does not keep holding it.
                    sandbox.ObjectPool.Free(tileset);
                    return _this;
                });
            addMethod(textMapClass, "Constructor", "(int,int,TileSet)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int columns = Int32Value(arguments[0]);
                    // Rows sit at stack[sp - 1] and the tile set id at stack[sp - 2].
                    int rows = Int32Value(arguments[1]);
                    // The given tile set is passed by reference, so later changes to it through
                    // TileSet methods also show in this map.
                    TileSet tileset = (TileSet)arguments[2];
                    textmap.Constructor(columns, rows, tileset);
                    return _this;
                });
            addMethod(textMapClass, "AutoScroll", "(bool)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    bool yesno = arguments[0].Bool;
                    // Sets the same property that IsAutoScroll reads, so the two stay in step.
                    textmap.AutoScroll = yesno;
                    return _this;
                });
            addMethod(textMapClass, "Blink", "(bool)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    bool yesno = arguments[0].Bool;
                    // The flag goes through a method here, while the matching getter IsBlink reads
                    // a property.
                    textmap.Blink(yesno);
                    return _this;
                });
            addMethod(textMapClass, "Bold", "(bool)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    bool yesno = arguments[0].Bool;
                    // Same pattern as Blink; IsBold reads the state back.
                    textmap.Bold(yesno);
                    return _this;
                });
            addMethod(textMapClass, "Center", "(string)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    string text = StringValue(arguments[0]);
                    // The one-argument form does not pass any colour.
                    textmap.Center(text);
                    return _this;
                });
            addMethod(textMapClass, "Center", "(string,color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    string text = StringValue(arguments[0]);
                    Color color = (Color)arguments[1];
                    // The colour comes second, read as uint bits.
                    textmap.Center(text, color);
                    return _this;
                });
            addMethod(textMapClass, "Clear", "()", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // With no argument, the text map is cleared with character code 32, the ASCII
                    // space, whereas the tile map's Clear() uses tile 0.
                    textmap.Clear(32);
                    return _this;
                });
            addMethod(textMapClass, "Clear", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int tile = Int32Value(arguments[0]);
                    // The slot is handed to Clear as the fill value; the no-argument Clear uses
                    // 32.
                    textmap.Clear(tile);
                    return _this;
                });
            addMethod(textMapClass, "GetColumns", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Same widening round trip as the other int getters.
                    return Int64Wrap(textmap.Columns);
                });
            addMethod(textMapClass, "GetCursorColor", "()", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // A Color getter, pushed through Result's uint branch.
                    return textmap.CursorColor;
                });
            addMethod(textMapClass, "GetCursorX", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // The cursor column, widened and narrowed back.
                    return Int64Wrap(textmap.CursorX);
                });
            addMethod(textMapClass, "GetCursorY", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // The cursor row, through the same round trip.
                    return Int64Wrap(textmap.CursorY);
                });
            addMethod(textMapClass, "GetHighlight", "()", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Returned as a uint, with its bits kept by Result.
                    return textmap.Highlight;
                });
            addMethod(textMapClass, "GetInk", "()", LiquidClass.Color, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    return textmap.Ink;
                });
            addMethod(textMapClass, "GetRows", "()", LiquidClass.Int, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    return Int64Wrap(textmap.Rows);
                });
            addMethod(textMapClass, "GetTileSet", "()", LiquidClass.TileSet, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Same Result default-case handling as TileMap.GetTileSet.
                    return textmap.TileSet;
                });
            addMethod(textMapClass, "HideCursor", "()", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Sets the same ShowCursor property that the ShowCursor() routine below sets
                    // to true.
                    textmap.ShowCursor = false;
                    return _this;
                });
            addMethod(textMapClass, "Highlight", "(color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    Color color = (Color)arguments[0];
                    // The slot's bits become the map's highlight colour.
                    textmap.Highlight = color;
                    return _this;
                });
            addMethod(textMapClass, "Home", "()", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Home resets both coordinates to the top-left cell, and it changes nothing
                    // else about the map.
                    textmap.Home();
                    return _this;
                });
            addMethod(textMapClass, "Ink", "(color)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    Color color = (Color)arguments[0];
                    // The slot's bits become the map's ink colour.
                    textmap.Ink = color;
                    return _this;
                });
            // Its return class is String. While the input runs, the helper returns null and the
            // process is waiting, so native pushes nothing; the VM calls again with the same
            // arguments, and the call after Return gives the text, stored in StringPool for the
            // process.
            addMethod(textMapClass, "InputLine", "()", LiquidClass.String, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    // This reads input through the shared InputLine helper and returns the entered
                    // text as the script's string result.
                    return InputLine((TextMap)_this);
                });
            // While the input runs, the helper returns 0, which is not pushed because the process
            // is waiting. Afterwards Util.Double reads the buffer, and Result stores the value in
            // DoublePool.
            addMethod(textMapClass, "InputNumber", "()", LiquidClass.Double, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    // The entered value is returned as a double, the Double type declared for this
                    // method.
                    return InputNumber((TextMap)_this);
                });
            addMethod(textMapClass, "IsAutoScroll", "()", LiquidClass.Bool, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Reads the same property that AutoScroll(bool) sets, and pushes it as 1 or 0.
                    return textmap.AutoScroll;
                });
            addMethod(textMapClass, "IsBlink", "()", LiquidClass.Bool, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Pushed as 1 or 0 by Result's Bool case.
                    return textmap.IsBlink;
                });
            addMethod(textMapClass, "IsBold", "()", LiquidClass.Bool, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Same bool handling as IsBlink.
                    return textmap.IsBold;
                });
            addMethod(textMapClass, "IsUnderline", "()", LiquidClass.Bool, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Same bool handling as IsBlink.
                    return textmap.IsUnderline;
                });
            addMethod(textMapClass, "Locate", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Locate takes the column first and the row second, as PutTile and PutTiles
                    // on maps do.
                    int column = Int32Value(arguments[0]);
                    int row = Int32Value(arguments[1]);
                    // Both values are passed through without clamping to the map size.
                    textmap.Locate(column, row);
                    return _this;
                });
            addMethod(textMapClass, "Print", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int value = Int32Value(arguments[0]);
                    // int.ToString formats with the current culture, so the text for a negative
                    // number follows that culture's negative sign.
                    textmap.Print(value.ToString());
                    return _this;
                });
            addMethod(textMapClass, "Print", "(long)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // The long overload reads the full 64-bit value directly instead of going
                    // through Int32Value, so values beyond the int range print without narrowing.
                    long value = arguments[0].Long;
                    // A long parameter's slot holds a LongPool id, not the number, so
                    // arguments[0].Long looks it up. Int32Value would give the id instead.
                    textmap.Print(value.ToString());
                    return _this;
                });
            addMethod(textMapClass, "Print", "(double)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // The slot holds a DoublePool id, and Double looks the value up.
                    double value = arguments[0].Double;
                    // double.ToString uses the current culture, so the decimal separator printed
                    // depends on the machine's regional settings, for example "1,5" rather than
                    // "1.5".
                    textmap.Print(value.ToString());
                    return _this;
                });
            addMethod(textMapClass, "Print", "(string)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    string text = StringValue(arguments[0]);
                    // The string is passed as read from StringPool.
                    textmap.Print(text);
                    return _this;
                });
            addMethod(textMapClass, "PrintLine", "()", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // The no-argument form passes an empty string to the same PrintLine.
                    textmap.PrintLine("");
                    return _this;
                });
            addMethod(textMapClass, "PrintLine", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int value = Int32Value(arguments[0]);
                    // Formatted with int.ToString under the current culture, as in Print(int).
                    textmap.PrintLine(value.ToString());
                    return _this;
                });
            addMethod(textMapClass, "PrintLine", "(long)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Looked up in LongPool, as in Print(long).
                    long value = arguments[0].Long;
                    textmap.PrintLine(value.ToString());
                    return _this;
                });
            addMethod(textMapClass, "PrintLine", "(double)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Looked up in DoublePool, as in Print(double).
                    double value = arguments[0].Double;
                    // Like Print(double), the text uses the current culture's number format.
                    textmap.PrintLine(value.ToString());
                    return _this;
                });
            addMethod(textMapClass, "PrintLine", "(string)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    string text = StringValue(arguments[0]);
                    // The string from StringPool goes straight to PrintLine.
                    textmap.PrintLine(text);
                    return _this;
                });
            addMethod(textMapClass, "PrintTab", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // The column is passed unchecked.
                    int column = Int32Value(arguments[0]);
                    // PrintTab moves only the horizontal cursor position. The row stays the same
                    // and nothing is printed.
                    textmap.PrintTab(column);
                    return _this;
                });
            addMethod(textMapClass, "Roll", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int direction = Int32Value(arguments[0]);
                    // Same enum cast as the tile map's Roll.
                    textmap.Roll((ScrollDirection)direction);
                    return _this;
                });
            addMethod(textMapClass, "Roll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int direction = Int32Value(arguments[0]);
                    int x1 = Int32Value(arguments[1]);
                    int y1 = Int32Value(arguments[2]);
                    int x2 = Int32Value(arguments[3]);
                    int y2 = Int32Value(arguments[4]);
                    // The direction comes first, then the corners in the order x1, y1, x2, y2,
                    // matching TileMap.
                    textmap.Roll((ScrollDirection)direction, x1, y1, x2, y2);
                    return _this;
                });
            addMethod(textMapClass, "Scroll", "(int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int direction = Int32Value(arguments[0]);
                    // Same enum cast, with the value passed through as is.
                    textmap.Scroll((ScrollDirection)direction);
                    return _this;
                });
            addMethod(textMapClass, "Scroll", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int direction = Int32Value(arguments[0]);
                    int x1 = Int32Value(arguments[1]);
                    int y1 = Int32Value(arguments[2]);
                    int x2 = Int32Value(arguments[3]);
                    int y2 = Int32Value(arguments[4]);
                    // Same argument order as the rectangle form of Roll.
                    textmap.Scroll((ScrollDirection)direction, x1, y1, x2, y2);
                    return _this;
                });
            addMethod(textMapClass, "SetTileSet", "(TileSet)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    TileSet tileset = (TileSet)arguments[0];
                    // A slot that is not a TileSet arrives as null through the "as" cast.
                    textmap.SetTileSet(tileset);
                    return _this;
                });
            addMethod(textMapClass, "Shift", "(int,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    int x = Int32Value(arguments[0]);
                    int y = Int32Value(arguments[1]);
                    // x then y, as in TileMap.Shift.
                    textmap.Shift(x, y);
                    return _this;
                });
            addMethod(textMapClass, "ShowCursor", "()", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    // Sets the property to true; HideCursor sets it to false.
                    textmap.ShowCursor = true;
                    return _this;
                });
            addMethod(textMapClass, "Underline", "(bool)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    bool yesno = arguments[0].Bool;
                    // Same flag pattern as Blink and Bold; IsUnderline reads it back.
                    textmap.Underline(yesno);
                    return _this;
                });
            addMethod(textMapClass, "WordWrap", "(string)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    string text = StringValue(arguments[0]);
                    // This overload passes no indent.
                    textmap.WordWrap(text);
                    return _this;
                });
            addMethod(textMapClass, "WordWrap", "(string,int)", LiquidClass.None, LiquidClass.None,
                delegate (MapArgument _this, MapArgument[] arguments)
                {
                    TextMap textmap = (TextMap)_this;
                    string text = StringValue(arguments[0]);
                    int indent = Int32Value(arguments[1]);
                    // The indent is the second slot, passed as a raw int.
                    textmap.WordWrap(text, indent);
                    return _this;
                });
        }
    }
}
