/*
 * Parses the argument lists of the drawing, tile, bitmap and copper statements of a BASIC
 * interpreter and passes the parsed values to basicView. Each handler reads from currToken onward:
 * ExprReal or ExprString evaluates one argument and leaves currToken on the token after it, Match
 * checks a required separator or keyword, and GetNextToken steps past it. Numbers arrive as
 * doubles and are cast to int, uint or float where they are used. Optional parts such as window,
 * align, to and a bitmap n, prefix are found by peeking at currToken, and stamp, blit, copper and
 * tileset loop over sub-commands until a colon or end of line. Unrecognised modifiers raise
 * BasicException with ValidModifierExpected.
 */
using System;

namespace BrivoZo.Liquid
{
	// The over-loards of commands which execute the actual functionality

	public partial class BasicInterpreter : AppletKit
	{
		// Liquid BASIC Commands

		// put tile x, y, tile
		// put tiles x, y, "tiles"
		// put hline x, y, length, tile
		// put vline x, y, length, tile
		// put rect [fill] x, y, w, h, tile
		private void basicPut()
		{
			// A hash token hands the whole statement to basicPutHash, which reads its own
			// arguments; returning here keeps the tile forms below from trying to parse them.
			if( currToken == Token.Hash )
			{
				basicPutHash();
				return;
			}

			Value value;

			// The token after put selects the form, and every number is truncated by the int cast,
			// so put tile 2.9, 3, 7 writes tile 7 at x = 2, y = 3.
			switch (currToken)
			{
				case Token.Tile :
					{
						// GetNextToken steps past the form keyword so ExprReal starts on the x
						// expression; each later ExprReal leaves currToken on the comma that Match
						// then checks.
						GetNextToken();
						value = ExprReal(0);
						int x = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int y = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int tile = ((int)value.Real);

						basicView.PutTile(x, y, tile);
					}
					break;
				case Token.Tiles :
					{
						GetNextToken();
						value = ExprReal(0);
						int x = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int y = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						// The third argument is a string expression rather than a number, and it
						// goes to PutTiles as it stands.
						value = ExprString(0);
						string tiles = value.String;

						basicView.PutTiles(x, y, tiles);
					}

					break;
				case Token.HLine :
					{
						GetNextToken();
						value = ExprReal(0);
						int x = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int y = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int length = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int tile = ((int)value.Real);

						basicView.PutHLine(x, y, length, tile);
					}
					break;
				case Token.VLine :
					{
						GetNextToken();
						value = ExprReal(0);
						int x = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int y = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int length = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						int tile = ((int)value.Real);

						basicView.PutVLine(x, y, length, tile);
					}
					break;
				// Rect is the only form left for the default branch, so any other token after put
				// ends in ValidModifierExpected.
				default:
					{
						bool fill = false;

						if (currToken == Token.Rect)
						{
							GetNextToken();
							// An optional fill keyword directly after rect selects PutRectFill;
							// when present it is skipped so that ExprReal starts on x.
							fill = currToken == Token.Fill;

							if (fill)
							{
								GetNextToken();
							}

							value = ExprReal(0);
							int x = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int y = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int w = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int h = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int tile = ((int)value.Real);

							if (fill)
								basicView.PutRectFill(x, y, w, h, tile);
							else
								basicView.PutRect(x, y, w, h, tile);
						}
						else
							throw new BasicException(BasicError.ValidModifierExpected);
					}
					break;
			}
		}

		// shift tilemap [up | down | left | right] n
		// shift tilemap x, y
		/// <summary>
		/// Scrolls the entire TileMap.
		/// </summary>
		private void basicShift()
		{
			// The statement must read shift tilemap; the tilemap keyword is checked and skipped,
			// leaving currToken on a direction word or on the first coordinate.
			Match(Token.TileMap);
			GetNextToken();
			Value value;

			// Direction words give a relative shift whose sign depends on the word: shift tilemap
			// down 4 calls ShiftRelative(0, -4) and right 4 calls ShiftRelative(-4, 0), while up
			// and left pass the count unchanged.
			switch (currToken)
			{
				case Token.Up :
					GetNextToken();
					value = ExprReal(0);
					int y = (int)value.Real;

					basicView.ShiftRelative(0, y);
					break;
				case Token.Down :
					GetNextToken();
					value = ExprReal(0);
					y = (int)value.Real;

					basicView.ShiftRelative(0, -y);
					break;
				case Token.Left :
					GetNextToken();
					value = ExprReal(0);
					int x = (int)value.Real;

					basicView.ShiftRelative(x, 0);
					break;
				case Token.Right :
					GetNextToken();
					value = ExprReal(0);
					x = (int)value.Real;

					basicView.ShiftRelative(-x, 0);
					break;
				// Without a direction word currToken is already on the x expression, so no
				// GetNextToken comes first; the pair goes to Shift rather than ShiftRelative.
				default :
					value = ExprReal(0);
					x = (int)value.Real;
					Match(Token.Comma);

					GetNextToken();
					value = ExprReal(0);
					y = (int)value.Real;

					basicView.Shift(x, y);
					break;
			}
		}

