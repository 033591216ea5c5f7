/*
 * Parses the graphics and text-attribute statements and passes their arguments to basicView. Each
 * handler reads its arguments with ExprReal, ExprString or Expr, checks separators with Match and
 * steps past tokens with GetNextToken, then looks at currToken to choose between optional forms.
 * The colour commands accept either one packed number or red, green, blue and an optional alpha.
 * Tile ids and palette entries accept a number or a one-character string. ROLL and SCROLL share
 * one grammar of target, direction, amount and optional window, and differ only in how they treat
 * an unknown target.
 */
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// One value is taken as a packed colour; three or four values are red, green, blue and
        /// optional alpha, each cast to a byte.
        /// </summary>
        private void basicBackground()
        {
            // The first value is read before the form is known; only a following comma decides
            // whether it is a packed colour or the red component.
            Value val = ExprReal(0);
            uint color;
            if (currToken != Token.Comma)
            {
                // The cast truncates any fraction, and the value is passed on as a whole packed
                // colour without being split into channels.
                color = (uint)val.Real;
                basicView.SetBackgroundColor(color);
                return;
            }
            // Each component is truncated by the byte cast, so 200.7 becomes 200.
            byte r = (byte)val.Real;
            // The comma that selected this branch is still the current token, so it is stepped
            // over here; the later commas are checked with Match first.
            GetNextToken();
            val = ExprReal(0);
            byte g = (byte)val.Real;
            Match(Token.Comma);
            GetNextToken();
            val = ExprReal(0);
            byte b = (byte)val.Real;
            // Alpha defaults to fully opaque, and is scaled to 0..1 for the colour cast: 128 gives
            // about 0.5.
            float a = 255f;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                val = ExprReal(0);
                // Alpha is truncated to a byte before it is stored as a float. For example, 127.9
                // becomes 127, and 127 / 255 gives about 0.498.
                a = (byte)val.Real;
            }
            // Color.Cast receives alpha as a fraction; the default of 255 gives exactly 1.0.
            uint col = Color.Cast(r, g, b, a / 255f);
            basicView.SetBackgroundColor(col);
        }

        /// <summary>
        /// Same colour forms as BACKGROUND, applied to the text ink.
        /// </summary>
        private void basicInk()
        {
            // Parsing is identical to basicBackground, and only the final basicView call differs,
            // so a change to the colour syntax has to be made in all three colour methods.
            Value val = ExprReal(0);
            uint color;
            if (currToken != Token.Comma)
            {
                color = (uint)val.Real;
                basicView.ViewInk(color);
                return;
            }
            byte r = (byte)val.Real;
            GetNextToken();
            val = ExprReal(0);
            byte g = (byte)val.Real;
            Match(Token.Comma);
            GetNextToken();
            val = ExprReal(0);
            byte b = (byte)val.Real;
            // When no fourth value is given, the alpha stays at 255 and becomes 1.0 after the
            // division below.
            float a = 255f;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                val = ExprReal(0);
                a = (byte)val.Real;
            }
            uint col = Color.Cast(r, g, b, a / 255f);
            basicView.ViewInk(col);
        }

        /// <summary>
        /// Same colour forms as BACKGROUND, applied to the text highlight.
        /// </summary>
        private void basicHighlight()
        {
            // This is the third copy of the colour parsing; a lone value goes to ViewHighlight and
            // the component form goes through Color.Cast.
            Value val = ExprReal(0);
            uint color;
            if (currToken != Token.Comma)
            {
                color = (uint)val.Real;
                basicView.ViewHighlight(color);
                return;
            }
            byte r = (byte)val.Real;
            GetNextToken();
            val = ExprReal(0);
            byte g = (byte)val.Real;
            Match(Token.Comma);
            GetNextToken();
            val = ExprReal(0);
            byte b = (byte)val.Real;
            float a = 255f;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                val = ExprReal(0);
                a = (byte)val.Real;
            }
            uint col = Color.Cast(r, g, b, a / 255f);
            basicView.ViewHighlight(col);
        }

        /// <summary>
        /// BLINK, BOLD and UNDERLINE each take one numeric flag; for example, BLINK -1 and BLINK
        /// 0.5 both switch blinking on, and only 0 switches it off.
        /// </summary>
        private void basicBlink()
        {
            Value val = ExprReal(0);
            // Any nonzero value turns the attribute on.
            bool blink = val.Real != 0.0;
            basicView.TextBlink(blink);
        }

        /// <summary>
        /// This follows the same flag rule as BLINK: 0 clears bold, and any other number, including
        /// a fraction, sets it.
        /// </summary>
        private void basicBold()
        {
            Value val = ExprReal(0);
            bool bold = val.Real != 0.0;
            basicView.TextBold(bold);
        }

        /// <summary>
        /// This uses the same flag rule again: a zero value removes the underline and any other
        /// value applies it.
        /// </summary>
        private void basicUnderline()
        {
            Value val = ExprReal(0);
            bool underline = val.Real != 0.0;
            basicView.TextUnderline(underline);
        }

        /// <summary>
        /// Unlike MODE, this checks no range; the truncated number goes to basicView.Screen as it
        /// is.
        /// </summary>
        private void basicScreen()
        {
            Value val = ExprReal(0);
            int mode = (int)val.Real;
            basicView.Screen(mode);
        }

        /// <summary>
        /// Mode 0 leaves graphics modes; 1 to 3 are tile maps of 40x25, 80x50 and 160x100, and 4 to
        /// 6 are bitmaps of 320x200, 640x400 and 1280x800.
        /// </summary>
        private void basicMode()
        {
            Value val = ExprReal(0);
            int mode = (int)val.Real;
            // The range is checked before anything else, so MODE 7 and MODE -1 raise
            // IllegalQuantity, while MODE 6.9 truncates to 6 and passes.
            if (mode < 0 || mode > 6)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }
            // Mode 0 returns before the optional screen number is parsed, so in "MODE 0, 2" the
            // comma is left unread for the caller.
            if (mode == 0)
            {
                basicView.NoMode();
                return;
            }
            // The optional screen number defaults to 0.
            int screen = 0;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                val = ExprReal(0);
                screen = (int)val.Real;
            }
            // Each mode passes Fit.Fit and scales of 1.0 and 1.0; only the size and the choice
            // between a tile map and a bitmap differ. For example, MODE 5, 1 calls BitmapMode(1,
            // 640, 400, ...).
            switch (mode)
            {
                case 1:
                    basicView.TileMapMode(screen, 40, 25, Fit.Fit, 1.0, 1.0);
                    break;
                case 2:
                    basicView.TileMapMode(screen, 80, 50, Fit.Fit, 1.0, 1.0);
                    break;
                case 3:
                    basicView.TileMapMode(screen, 160, 100, Fit.Fit, 1.0, 1.0);
                    break;
                case 4:
                    basicView.BitmapMode(screen, 320, 200, Fit.Fit, 1.0, 1.0);
                    break;
                case 5:
                    basicView.BitmapMode(screen, 640, 400, Fit.Fit, 1.0, 1.0);
                    break;
                case 6:
                    basicView.BitmapMode(screen, 1280, 800, Fit.Fit, 1.0, 1.0);
                    break;
                default:
                    throw new BasicException(BasicError.IllegalQuantity);
            }
        }

        private void basicClear()
        {
            // CLEAR needs a modifier. Each case steps past its modifier token before calling the
            // view, and the singular TILEMAP and BITMAP call different methods from the plural
            // TILEMAPS and BITMAPS.
            switch (currToken)
            {
                case Token.TileMap:
                    GetNextToken();
                    basicView.ClearTileMap();
                    return;
                case Token.Bitmap:
                    GetNextToken();
                    basicView.ClearBitmap();
                    return;
                // A tile may be given as a number or as a one-character string, whose character
                // code is the id: "A" gives 65.
                case Token.Tile:
                    {
                        GetNextToken();
                        // Expr is used instead of ExprReal so that both types are accepted; a
                        // value of any other type leaves tileId at 0.
                        var val = Expr(0);
                        int tileId = 0;
                        if (val.Type == ValueType.Real)
                        {
                            tileId = (int)val.Real;
                        }
                        else if (val.Type == ValueType.String)
                        {
                            string s = val.String;
                            // An empty string also fails here, because its length of 0 is not 1.
                            if (s.Length != 1)
                            {
                                throw new BasicException(BasicError.StringTooLong);
                            }
                            tileId = (int)s[0];
                        }
                        basicView.ClearTile(tileId);
                        return;
                    }
                case Token.TileSets:
                    GetNextToken();
                    basicView.ClearTileSets();
                    return;
                case Token.TileMaps:
                    GetNextToken();
                    basicView.ClearTileMaps();
                    return;
                case Token.Fonts:
                    GetNextToken();
                    basicView.ClearFonts();
                    return;
                case Token.Bitmaps:
                    GetNextToken();
                    basicView.ClearBitmaps();
                    return;
                case Token.Patterns:
                    GetNextToken();
                    basicView.ClearPatterns();
                    return;
                case Token.Layers:
                    GetNextToken();
                    basicView.ClearLayers();
                    return;
                case Token.Sprites:
                    GetNextToken();
                    basicView.ClearSprites();
                    return;
                case Token.Sounds:
                    GetNextToken();
                    basicView.ClearSounds();
                    return;
                case Token.All:
                    GetNextToken();
                    basicView.ClearAll();
                    return;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// The palette entry may be a number or a single character whose code is used.
        /// </summary>
        private void basicPalette()
        {
            // Because a string entry uses its character code, PALETTE "0", c sets entry 48 and not
            // entry 0.
            var val = Expr(0);
            int paletteIndex = 0;
            if (val.Type == ValueType.Real)
            {
                paletteIndex = (int)val.Real;
            }
            else if (val.Type == ValueType.String)
            {
                string s = val.String;
                if (s.Length != 1)
                {
                    throw new BasicException(BasicError.StringTooLong);
                }
                paletteIndex = (int)s[0];
            }
            // The colour after the comma is a single packed value; there is no red, green, blue
            // form here as there is for BACKGROUND.
            Match(Token.Comma);
            GetNextToken();
            val = ExprReal(0);
            uint color = (uint)val.Real;
            basicView.Palette(paletteIndex, color);
        }

        /// <summary>
        /// Defines one row of a tile's pixels from a definition string of palette entries; the tile
        /// id follows the same number-or-character rule.
        /// </summary>
        private void basicCustom()
        {
            // The TILE keyword is required, giving the form CUSTOM TILE id, row, definition.
            Match(Token.Tile);
            GetNextToken();
            var val = Expr(0);
            int tileId = 0;
            if (val.Type == ValueType.Real)
            {
                tileId = (int)val.Real;
            }
            else if (val.Type == ValueType.String)
            {
                string s = val.String;
                if (s.Length != 1)
                {
                    throw new BasicException(BasicError.StringTooLong);
                }
                tileId = (int)s[0];
            }
            Match(Token.Comma);
            GetNextToken();
            val = ExprReal(0);
            // The row number is only truncated, not checked here; it is passed to CustomTile
            // together with the definition string unchanged.
            int scanLine = (int)val.Real;
            Match(Token.Comma);
            GetNextToken();
            val = ExprString(0);
            string customDefinition = val.String;
            basicView.CustomTile(tileId, scanLine, customDefinition);
        }

        /// <summary>
        /// ROLL moves content in a direction by an amount, optionally inside a window given after
        /// WINDOW as x, y, width and height.
        /// </summary>
        private void basicRoll()
        {
            Value val;
            switch (currToken)
            {
                case Token.Tile:
                    {
                        GetNextToken();
                        // The tile id follows the same number or one-character rule as CLEAR TILE,
                        // and an empty or longer string raises StringTooLong.
                        val = Expr(0);
                        int tileId = 0;
                        if (val.Type == ValueType.Real)
                        {
                            tileId = (int)val.Real;
                        }
                        else if (val.Type == ValueType.String)
                        {
                            string s = val.String;
                            if (s.Length != 1)
                            {
                                throw new BasicException(BasicError.StringTooLong);
                            }
                            tileId = (int)s[0];
                        }
                        // Direction must be one of UP, DOWN, LEFT or RIGHT; anything else is
                        // rejected.
                        ScrollDirection direction = ScrollDirection.None;
                        switch (currToken)
                        {
                            case Token.Up:
                                direction = ScrollDirection.Up;
                                break;
                            case Token.Down:
                                direction = ScrollDirection.Down;
                                break;
                            case Token.Left:
                                direction = ScrollDirection.Left;
                                break;
                            case Token.Right:
                                direction = ScrollDirection.Right;
                                break;
                            default:
                                throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        // The direction keyword is consumed here, and the amount follows with no
                        // comma. For example, ROLL TILE "A" LEFT 2 calls RollTile(65, Left, 2).
                        GetNextToken();
                        val = ExprReal(0);
                        int amount = (int)val.Real;
                        // The TILE form has no WINDOW option and returns right after the roll.
                        basicView.RollTile(tileId, direction, amount);
                        return;
                    }
                case Token.TileMap:
                    {
                        GetNextToken();
                        ScrollDirection direction = ScrollDirection.None;
                        switch (currToken)
                        {
                            case Token.Up:
                                direction = ScrollDirection.Up;
                                break;
                            case Token.Down:
                                direction = ScrollDirection.Down;
                                break;
                            case Token.Left:
                                direction = ScrollDirection.Left;
                                break;
                            case Token.Right:
                                direction = ScrollDirection.Right;
                                break;
                            default:
                                throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int amount = (int)val.Real;
                        // Without WINDOW the whole tile map is rolled, and the break ends the
                        // method because nothing follows the switch.
                        if (currToken != Token.Window)
                        {
                            basicView.RollTileMap(direction, amount);
                            break;
                        }
                        // The window is four comma-separated values, and the amount that was
                        // parsed earlier is passed last. For example, ROLL TILEMAP UP 1 WINDOW
                        // 0,0,10,5 calls RollTileMap(Up, 0, 0, 10, 5, 1).
                        GetNextToken();
                        val = ExprReal(0);
                        int windowX = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowY = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowWidth = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowHeight = (int)val.Real;
                        basicView.RollTileMap(direction, windowX, windowY, windowWidth, windowHeight, amount);
                        break;
                    }
                // The bitmap form uses the same direction, amount and window grammar as the
                // tile-map case, but calls the RollBitmap overloads.
                case Token.Bitmap:
                    {
                        GetNextToken();
                        ScrollDirection direction = ScrollDirection.None;
                        switch (currToken)
                        {
                            case Token.Up:
                                direction = ScrollDirection.Up;
                                break;
                            case Token.Down:
                                direction = ScrollDirection.Down;
                                break;
                            case Token.Left:
                                direction = ScrollDirection.Left;
                                break;
                            case Token.Right:
                                direction = ScrollDirection.Right;
                                break;
                            default:
                                throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int amount = (int)val.Real;
                        if (currToken != Token.Window)
                        {
                            basicView.RollBitmap(direction, amount);
                            break;
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int windowX = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowY = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowWidth = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowHeight = (int)val.Real;
                        basicView.RollBitmap(direction, windowX, windowY, windowWidth, windowHeight, amount);
                        break;
                    }
                // An unknown ROLL target does nothing and raises no error.
                default:
                    break;
            }
        }

        /// <summary>
        /// SCROLL takes the same forms as ROLL, but an unknown target is an error.
        /// </summary>
        private void basicScroll()
        {
            // Parsing is the same as in basicRoll, so a change to the grammar of one usually has
            // to be made in the other as well.
            Value val;
            switch (currToken)
            {
                case Token.Tile:
                    {
                        GetNextToken();
                        val = Expr(0);
                        int tileId = 0;
                        if (val.Type == ValueType.Real)
                        {
                            tileId = (int)val.Real;
                        }
                        else if (val.Type == ValueType.String)
                        {
                            string s = val.String;
                            if (s.Length != 1)
                            {
                                throw new BasicException(BasicError.StringTooLong);
                            }
                            tileId = (int)s[0];
                        }
                        ScrollDirection direction = ScrollDirection.None;
                        switch (currToken)
                        {
                            case Token.Up:
                                direction = ScrollDirection.Up;
                                break;
                            case Token.Down:
                                direction = ScrollDirection.Down;
                                break;
                            case Token.Left:
                                direction = ScrollDirection.Left;
                                break;
                            case Token.Right:
                                direction = ScrollDirection.Right;
                                break;
                            default:
                                throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        // For a tile, the amount is named as pixels; the view receives it exactly
                        // as it would receive the roll amount.
                        int pixels = (int)val.Real;
                        basicView.ScrollTile(tileId, direction, pixels);
                        return;
                    }
                case Token.TileMap:
                    {
                        GetNextToken();
                        ScrollDirection direction = ScrollDirection.None;
                        switch (currToken)
                        {
                            case Token.Up:
                                direction = ScrollDirection.Up;
                                break;
                            case Token.Down:
                                direction = ScrollDirection.Down;
                                break;
                            case Token.Left:
                                direction = ScrollDirection.Left;
                                break;
                            case Token.Right:
                                direction = ScrollDirection.Right;
                                break;
                            default:
                                throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int amount = (int)val.Real;
                        // Without WINDOW the whole tile map scrolls; otherwise the four window
                        // values follow and the amount is again passed last.
                        if (currToken != Token.Window)
                        {
                            basicView.ScrollTileMap(direction, amount);
                            break;
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int windowX = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowY = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowWidth = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowHeight = (int)val.Real;
                        basicView.ScrollTileMap(direction, windowX, windowY, windowWidth, windowHeight, amount);
                        break;
                    }
                case Token.Bitmap:
                    {
                        GetNextToken();
                        ScrollDirection direction = ScrollDirection.None;
                        switch (currToken)
                        {
                            case Token.Up:
                                direction = ScrollDirection.Up;
                                break;
                            case Token.Down:
                                direction = ScrollDirection.Down;
                                break;
                            case Token.Left:
                                direction = ScrollDirection.Left;
                                break;
                            case Token.Right:
                                direction = ScrollDirection.Right;
                                break;
                            default:
                                throw new BasicException(BasicError.ValidModifierExpected);
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int amount = (int)val.Real;
                        // The bitmap form uses the same window grammar; for example, SCROLL BITMAP
                        // DOWN 8 calls ScrollBitmap(Down, 8).
                        if (currToken != Token.Window)
                        {
                            basicView.ScrollBitmap(direction, amount);
                            break;
                        }
                        GetNextToken();
                        val = ExprReal(0);
                        int windowX = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowY = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowWidth = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        int windowHeight = (int)val.Real;
                        basicView.ScrollBitmap(direction, windowX, windowY, windowWidth, windowHeight, amount);
                        break;
                    }
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        /// <summary>
        /// POKE INK, HIGHLIGHT or TILE writes to that store; with no modifier it writes to the
        /// general store. Colour values are cast to unsigned, tile values to signed integers.
        /// </summary>
        private void basicPoke()
        {
            Value val;
            switch (currToken)
            {
                // With a modifier, the keyword is consumed first, and then the address and the
                // value follow, separated by a comma.
                case Token.Ink:
                    {
                        GetNextToken();
                        val = ExprReal(0);
                        int address = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        uint ink = (uint)val.Real;
                        basicView.PokeInk(address, ink);
                        return;
                    }
                case Token.Highlight:
                    {
                        GetNextToken();
                        val = ExprReal(0);
                        int address = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        uint highlight = (uint)val.Real;
                        basicView.PokeHighlight(address, highlight);
                        return;
                    }
                case Token.Tile:
                    {
                        GetNextToken();
                        val = ExprReal(0);
                        int address = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        // Tile values are cast to int, so negative values are kept, whereas ink
                        // and highlight values are cast to uint.
                        int value = (int)val.Real;
                        basicView.PokeTile(address, value);
                        return;
                    }
                default:
                    {
                        // With no modifier, the current token already begins the address
                        // expression, so no token is skipped. For example, POKE 100, 7 calls
                        // Poke(100, 7).
                        val = ExprReal(0);
                        int address = (int)val.Real;
                        Match(Token.Comma);
                        GetNextToken();
                        val = ExprReal(0);
                        uint value = (uint)val.Real;
                        basicView.Poke(address, value);
                        return;
                    }
            }
        }
    }
}
