using System;
using System.Text;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {

	/// <summary>Uses for display and editing of text.</summary>
	/// <seealso cref="BrivoZo.Liquid.View"/>
	public class TextView : View {
		protected Text text;

		protected int firstVisibleLine;
		protected int lastVisibleLine;
		protected bool showCursor;
		protected bool lastCursorState;

		public Text Text { get { return text; } }

		
		public TextView(Sandbox sandbox, int id) : base(sandbox, id) {}

		public override string Inspect() { return string.Format("TextView (Size: {0}x{1})", documentWidth, documentHeight); }

		public void Constructor(int width, int height, Text text) {
			if(text == null) { RaiseError(ErrorCode.NullObject, ""); return; }
			// Stored before Constructor, whose scroll bar setup reads the text.
			SetText(text);

			Constructor(width, height, text.MaxWidth, 0);
			UseDisplayList();

			SetBorderColor(     0xff000000);
			SetBackgroundColor( 0xff101010);

			showCursor =         false;
			acceptDoubleClick =  true;
			calcScrollBars();
			SubscribeEvent(text, "textChanged");
			SubscribeEvent(text, "textAllChanged");
			SubscribeEvent(text, "textCursorMoved");
			SubscribeEvent(text, "textViewCursorMoved");
			SubscribeEvent(text, "textAppended");
		}

		protected override void calcScrollBars() {
			viewWidth =               width;
			viewHeight =              height;
			if(hasHSB)       { viewHeight -= 17; }
			if(hasVSB)       { viewWidth -= 17;  }
			if(hasStatusBar) { viewHeight -= STATUSBAR;    }
			
			documentWidth =           text.MaxWidth + 2;
			hsbLeft =                 xOffset;
			hsbRight =                xOffset + viewWidth - 1;

			documentHeight =          text.SumHeight;
			vsbTop =                  yOffset;
			vsbBottom =               yOffset + viewHeight - 1;

			updateScrollBars();
		}

		/// <summary>
		/// Same height rules as calcScrollBars but ignores the vertical bar. Returns the last
		/// scroll pixel, never below viewHeight - 1, so callers' maxYOffset is never negative. Example:
		/// view 200, document 500 gives 499, and maxYOffset is 300.
		/// </summary>
		protected virtual int getVsbMax() {
			viewHeight = height;
			if(hasHSB) { viewHeight -= 17; }
			if(hasStatusBar) { viewHeight -= STATUSBAR;    }
			
			documentHeight = text.SumHeight;
			return Math.Max(viewHeight - 1, documentHeight - 1);
		}

		/// <summary>
		/// Scrolls just enough to bring the cursor cell into view, using the bounds from the last
		/// calcScrollBars. That is why the event handler recalculates both before and after.
		/// </summary>
		protected virtual void goToCursor() {
			int index = text.CursorIndex;   /* cursor index */
			int x = text.GetCellX(index);   /* left coord of cursor */
			int x2 = x + text.GetCellWidth(index) - 1;
			if(x < hsbLeft) {
				// Jumping left leaves 100 pixels of context before the cursor, clamped at 0.
				xOffset = Math.Max(x - 100, 0);
			}
			else if(x2 > hsbRight) {
				xOffset = hsbLeft + (x2 - hsbRight) + 2;
			}

			int y = text.GetCellY(index);   /* top coord of cursor */
			int y2 = y + text.GetCellHeight(index) - 1;
			if(y < vsbTop) {
				yOffset = y;
			}
			else if(y2 > vsbBottom) {
				// Bottom-aligns the cursor row: yOffset grows by the overshoot.
				yOffset = vsbTop + (y2 - vsbBottom);
			}
		}

		/// <summary>
		/// Turns a screen x into a view-local x by adding x-positions up the parent chain. An
		/// AppletKit parent contributes only its window's left edge (its position is its centre),
		/// and a Control is shifted left by Width times AnchorX.
		/// </summary>
		protected int mapScreenCoordsX(int mouseX, int offset = 0) {
			int screenX = GetAttribute("x-position").CastToInt();
			Object parent = GetParent();

			var window = parent as AppletKit;
			if(window != null) {
				int windowX = window.Window.GetAttribute("x-position").CastToInt() - window.Window.WindowWidth / 2;
				screenX += windowX;
			}
			else {
				while(parent != null) {
					var element = parent as GraphicElement;
					if(element != null) {
						int parentX = element.GetAttribute("x-position").CastToInt();
						var control = element as Control;
						if(control == null) { screenX += parentX; }
						else { screenX += parentX - (int)(control.Width * control.AnchorX); }
					}
					parent = parent.GetParent();
				}
			}
			return mouseX - (screenX + offset);
		}

		protected int mapScreenCoordsToIndex(int mouseX, int region, int offset = 0) {
			int lineNo = region - 1;

			int xWithAnchor = mapScreenCoordsX(mouseX, offset) + xOffset;
			xWithAnchor += (int)(width * anchorX);

			/* Find the glyphs that fit this region and adjacent x. */
			Text.Line line = text.GetLine(lineNo);
			int xCoord, startIndex, endIndex;
			xCoord = 0;
            int index = 0;
			startIndex = line.StartIndex;
			endIndex = line.EndIndex;
			// Walks cell widths from the line start and returns the cell under x. Past the last
			// cell, the loop ends with index equal to EndIndex.
			for(index = startIndex; index < endIndex; index++) {
				int width = text.GetCellWidth(index);
				if(xWithAnchor >= xCoord && xWithAnchor < xCoord + width) { return index; }
				xCoord += width;
			}

			/* The mouse is to the right of the line, the cell index lost its
			 * way during the for loop.  Restore it back to the line EndIndex.
			 */
			if(index > endIndex)
				index = endIndex;

			return index;
		}

		protected virtual void updateSelectionEnd() {
			int region = sandbox.MouseHoverRegion;
			// Region 0 means the mouse is over no line.
			if(region >= 1) {
				int index = mapScreenCoordsToIndex(Input.MouseXPosition, region);
				text.MoveCursorTo(true, index);
			}
		}

		protected virtual void updateStatusBar() {
			int index =        text.CursorIndex;
			int column =       text.GetCursorX() + 1;
			int row =          text.GetLineNumberAt(index) + 1;
			string insertText = text.InsertMode ? "INS" : "OVR";
			statusBar = string.Format("Lines: {0}  Col: {1:D3}  Row: {2:D5}  {3}", text.LineCount, column, row, insertText);
		}



		public void GoToTop() {
			yOffset = 0;
			calcScrollBars();
		}

		public void GoPageUp() {
			yOffset -= viewHeight;
			if(yOffset < 0) { yOffset = 0; }
			calcScrollBars();
		}

		public void GoUp() {
			// Scrolls by the first visible line's height; firstVisibleLine comes from the last
			// refreshDisplayList.
			yOffset -= text.GetLineHeight(Math.Max(firstVisibleLine - 1, 0));
			if(yOffset < 0) { yOffset = 0; }
			calcScrollBars();
		}

		public void GoDown() {
			yOffset += text.GetLineHeight(lastVisibleLine);
			// Clamped so the document's last pixel rests at the bottom of the view.
			int maxYOffset = getVsbMax() - viewHeight + 1;
			if(yOffset > maxYOffset) { yOffset = maxYOffset; }
			calcScrollBars();
		}

		public void GoPageDown() {
			yOffset += viewHeight;
			int maxYOffset = getVsbMax() - viewHeight + 1;
			if(yOffset > maxYOffset) { yOffset = maxYOffset; }
			calcScrollBars();
		}

		public void GoToBottom() {
			int maxYOffset = getVsbMax() - viewHeight + 1;
			yOffset = maxYOffset;
			calcScrollBars();
		}

		public void SetText(Text text) {
			if(text == null) { RaiseError(ErrorCode.NullObject, ""); return; }
			if(this.text != text) {
				sandbox.ObjectPool.Free(this.text);
				this.text = null;
				this.text = sandbox.ObjectPool.Copy(text) as Text;
			}
		}


		public override void onKeyDown(Object from, Object to, int key) {
			if(to == this) {
				bool shift = Input.ShiftKey;

				if(Input.ControlKey) {
					switch(key) {
						// Home and End with Control move to the start or end of the text;
						// Shift extends the selection.
						case (int)LiquidKey.Home: {
							text.MoveCursorToStart(shift);
						} break;

						case (int)LiquidKey.End: {
							text.MoveCursorToEnd(shift);
						} break;

						case 'c':          {   /* CTRL+C */
							text.Copy();
						} break;

						// With Control held, Shift turns 'c' into 'C', giving a separate clipboard
						// copy.
						case 'C': {   /* CTRL+SHIFT+C */
							text.CopyClipboard();
						} break;

						case 'a':      {   /* CTRL+A */
							text.SelectAll();
						} break;

						default:       { base.onKeyDown(from, to, key); } break;
					}
				}
				else {
					switch((LiquidKey)key) {
						case LiquidKey.Home:     { text.MoveCursorHome(shift); } break;
						case LiquidKey.End:      { text.MoveCursorEnd(shift); } break;
						case LiquidKey.PageUp:   { text.MoveCursorPageUp(viewHeight, shift); } break;
						case LiquidKey.PageDown: { text.MoveCursorPageDown(viewHeight, shift); } break;
						case LiquidKey.Left:     { text.MoveCursorLeft(shift); } break;
						case LiquidKey.Right:    { text.MoveCursorRight(shift); } break;
						case LiquidKey.Up:       { text.MoveCursorUp(shift); } break;
						case LiquidKey.Down:     { text.MoveCursorDown(shift); } break;
						default:                 { base.onKeyDown(from, to, key); } break;
					}
				}
			}
			else {
				base.onKeyDown(from, to, key);
			}
		}

		public override void onMouseDown(Object from, Object to, int region) {
			if(to == this) {
				if(region >= 1) {
					int index = mapScreenCoordsToIndex(Input.MouseXPosition, region);
					text.MoveCursorTo(index, true);
					text.Unselect();
					// Marks a drag in progress. While it is set and the mouse hovers the view,
					// interrupt keeps extending the selection.
					text.IsUserSelectingText = true;
					text.BroadcastEvent("textSelected", "");
				}
			}
			else {
				base.onMouseDown(from, to, region);
			}
		}

		public override void onMouseUp(Object from, Object to, int region) {
			if(to == this) {
				text.IsUserSelectingText = false;
				// A click without a drag leaves an empty selection, which is cleared here.
				if(text.SelectionStart == text.SelectionEnd)
					text.Unselect();
			}
			else {
				base.onMouseUp(from, to, region);
			}
		}

		public override void onDoubleClicked(Object from, Object to, int region) {
			if(to == this) {
				if(region >= 1) {
					int index = mapScreenCoordsToIndex(Input.MouseXPosition, region);
					int startIndex, endIndex;
					text.HighlightWord(index, out startIndex, out endIndex);
					// A word end past CellCount is ignored.
					if(endIndex <= text.CellCount) {
						text.MoveCursorTo(endIndex, true);
						text.Select(startIndex, endIndex);
						text.BroadcastEvent("textSelected", "");
					}
				}
			}
			else {
				base.onDoubleClicked(from, to, region);
			}
		}

		public override void onMouseWheel(Object from, Object to, int delta) {
			if(to == this) {
				// A fixed 200 pixels per wheel step, whatever the line height.
				yOffset -= delta * 10 * 20;
				if(yOffset < 0) { yOffset = 0; }
				calcScrollBars();
			}
			else {
				base.onMouseWheel(from, to, delta);
			}
		}

		protected override void interrupt(int deltaTime) {
			base.interrupt(deltaTime);

			if(showCursor) {
				// The cursor is on during the second half of each 1000-unit period of Clock/1000.
				// For example, 2,700,000 gives 700, which is on. A redraw happens only when the
				// state flips.
				bool curState = (Program.GameWindow.Focused && HasFocus) ? ((process.Clock / 1000) % 1000) >= 500 : false;
				if(curState != lastCursorState) {
					inSync = false;
					lastCursorState = curState;
				}
			}

			if(IsHover && text.IsUserSelectingText) {
				int region = sandbox.MouseHoverRegion;
				if(region >= 1) {
					// Dragging onto the first or last visible line auto-scrolls one line per tick.
					// Both fields hold region numbers (line + 1).
					if(region <= firstVisibleLine) {
						GoUp();
					}
					else if(region >= lastVisibleLine) {
						GoDown();
					}
				}
				updateSelectionEnd();
			}
			updateStatusBar();
		}

		protected override void eventHandler(Event evt) {
			base.eventHandler(evt);
			string type = evt.Type;

			// Bounds are recalculated before goToCursor so it sees the new document size, and
			// again after to apply the new offsets.
			if(type == "textAppended" || type == "textChanged" || type == "textAllChanged")       { calcScrollBars(); goToCursor(); calcScrollBars(); }
			else if (type == "textCursorMoved")        { calcScrollBars(); goToCursor(); calcScrollBars(); }
		}

		protected override void refreshDisplayList() {
			DisplayList dl = displayList;
			dl.Clear();

			/* Draw the lines of the visible text.
			 */
			StringBuilder sb = new StringBuilder();
			int cursorIndex = text.CursorIndex;
			int curLineNo       = text.GetLineNumberAt(cursorIndex);         /* line no that contains the cursor  */
			Text.Line curLine   = text.GetLine(curLineNo);       /* line object                       */

			int lineNo, y;
			lineNo = text.GetLineNumberUsingCoord(yOffset, out y);

			int x = -xOffset;
			// The returned y is negated to become the first line's draw position.
			y = -y;

			// Kept as region numbers (line + 1) to match the DepthLink ids used for hit testing.
			firstVisibleLine = lineNo + 1;
			while(lineNo < text.LineCount) {
				Text.Line line = text.GetLine(lineNo);
				int lineStartIndex = line.StartIndex;
				int lineEndIndex = line.EndIndex;

				/* If the text view is single-line, then center it vertically.
				 */
				if(!text.IsMultiLine)
					y = (height - line.Height) / 2;

				/* Draw the line background.
				 */
				int x1 = x;
				int y1 = y;
				int x2 = Math.Max(x + viewWidth - 1, x + documentWidth - 1);
				int y2 = y + line.Height - 1;
				int yBase = text.GetLineBaseline(lineNo);
				dl.DepthLink(thisId, lineNo + 1);

				if(lineNo == text.HighlightLine) {
					dl.Ink = 0xff00ffff;
					dl.RectangleFill(x1, y1, x2, y2);
				}
				else if(HasFocus && lineNo == curLineNo) {
					uint curInk = aBackgroundColor.CastToColor();
					dl.Ink = Color.WithAlpha(Color.Lighten(curInk, 1.0f), 1.0f);
					dl.RectangleFill(x1, y1, x2, y2);
				}
				else {
					dl.GhostRectangle(x1, y1, x2, y2);
				}

				/* Draw the glyphs of the cells.
				 * The line is composed of cells referenced by the text object.
				 */
				int index;
				for(index = lineStartIndex; index < lineEndIndex; ) {
					Image cellImage = text.GetCellImage(index);
					if(cellImage == null) {
						/* Cell has no image, proceed with batching the string. */
						Font cellFont = text.GetCellFont(index);
						uint cellInk = text.GetCellInk(index);

						/* Proceed until an image is found. */
						int indexFirst = index;
						// Consecutive cells with the same font and ink and no image are batched
						// into one Print.
						while(index < lineEndIndex && text.GetCellFont(index) == cellFont && text.GetCellInk(index) == cellInk && text.GetCellImage(index) == null) { index++; }
						int indexLast = index;

						int i = indexFirst;
						do {
							sb.Clear();
							int widthSum = 0;
							// Each Print holds at most 256 characters; the do-while repeats until
							// the run is consumed.
							for(; i < indexLast && sb.Length < 256; i++) {
								char cellChar = text.GetCellChar(i);
								if(cellFont.IsFixedWidth && text.GetCellIsCapitalized(i))
									cellChar = Char.ToUpper(cellChar);
								int cellWidth = text.GetCellWidth(i);
								sb.Append(cellChar);
								widthSum += cellWidth;
							}
							dl.SetFont(cellFont);
							dl.Ink = (lineNo == text.HighlightLine) ? 0xff000000 : cellInk;
							dl.Print(x + 1, y2 - yBase - cellFont.Height + 1, sb.ToString());
							x += widthSum;
						} while(i != indexLast);
					}
					else {
						/* Cell has an image, draw it. */
						index++;
						int cellImageWidth =  cellImage.Width;
						int pad = 4;
						dl.Ink = 0xffffffff;
						dl.Stamp(x + pad, y + pad, cellImage);         /* draw image */
						dl.Ink = 0xff000000;
						dl.Rectangle(x + pad, y + pad, x + pad + cellImageWidth, y2 - pad);
						// An image cell advances x by its width plus 4 pixels of padding on each
						// side.
						x += cellImageWidth + pad + 4;
					}
				}

				/* Draw the last character, which is the null delimiter
				 * or a hard break.
				 */
				if(index < text.CellCount && text.GetCellChar(index) != '\n') {
					char cellChar = text.GetCellChar(index);
					Font cellFont = text.GetCellFont(index);
					uint cellInk =  text.GetCellInk(index);
					dl.SetFont(cellFont);
					dl.Ink = cellInk;
					dl.Print(x + 1, y2 - yBase - cellFont.Height + 1, cellChar.ToString());
				}

				/* Highlight the selection of this text cell.
				 */
				if(text.IsTextSelected) {
					int selOffsetFirst = -1;
					int selOffsetLast = -1;
					int indexSelFirst = text.SelectionStart;
					int indexSelLast = text.SelectionEnd;
					// Selection bounds are cell indices. A line lying wholly inside gets 4 extra
					// pixels so the highlight runs past its last glyph.
					if(indexSelFirst < lineStartIndex && indexSelLast > lineEndIndex) {
						/* Entire line is covered. */
						selOffsetFirst = 0;
						selOffsetLast = line.Width + 4;
					}
					else {
						/* Search for the first and last offset. */
						if(indexSelFirst >= lineStartIndex && indexSelFirst <= lineEndIndex) {
							selOffsetFirst = 0;
							for(int j = lineStartIndex; j < indexSelFirst; j++) {
								selOffsetFirst += text.GetCellWidth(j);
							}
							selOffsetLast = line.Width;
							if(indexSelLast > lineEndIndex)
								selOffsetLast += 4;
						}
						if(indexSelLast >= lineStartIndex && indexSelLast <= lineEndIndex) {
							// When the selection starts and ends on this line, the start offset
							// from the block above is kept.
							selOffsetFirst = (selOffsetFirst == -1) ? 0 : selOffsetFirst;
							selOffsetLast = 0;
							for(int j = lineStartIndex; j < indexSelLast; j++)
								selOffsetLast += text.GetCellWidth(j);
						}
					}

					/* Draw the selection retangle if one was computed. */
					if(selOffsetFirst != -1 && selOffsetLast != -1) {
						dl.Ink = 0x80c46830;
						dl.RectangleFill(x1 + selOffsetFirst, y1, x1 + selOffsetLast, y2);
					}
				}

				/* Advance the the next row, or break out if it's single-line. */
				x = -xOffset;
				lineNo++;
				lastVisibleLine = lineNo;
				if(lineNo == text.LineCount) { break; }
				y += line.Height;
				if(y >= viewHeight || !text.IsMultiLine) { break; }
			}

			/* Draw an empty line if we didn't draw any lines. */
			if(y < viewHeight) {
				dl.DepthLink(thisId, lineNo);
				dl.GhostRectangle(x1, y, x2, y2);
			}

			/* Draw the cursor.
			 * Blink the cursor at 1Hz, cursor is on for half a second, off for half a second.
			 */
			if(showCursor) {
				bool curState = (Program.GameWindow.Focused && HasFocus) ? ((process.Clock / 1000) % 1000) >= 500 : false;
				if(curState) {
					int x1c = -xOffset + text.GetCellX(cursorIndex);
					int y1c = -yOffset + text.GetCellY(cursorIndex);

					/* If the text view is single-line, then center it vertically.
					 */
					if(!text.IsMultiLine) {
						Text.Line firstLine = text.Lines[0];
						y1c = (height - firstLine.Height) / 2;
					}

					/* Compute various cursor options.
					 */
					int xRadius = text.InsertMode ? 1 : text.GetCellWidth(cursorIndex) - 1;
					int yRadius = curLine.Height - 1;

					/* For a non-insert cursor, leave some more room on the next character.
					 */
					if(!text.InsertMode) {
						x1c += 1;
					}
	
					/* Render the cursor.
					 */
					dl.DepthLink(thisId, curLineNo + 1);
					dl.Ink = 0xe00080ff;
					dl.RectangleFill(x1c, y1c, x1c + xRadius, y1c + yRadius);
				}
			}
			
			dl.Compile();
		}

		protected override void shutdown() {
			sandbox.ObjectPool.Free(text);
			text = null;
			base.shutdown();
		}
	}
}