		// Buffer single
		private void basicSingle()
		{
			// The buffer keyword is required; the view switches mode before GetNextToken moves
			// past the keyword, leaving currToken on whatever ends the statement.
			Match(Token.Buffer);

			basicView.SingleBuffer();

			GetNextToken();
		}

		// Buffer double
		private void basicDouble()
		{
			Match(Token.Buffer);

			basicView.DoubleBuffer();

			GetNextToken();
		}

		// swap buffers
		// swap pixels old, new
		// swap pixels old, new window x1, y1, w, h
		private void basicSwap()
		{
			// Buffers takes no arguments; pixels takes an old and a new colour plus an optional
			// window rectangle, and either variant goes to Swap.
			switch( currToken )
			{
				case Token.Buffers:
					GetNextToken();
					basicView.SwapBuffers();
					break;
				case Token.Pixels:
					{
						GetNextToken();
						Value value;
						value = ExprReal(0);
						// The old and new colours are taken as unsigned, unlike the signed window
						// values parsed below.
						uint oldColor = (uint)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						uint newColor = (uint)value.Real;

						// The window rectangle is optional: if the token after the new colour is
						// not window, the two-argument Swap overload is used.
						if (currToken == Token.Window)
						{
							GetNextToken();
							value = ExprReal(0);
							int x1 = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int y1 = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int w = (int)value.Real;
							Match(Token.Comma);

							GetNextToken();
							value = ExprReal(0);
							int h = (int)value.Real;

							basicView.Swap( oldColor, newColor, x1, y1, w, h );
						}
						else
							basicView.Swap( oldColor, newColor );
					}

					break;
				default:
					throw new BasicException( BasicError.ValidModifierExpected );
			}
		}

		// clip x, y, w, h
		private void basicClip()
		{
			// All four values are truncated before Clip sees them, so clip 0.9, 0, 320.5, 200
			// becomes Clip(0, 0, 320, 200).
			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int w = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int h = (int)value.Real;

			basicView.Clip( x, y, w, h );
		}

		// smooth [line] on | off
		private void basicSmooth()
		{
			// smooth line draws rather than switching a mode; basicSmoothLine skips the line token
			// itself.
			if(currToken == Token.Line)
			{
				basicSmoothLine();
				return;
			}

			Value value = ExprReal(0);
			// Any value whose integer part is nonzero turns smoothing on: smooth 2 is on, while
			// smooth 0.5 truncates to 0 and turns it off.
			bool smooth = (int)value.Real != 0;
			basicView.Smooth( smooth );
		}

		// pixel operator
		// pixel mask
		private void basicPixel()
		{
			Value value;
			switch( currToken )
			{
				case Token.Operator :
					GetNextToken();
					value = ExprReal(0);
					// The number is truncated and cast straight to PixelOperator, so programs
					// select operators by their enum values.
					PixelOperator op = ((PixelOperator)(int)value.Real);
					basicView.SetPixelOperator(op);
					break;
				case Token.Mask :
					GetNextToken();
					value = ExprReal(0);
					// The mask is cast to uint rather than int, so values above int.MaxValue, such
					// as 4294967295, keep their full 32 bits.
					uint mask = (uint)value.Real;
					basicView.SetPixelMask(mask);
					break;
				default:
					throw new BasicException(BasicError.ValidModifierExpected);
			}
		}

		// use tileset n
		// use font n
		// use pattern n
		private void basicUse()
		{
			Value value;
			// Each form selects one resource by number; the keyword after use picks the setter
			// that receives it, and any other token throws ValidModifierExpected.
			switch (currToken)
			{
				case Token.TileSet:
				{
					GetNextToken();
					value = ExprReal(0);
					int tileset = ((int)value.Real);
					basicView.SetTileSet(tileset);
					break;
				}
				case Token.Font:
				{
					GetNextToken();
					value = ExprReal(0);
					int font = ((int)value.Real);
					basicView.SetFont(font);
					break;
				}
				case Token.Pattern:
				{
					GetNextToken();
					value = ExprReal(0);
					int pattern = ((int)value.Real);
					basicView.SetPattern(pattern);
					break;
				}
				default:
					throw new BasicException(BasicError.ValidModifierExpected);
			}
		}

		// plot x, y [, x, y]*
		private void basicPlot()
		{
			// Coordinates are read in pairs; after a pair is plotted, a following comma continues
			// the loop, so plot 1, 2, 3, 4 plots (1, 2) then (3, 4). Any other token after a y
			// ends the statement.
			do
			{
				Value value;
				value = ExprReal(0);
				int x = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int y = (int)value.Real;

				basicView.Plot(x, y);

				if (currToken != Token.Comma)
					break;

				GetNextToken();
			} while (true);
		}

		// hline x, y, length
		private void basicHLine()
		{
			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int length = (int)value.Real;

			basicView.HLine( x, y, length );
		}

		// vline x, y, length
		private void basicVLine()
		{
			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int length = (int)value.Real;

			basicView.VLine( x, y, length );
		}

		// line x, y, x, y [to x, y]
		// line input "text", var
		// line stipple stipple
		private void basicLine()
		{
			Value value;

			// line input and line stipple share the line keyword, so both are checked before any
			// coordinates are read.
			if (currToken == Token.Input)
			{
				basicLineInput();
				return;
			}

			if (currToken == Token.Stipple)
			{
				GetNextToken();
				value = ExprReal(0);
				// The stipple is cast to uint so the whole 32-bit value reaches SetLineStipple;
				// nothing else is parsed after it.
				uint stipple = (uint)value.Real;

				basicView.SetLineStipple(stipple);
				return;
			}

			value = ExprReal(0);
			int x0 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y0 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int x1 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y1 = (int)value.Real;

			// The first segment is drawn before any to clause is looked at.
			basicView.Line(x0, y0, x1, y1);

			// Draw joined line
			while (currToken == Token.To)
			{
				x0 = x1;
				y0 = y1;

				GetNextToken();
				value = ExprReal(0);
				x1 = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				y1 = (int)value.Real;

				basicView.Line(x0, y0, x1, y1);
			}
		}

		// radial line x, y, angle, length
		private void basicRadial()
		{
			// The statement reads radial line, so the line keyword is checked and skipped before
			// x.
			Match(Token.Line);
			GetNextToken();
			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;

			GetNextToken();
			value = ExprReal(0);
			// Angle and length stay doubles; only the origin is truncated to int.
			double angle = value.Real;

			GetNextToken();
			value = ExprReal(0);
			double length = value.Real;

			basicView.Radial(x, y, angle, length);
		}

		// Smoothed line
		// smooth line x0, y0, x1, y1 [to x,y]
		private void basicSmoothLine()
		{
			// currToken is still on the line keyword left by basicSmooth, so it is skipped first.
			GetNextToken();

			Value value;
			value = ExprReal(0);
			int x0 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y0 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int x1 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y1 = (int)value.Real;

			basicView.SmoothLine(x0, y0, x1, y1);

			// Draw joined line
			while (currToken == Token.To)
			{
				// As in basicLine, each to clause continues from the previous end point, with
				// every segment drawn by SmoothLine.
				x0 = x1;
				y0 = y1;

				GetNextToken();
				value = ExprReal(0);
				x1 = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				y1 = (int)value.Real;

				basicView.SmoothLine(x0, y0, x1, y1);
			}
		}

	
		// strip [pattern] [fill] x, y, w, h, slices, index
		private void basicStrip()
		{
			// The two modifiers are recognised only in the order pattern then fill; written the
			// other way round, the pattern token is left for ExprReal to read as x.
			bool fill = false;
			bool pattern = false;

			// Optional modifiers
			if(currToken == Token.Pattern)
			{
				pattern = true;
				GetNextToken();
		}
			if(currToken == Token.Fill)
	{
				fill = true;
				GetNextToken();
	}

			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int width = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int height = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			// slices and index are truncated like the coordinates and passed to Strip together
			// with both modifier flags.
			int slices = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int index = (int)value.Real;

			basicView.Strip(x, y, width, height, slices, index, fill, pattern);
		}

		// rect [pattern] [fill] x, y, w, h
		private void basicRect()
		{
			// As in basicStrip, pattern must come before fill when both are given.
			bool fill = false;
			bool pattern = false;

			// Optional modifiers
			if(currToken == Token.Pattern)
			{
				pattern = true;
				GetNextToken();
			}
			if(currToken == Token.Fill)
			{
				fill = true;
				GetNextToken();
			}

			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int width = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int height = (int)value.Real;

			basicView.Rect(x, y, width, height, fill, pattern);
		}

		// circle [pattern] [fill] x, y, radius
		private void basicCircle()
		{
			bool fill = false;
			bool pattern = false;

			// Optional modifiers
			if(currToken == Token.Pattern)
			{
				pattern = true;
				GetNextToken();
			}
			if(currToken == Token.Fill)
			{
				fill = true;
				GetNextToken();
			}

			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			// The radius is truncated like the centre, so circle 10, 10, 4.9 passes a radius of 4.
			int radius = (int)value.Real;

			basicView.Circle(x, y, radius, fill, pattern);
		}

		// ellipse [pattern] [fill] x, y, width, height
		private void basicEllipse()
		{
			// Same modifier handling as basicRect, followed by a centre and two sizes instead of a
			// corner and two sizes.
			bool fill = false;
			bool pattern = false;

			// Optional modifiers
			if (currToken == Token.Pattern)
			{
				pattern = true;
				GetNextToken();
			}

			if (currToken == Token.Fill)
			{
				fill = true;
				GetNextToken();
			}

			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int width = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int height = (int)value.Real;

			basicView.Ellipse( x, y, width, height, fill, pattern );
		}

		// curve x0, y0, x1, y1, x2, y2, x3, y3
		private void basicBezier()
		{
			// The keyword after the statement must be curve; four control points follow as x, y
			// pairs, eight comma-separated values in all.
			Match(Token.Curve);

			GetNextToken();

			Value value;
			value = ExprReal(0);
			int x0 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y0 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int x1 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y1 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int x2 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y2 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int x3 = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y3 = (int)value.Real;

			basicView.BezierCurve( x0, y0, x1, y1, x2, y2, x3, y3 );
		}

		// flood [pattern] fill x, y
		private void basicFlood()
		{
			// Only pattern is optional here; the fill keyword is required and is checked by Match
			// before the coordinates.
			bool pattern = false;

			// Optional modifiers
			if (currToken == Token.Pattern)
			{
				pattern = true;
				GetNextToken();
			}

			Match(Token.Fill);

			GetNextToken();

			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;

			basicView.FloodFill(x, y, pattern);
		}

		// text x, y, string [align ha, va]
		private void basicText()
		{
			Value value;
			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprString(0);
			string text = value.String;

			// -1 is the alignment passed to Print when no align clause follows the text.
			int ha = -1;
			int va = -1;

			if (currToken == Token.Align)
			{
				GetNextToken();
				value = ExprReal(0);
				// Unlike the stamp commands, the align values are cast to the enums without
				// Math.Sign, so any integer reaches Print.
				ha = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				va = (int)value.Real;
			}

			basicView.Print(x, y, text, (HorizontalAlignment)ha, (VerticalAlignment)va);
		}

		// Bitmap blit
		// paste x, y, "tiles"
		private void basicPaste()
		{
			Value value;
			value = ExprReal(0);
			// paste reads the same x, y, string arguments as put tiles but sends them to Paste.
			int x = ((int)value.Real);
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = ((int)value.Real);
			Match(Token.Comma);

			GetNextToken();
			value = ExprString(0);
			string tiles = value.String;

			basicView.Paste(x, y, tiles);
		}


		// stamp [command] [comand...]
		// stamp tile n to [bitmap n,] x, y [align ha, va]
		// stamp tiles "tiles" to [bitmap n,] x, y [align ha, va]
		// stamp tilemap n to [bitmap n,] x, y [align ha, va]
		// stamp bitmap n [, "asset"] to [bitmap n,] x, y [align ha, va]
		private void basicStamp()
		{
			// found records whether at least one sub-command was parsed, so a bare stamp with
			// nothing after it throws at the end of the statement instead of doing nothing.
			bool found = false;

			// Sub-commands run one after another within the same statement; each handler consumes
			// its own arguments and leaves currToken on the next sub-command keyword, a colon or
			// the end of line.
			while(true)
			{
				switch(currToken)
				{
					case Token.EOL :
					case Token.Colon :
						// Decent error handling, instructions need to be complete
						if(!found)
							throw new BasicException(BasicError.ValidModifierExpected);

						return;
					case Token.Tile :
						basicStampTile();
						break;
					case Token.Tiles :
						basicStampTiles();
						break;
					case Token.TileMap :
						basicStampTileMap();
						break;
					case Token.Bitmap :
						basicStampBitmap();
						break;
					default:
						throw new BasicException( BasicError.ValidModifierExpected );
				}

				found = true;
			}
		}

		// Single tile from tileset
		public void basicStampTile()
		{
			// currToken is on the tile keyword; it is skipped so that ExprReal reads the tile
			// number, and to must follow directly.
			GetNextToken();
			Value value;
			value = ExprReal(0);
			int tile = (int)value.Real;
			Match(Token.To);

			GetNextToken();
			// -1 is the target passed when no "bitmap n," prefix follows "to".
			int target = -1;
			// An optional bitmap n, prefix names the target; its comma is checked and skipped so
			// that x follows.
			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				target = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;

			int ha = -1;
			int va = -1;

			if(currToken == Token.Align)
			{
				GetNextToken();
				value = ExprReal(0);
				// Math.Sign folds each alignment to -1, 0 or 1 before the enum cast, so align 5,
				// -3 becomes 1 and -1.
				ha = Math.Sign((int)value.Real);
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				va = Math.Sign((int)value.Real);
			}

			basicView.StampTile(target, x, y, tile, (HorizontalAlignment)ha, (VerticalAlignment)va);
		}

		// Multiple tiles from one bitmap
		public void basicStampTiles()
		{
			// The tiles argument is a string expression, and the to keyword must follow it
			// directly.
			GetNextToken();
			Value value;
			value = ExprString(0);
			string tiles = value.String;
			Match(Token.To);

			GetNextToken();
			int target = -1;
			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				target = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;

			int ha = -1;
			int va = -1;

			if (currToken == Token.Align)
			{
				GetNextToken();
				value = ExprReal(0);
				ha = Math.Sign((int)value.Real);
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				va = Math.Sign((int)value.Real);
			}

			basicView.StampTiles(target, x, y, tiles, (HorizontalAlignment)ha, (VerticalAlignment)va);
		}

		// Tile map
		public void basicStampTileMap()
		{
			// Same layout as basicStampTile, with a tile map number in place of the tile.
			GetNextToken();
			Value value;
			value = ExprReal(0);
			int tileMapId = (int)value.Real;
			Match(Token.To);

			GetNextToken();
			int target = -1;

			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				target = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;

			int ha = -1;
			int va = -1;

			if (currToken == Token.Align)
			{
				GetNextToken();
				value = ExprReal(0);
				ha = Math.Sign((int)value.Real);
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				va = Math.Sign((int)value.Real);
			}

			basicView.StampTileMap(target, x, y, tileMapId, (HorizontalAlignment)ha, (VerticalAlignment)va);
		}

		// Just an image
		public void basicStampBitmap()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			int bmp = (int)value.Real;

			// asset keeps this initial value unless a comma follows the bitmap number, and that
			// value later decides which StampBitmap overload is called.
			string asset = "";

			if (currToken == Token.Comma)
			{
				GetNextToken();
				value = ExprString(0);
				asset = value.String;
			}

			Match(Token.To);

			GetNextToken();
			int target = -1;

			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				target = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			int x = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int y = (int)value.Real;

			int ha = -1;
			int va = -1;

			if (currToken == Token.Align)
			{
				GetNextToken();
				value = ExprReal(0);
				ha = Math.Sign((int)value.Real);
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				va = Math.Sign((int)value.Real);
			}

			// The overload taking an asset name is used only when asset differs from its initial
			// value.
			if(asset == "")
				basicView.StampBitmap(target, x, y, bmp, (HorizontalAlignment)ha, (VerticalAlignment)va);
			else
				basicView.StampBitmap(target, x, y, bmp, asset, (HorizontalAlignment)ha, (VerticalAlignment)va);
		}

		// Bitmap image transformations
		// blit [command] [command...]
		// blit fill 2;
		// blit copy 0, 0, 256, 256 to 0, 0;
		// blit rotate 270;
		// blit scale 2, 2;
		// blit frustum 2, -30, 30, -60, 60, 0, 320;
		private void basicBlit()
		{
			// Same sub-command loop as basicStamp; the transformations are called in written
			// order, so blit translate 320, 0 scale 2, 2 calls BlitTranslate before BlitScale.
			bool found = false;

			while (true)
			{
				switch (currToken)
				{
					case Token.EOL:
					case Token.Colon:
						// Decent error handling, instructions need to be complete
						if (!found)
							throw new BasicException(BasicError.ValidModifierExpected);
						return;
					case Token.Fill:
						basicBlitFill();
						break;
					case Token.Copy:
						basicBlitCopy();
						break;
					case Token.Reset:
						basicBlitReset();
						break;
					case Token.Translate:
						basicBlitTranslate();
						break;
					case Token.Scale:
						basicBlitScale();
						break;
					case Token.Rotate:
						basicBlitRotate();
						break;
					case Token.Shear:
						basicBlitShear();
						break;
					case Token.Bitmap:
						basicBlitBitmap();
						break;
					case Token.Frustum:
						basicBlitFrustum();
						break;
					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}

				found = true;
			}
		}

		// blit fill 2;
		private void basicBlitFill()
		{
			GetNextToken();
			Value value;
			// Without a bitmap n, prefix the fill target is -1; the colour follows, with an
			// optional window rectangle.
			int target = -1;

			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				target = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			// The colour is cast to uint, as in the other colour arguments, so it keeps its full
			// 32 bits.
			uint colour = (uint)value.Real;

			if (currToken == Token.Window)
			{
				GetNextToken();
				value = ExprReal(0);
				int x = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int y = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int w = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int h = (int)value.Real;

				basicView.Fill(target, colour, x, y, w, h);
			}
			else
				basicView.Fill(target, colour);
		}

		// blit copy [bitmap n,] sx, sy, sw, sh to [bitmap n,] dx, dy;
		private void basicBlitCopy()
		{
			GetNextToken();
			Value value;
			// Source and destination each take an optional bitmap n, prefix and default to -1
			// independently; the destination gets only a position, no size.
			int from = -1;

			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				from = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			int sx = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int sy = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int sw = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int sh = (int)value.Real;

			// After the source rectangle the to keyword is required before the destination.
			Match(Token.To);
			int to = -1;

			GetNextToken();
			if (currToken == Token.Bitmap)
			{
				GetNextToken();
				value = ExprReal(0);
				to = ((int)value.Real);
				Match(Token.Comma);
				GetNextToken();
			}

			value = ExprReal(0);
			int dx = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			int dy = (int)value.Real;

			basicView.Copy(from, sx, sy, sw, sh, to, dx, dy);
		}

		// blit reset;
		private void basicBlitReset()
		{
			// reset takes no arguments; the view is reset first and then the reset keyword is
			// skipped, leaving currToken on the next sub-command.
			basicView.BlitReset();

			GetNextToken();
		}

		// blit translate 320, 0;
		private void basicBlitTranslate()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			// Translation, scale, rotation and shear values are narrowed from double to float
			// rather than truncated, so blit rotate 22.5 keeps its fraction.
			float x = (float)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			float y = (float)value.Real;

			basicView.BlitTranslate( x, y );
		}

		// blit scale 2, 2;
		private void basicBlitScale()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			float x = (float)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			float y = (float)value.Real;

			basicView.BlitScale( x, y );
		}

		// blit rotate 180;
		private void basicBlitRotate()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			float angle = (float)value.Real;

			basicView.BlitRotate( angle );
		}

		// blit shear -45, 0;
		private void basicBlitShear()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			float horiz = (float)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			float vert = (float)value.Real;

			basicView.BlitShear( horiz, vert );
		}

		// blit bitmap 0;
		private void basicBlitBitmap()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			// The bitmap number is truncated to int and selected through BlitBitmap.
			int bitmap = (int)value.Real;

			basicView.BlitBitmap(bitmap);
		}

		// blit frustum 2, -30, 30, -60, 60, 0, 320 [window x, y, x1, y1];
		private void basicBlitFrustum()
		{
			GetNextToken();
			Value value;
			value = ExprReal(0);
			// The first argument is a bitmap number, followed by six comma-separated values: x, y,
			// angle, near, far and half field of view.
			int bitmap = (int)value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			// The position, direction, distances and half field of view keep full double precision.
			// Only the bitmap number and window are truncated.
			double worldX = value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			double worldY = value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			double worldA = value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			double near = value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			double far = value.Real;
			Match(Token.Comma);

			GetNextToken();
			value = ExprReal(0);
			double fovHalf = value.Real;

			// The window clause is optional; without it the seven-argument BlitFrustum overload is
			// used.
			if (currToken == Token.Window)
			{
				GetNextToken();
				value = ExprReal(0);
				int x = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int y = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int x1 = (int)value.Real;
				Match(Token.Comma);

				GetNextToken();
				value = ExprReal(0);
				int y1 = (int)value.Real;

				basicView.BlitFrustum(bitmap, worldX, worldY, worldA, near, far, fovHalf, x, y, x1, y1);
			}
			else
				basicView.BlitFrustum(bitmap, worldX, worldY, worldA, near, far, fovHalf);
		}

		// copper [command] [command...]
		// copper show;
		// copper set 160, $33FFEEFF;
		// copper fill $33ffeeff;
		// copper scroll down [$]160;
		// copper roll left 160;
		// copper clear;
		// copper hide;
		private void basicCopper()
		{
			// Same sub-command loop as basicStamp; show, hide and clear take no arguments and only
			// skip their keyword.
			bool found = false;

			while (true)
			{
				switch (currToken)
				{
					case Token.EOL:
					case Token.Colon:
						// Decent error handling, instructions need to be complete
						if (!found)
							throw new BasicException(BasicError.ValidModifierExpected);
						return;
					case Token.Show:
					{
						GetNextToken();
						basicView.CopperShow();
					}
					break;
					case Token.Hide:
					{
						GetNextToken();
						basicView.CopperHide();
					}
					break;
					case Token.Clear:
					{
						GetNextToken();
						basicView.CopperClear();
					}
					break;
					case Token.Fill:
					{
						GetNextToken();
						Value value;
						value = ExprReal(0);
						// Copper colours are read as uint so that 32-bit colour values fit.
						uint colour = (uint)value.Real;

						basicView.CopperFill(colour);
					}
					break;
					case Token.Set:
					{
						GetNextToken();

						Value value;
						value = ExprReal(0);
						// set pairs a line number with a colour: copper set 160, c calls
						// CopperSet(160, c) after truncating both values.
						int line = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						uint colour = (uint)value.Real;

						basicView.CopperSet(line, colour);
					}
					break;
					case Token.Roll :
						{
							GetNextToken();
							// direction starts as None, but every token other than the four
							// direction words throws, so None never reaches CopperRoll.
							ScrollDirection direction = ScrollDirection.None;
							switch (currToken)
							{
								case Token.Up :
									direction = ScrollDirection.Up;
									break;
								case Token.Down :
									direction = ScrollDirection.Down;
									break;
								case Token.Left :
									direction = ScrollDirection.Left;
									break;
								case Token.Right:
									direction = ScrollDirection.Right;
									break;
								default :
									throw new BasicException(BasicError.ValidModifierExpected);
							}

							// GetNextToken skips the direction word so that ExprReal reads the
							// count.
							GetNextToken();
							Value value;
							value = ExprReal(0);
							int count = (int)value.Real;

							basicView.CopperRoll( direction, count );
						}
						break;
					case Token.Scroll:
						{
							// Scroll parses exactly like roll; only the view method that receives
							// the direction and count differs.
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
							Value value;
							value = ExprReal(0);
							int count = (int)value.Real;

							basicView.CopperScroll(direction, count);
						}
						break;
					default :
						throw new BasicException( BasicError.ValidModifierExpected );
				}

				found = true;
			}
		}

		// apply filter "name" [, "params"]
		private void basicApply()
		{
			// The statement reads apply filter; the filter keyword is checked and skipped before
			// the name expression.
			Match(Token.Filter);

			GetNextToken();

			Value value;
			value = ExprString(0);
			string name = value.String;

			// The parameter string keeps this initial value when no comma follows the name, and
			// ApplyFilter receives it either way.
			string pars = "";

			if (currToken == Token.Comma)
			{
				GetNextToken();
				value = ExprString(0);
				pars = value.String;
			}

			basicView.ApplyFilter(name, pars);
		}

		// Tile map manipulations
		// tileset n [command] [comand...]
		public void basicTileSet()
		{
			// found plays the same role as in basicStamp, requiring at least one sub-command.
			bool found = false;

			Value value;
			value = ExprReal(0);
			// The set number is read and TileSet(set) is called before any sub-command is parsed,
			// so tileset 2 with nothing after it selects set 2 and then throws
			// ValidModifierExpected.
			int set = (int)value.Real;

			basicView.TileSet(set);

			// width and height live outside the loop but are only read inside the new sub-command
			// that assigns them.
			int width = 0;
			int height = 0;

			while (true)
			{
				switch (currToken)
				{
					case Token.EOL:
					case Token.Colon:
						// Decent error handling, instructions need to be complete
						if (!found)
							throw new BasicException(BasicError.ValidModifierExpected);
						return;
					case Token.New:
					{
						GetNextToken();
						value = ExprReal(0);
						width = (int)value.Real;
						Match(Token.Comma);

						GetNextToken();
						value = ExprReal(0);
						height = (int)value.Real;

						// An optional use bitmap n clause selects the three-argument TileSetNew;
						// use and bitmap are both checked and skipped.
						if (currToken == Token.Use)
						{
							GetNextToken();
							Match(Token.Bitmap);

							GetNextToken();
							value = ExprReal(0);
							int use = (int)value.Real;

							basicView.TileSetNew(width, height, use);
						}
						else
							basicView.TileSetNew( width, height );
					}
						break;
					case Token.Copy:
					{
						GetNextToken();
						// copy requires the tileset keyword before the number of the source set.
						Match(Token.TileSet);

						GetNextToken();
						value = ExprReal(0);
						int src = (int)value.Real;

						basicView.TileSetCopy( src );
					}
						break;
					case Token.Load :
						{
							GetNextToken();

							value = ExprString(0);
							// Load resolves the name with FindMedia, while save resolves it with
							// GetFullPath; each passes the resulting path to the view.
							string file = fileManager.FindMedia(value.String);

							basicView.TileSetLoad( file );
						}
						break;
					case Token.Save :
						{
							GetNextToken();

							value = ExprString(0);
							string file = fileManager.GetFullPath(value.String);

							basicView.TileSetSave( file );
						}
						break;
					case Token.Target:
						GetNextToken();
						// target takes no argument of its own and reuses the set number read at
						// the start of the statement.
						basicView.TargetTileSet(set);
						break;
					case Token.Map :
						GetNextToken();
						// map all maps everything in one call; otherwise Expr reads a value of
						// either type, and its type picks between a numeric character code and a
						// string of characters.
						if(currToken != Token.All)
						{
							value = Expr(0);
							if(value.Type == ValueType.Real)
							{
								int ch = (int)value.Real;
								// Without a range one code is mapped: map 65 to 3 calls
								// TileSetMapChar(65, 3, 1), while map 65, 26 to 3 passes 26 as the
								// range.
								int range = 1;

								// Range specifier:
								// map 0, 10 to 0
								if(currToken == Token.Comma)
								{
									GetNextToken();
									value = ExprReal(0);
									range = (int)value.Real;
								}

								Match(Token.To);

								GetNextToken();
								value = ExprReal(0);
								int tile = (int)value.Real;

								basicView.TileSetMapChar(ch, tile, range);
							}
							else if(value.Type == ValueType.String)
							{
								// The string form takes no range; the whole string goes to the
								// string overload of TileSetMapChar.
								string ch = value.String;

								Match(Token.To);

								GetNextToken();
								value = ExprReal(0);

								int tile = (int)value.Real;
								basicView.TileSetMapChar(ch, tile);
							}
						}
						else
						{
							GetNextToken();
							basicView.TileSetMapCharAll();
						}
						break;
					case Token.Free :
						// free takes no arguments and only skips its keyword before calling
						// TileSetFree.
						GetNextToken();
						basicView.TileSetFree();
						break;
					default:
						throw new BasicException( BasicError.ValidModifierExpected );
				}

				found = true;
			}
		}
	}
}
