/*
 * Holds a scrollable list of captioned items and turns mouse input on them into item events.
 * Adding, inserting or removing an item gives it a numeric id: ids count up from 1, and removed
 * ids go on a stack for reuse. Each draw stores a region number on every visible item. The mouse
 * handlers look up that region to find the item, then broadcast listViewSelected, listViewClicked
 * or listViewDoubleClicked with the item's id. Item count, font height, caption widths and the
 * icon flag set the document size used for scrolling.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {

	/// <summary>Represent a list of selections.</summary>
	/// <seealso cref="BrivoZo.Liquid.View"/>
	public class ListView : View {
		/// <summary>
		/// One row of the list. Region is 0 unless the row was visible in the last draw; then it
		/// holds the row's index plus 1.
		/// </summary>
		public class ListItem {
			private int          itemId;
			private int          icon;
			private string       caption;
			private int          region;

			public int ItemId { get { return itemId; } set { itemId = value; } }
			public int Icon   { get { return icon;   } set { icon   = value; } }
			public string Caption { get { return caption; } set { caption = value; } }
			public int Region { get { return region; } set { region = value; } }
		}

		/// <summary>
		/// Added above and below each row, and on both sides of each caption.
		/// </summary>
		public const int PAD = 8;   /* Padding between items    */

		protected int             uniqueId;
		/// <summary>
		/// Ids released by Remove. They are reused before uniqueId grows.
		/// </summary>
		protected Stack<int>      freeIds;

		protected List<ListItem>  listItems;
		protected ListItem        selected;
		/// <summary>
		/// When set, Add, Insert and Remove recompute the scroll bars straight away.
		/// </summary>
		protected bool            calc;
		protected bool            showIcons;
		
		protected int       fontWidthInPixels;
		protected int       fontHeightInPixels;

		public List<ListItem> ListItems { get { return listItems; } }
		public ListItem      Selected    { get { return selected;  } }

		
		public ListView(Sandbox sandbox, int id) : base(sandbox, id) {}

		public override string Inspect() { return String.Format("ListView (Size: {0}x{1})", documentWidth, documentHeight); }


		/* Constructor(width, height)
		 * Construct a ListView.
		 */
		public void Constructor(int width, int height) {
			Constructor(width, height, 0, 0);
			UseDisplayList();

			// Must exist before Clear, because Clear empties this stack.
			freeIds = new Stack<int>();
			Clear();

			calc =               true;
			showIcons =          false;

			Font font =          sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			fontWidthInPixels =  font.GetWidth('H');
			// Row height without padding; each row takes this plus PAD.
			fontHeightInPixels = font.Ascender + font.Descender;
			SetFont(font);

			SetForegroundColor(0xff000000);

			acceptDoubleClick =  true;
			RegisterEvent("listViewSelected");
			RegisterEvent("listViewClicked");
			RegisterEvent("listViewDoubleClicked");
		}

		
		/// <summary>
		/// Reserves 17 pixels for each visible scroll bar and STATUSBAR for the status line, then
		/// derives the scroll ranges from xOffset and the vertical offset yOffset.
		/// </summary>
		protected override void calcScrollBars() {
			viewWidth =               width;
			viewHeight =              height;
			if(hasHSB)       { viewHeight -= 17; }
			if(hasVSB)       { viewWidth -= 17; }
			if(hasStatusBar) { viewHeight -= STATUSBAR;   }
			
			// Document size comes from the items, so any change to items, icons or font needs this
			// method run again.
			documentWidth =           GetWidth();
			hsbLeft =                 xOffset;
			hsbRight =                xOffset + viewWidth - 1;

			documentHeight =          GetHeight();
			vsbTop =                  yOffset;
			vsbBottom =               yOffset + viewHeight - 1;

			updateScrollBars();
		}

		/// <summary>
		/// For example, a font height of 18 with 3 items gives (18 + 8) * 3 = 78 pixels.
		/// </summary>
		public virtual int GetHeight() {
			if(listItems == null) { return 0; }
			return (fontHeightInPixels + PAD) * listItems.Count;
		}

		/// <summary>
		/// Widest row in pixels. With icons shown, a 100-pixel caption gives 8 + 24 + 100 + 8 =
		/// 140.
		/// </summary>
		public virtual int GetWidth() {
			if(listItems == null) { return 0; }

			int maxWidth = 0;
			int iconW = showIcons ? 24 : 0;

			foreach(ListItem item in listItems) {
				string caption = item.Caption;
				int captionPxW = fontCopy.GetWidth(caption);
				int w = PAD + iconW + captionPxW + PAD;
				if(w > maxWidth) { maxWidth = w; }
			}
			return maxWidth;
		}

		/// <summary>
		/// The counter is pre-incremented from 0, so fresh ids start at 1 and 0 never names an
		/// item. Freed ids come back last-in, first-out.
		/// </summary>
		protected int getNextUniqueId() {
			if(freeIds.Count == 0) { return ++uniqueId; }
			else { return freeIds.Pop(); }
		}

		private int add(ListItem listItem) {
			int itemId = getNextUniqueId();
			listItem.ItemId = itemId;
			listItems.Add(listItem);
			
			if(calc) { calcScrollBars(); }
			return itemId;
		}

		public int Add(string caption) {
			ListItem item = new ListItem() { Icon = -1, Caption = caption };
			return add(item);
		}

		public int Add(int icon, string caption) {
			ListItem item = new ListItem() { Icon = icon, Caption = caption };
			return add(item);
		}

		/// <summary>
		/// Resets the id counter and free ids, so ids handed out before may be issued again.
		/// </summary>
		public void Clear() {
			uniqueId = 0;
			freeIds.Clear();
			listItems = new List<ListItem>();
			selected = null;
			calcScrollBars();
		}

		/// <summary>
		/// Region 0 matches every row not drawn last time; the mouse handlers check for 0 before
		/// calling this.
		/// </summary>
		protected ListItem findRegion(int region) {
			for(int i = 0; i < listItems.Count; i++) {
				ListItem item = listItems[i];
				if(item.Region == region) { return item; }
			}
			return null;
		}

		public ListItem FindUsing(int itemId) {
			for(int i = 0; i < listItems.Count; i++) {
				ListItem item = listItems[i];
				if(item.ItemId == itemId) { return item; }
			}
			return null;
		}

		public int GetIndex(int itemId) {
			for(int i = 0; i < listItems.Count; i++) {
				if(listItems[i].ItemId == itemId) { return i; }
			}
			return -1;
		}
		
		/// <summary>
		/// Returns 0 when nothing is selected, which no item id can equal.
		/// </summary>
		public int GetSelected() {
			for(int i = 0; i < listItems.Count; i++) {
				ListItem item = listItems[i];
				if(item == selected) { return item.ItemId; }
			}
			return 0;
		}

		public void HideIcons() {
			showIcons = false;
			calcScrollBars();
		}

		/// <summary>
		/// Puts the new item in front of the item named by itemId, which moves that item and all
		/// later ones down one place. If the id is unknown, it raises ItemNotFound and returns 0.
		/// </summary>
		private int insert(int itemId, ListItem listItem) {
			int index = GetIndex(itemId);
			if(index == -1) {
				RaiseError(ErrorCode.ItemNotFound, itemId.ToString());
				return 0;
			}

			int newItemId = getNextUniqueId();
			listItem.ItemId = newItemId;
			listItems.Insert(index, listItem);

			if(calc) { calcScrollBars(); }
			return newItemId;
		}

		public int Insert(int itemId, string caption) {
			ListItem item = new ListItem() { Icon = -1, Caption = caption };
			return insert(itemId, item);
		}

		public int Insert(int itemId, int icon, string caption) {
			ListItem item = new ListItem() { Icon = icon, Caption = caption };
			return insert(itemId, item);
		}

		public void Remove(int itemId) {
			int index = GetIndex(itemId);
			if(index == -1) { RaiseError(ErrorCode.ItemNotFound, ""); return; }

			ListItem item = listItems[index];
			listItems.RemoveAt(index);
			// The id becomes free and the next Add or Insert reuses it.
			freeIds.Push(itemId);
			if(selected == item) {
				selected = null;
				// An empty argument tells listeners that the selection was cleared.
				BroadcastEvent("listViewSelected", "");
			}

			if(calc) { calcScrollBars(); }
		}

		public void ShowIcons() {
			showIcons = true;
			calcScrollBars();
		}

		public override void onMouseDown(Object from, Object to, int region) {
			if(to == this) {
				if(region != 0) {
					ListItem item = findRegion(region);
					if(item != null) {
						selected = item;
						BroadcastEvent("listViewSelected", item.ItemId.ToString());
					}
				}
				// Clears inSync whether or not a row was hit.
				inSync = false;
			}
			else {
				base.onMouseDown(from, to, region);
			}
		}

		public override void onClicked(Object from, Object to, int region) {
			if(to == this) {
				if(region != 0) {
					ListItem item = findRegion(region);
					if(item != null) {
						BroadcastEvent("listViewClicked", item.ItemId.ToString());
					}
				}
				inSync = false;
			}
			else {
				base.onClicked(from, to, region);
			}
		}

		public override void onDoubleClicked(Object from, Object to, int region) {
			if(to == this) {
				if (region != 0) {
					ListItem item = findRegion(region);
					if(item != null) {
						BroadcastEvent("listViewDoubleClicked", item.ItemId.ToString());
					}
				}
				inSync = false;
			}
			else {
				base.onDoubleClicked(from, to, region);
			}
		}

		public override void onMouseWheel(Object from, Object to, int delta) {
			if(to == this) {
				// Each wheel step scrolls five text rows. For example, delta 1 with a font height
				// of 18 moves up 90 pixels. Only the lower bound is clamped here.
				yOffset -= delta * 5 * fontHeightInPixels;
				if(yOffset < 0) { yOffset = 0; }
				calcScrollBars();
			}
			else {
				base.onMouseWheel(from, to, delta);
			}
		}

		protected override void refreshDisplayList() {
			DisplayList dl = displayList;
			dl.Clear();

			// Clears every item's region first, so rows scrolled out of view can no longer be hit.
			resetRegions();
			dl.SetFont(fontCopy);
			dl.SetTileSet(sandbox.GetResourceTileSet("Icons"));
			uint ink = GetAttribute("foreground-color").CastToColor();
			
			/* Draw the items. */
            int x = -xOffset;
			int y = -yOffset;
			if(y >= viewHeight) { return; }
			int w = Math.Max(viewWidth, documentWidth);

            int index = 0;
            for(; index < listItems.Count; index++) {
				// Skips rows from the top: y grows by one row height per item until a row's bottom
				// edge reaches y1. Drawing starts at that item.
				if(y + PAD / 2 + fontHeightInPixels - 1 + PAD / 2 >= y1) { break; }
				y += fontHeightInPixels + PAD;
			}

			for(; index < listItems.Count; index++) {
				ListItem item = listItems[index];
				int x1 = x;
				int y1 = y + PAD / 2;
				int x2 = x + w - 1;
				int y2 = y + PAD / 2 + fontHeightInPixels - 1;
				string caption = item.Caption;

				if(selected == item) {
					dl.Ink = 0x55c46830;
					dl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
				}

				int descender = fontCopy.Descender;
				int captionBase = y + descender + 1;
				dl.Ink = ink;

				if(showIcons == false) {
					dl.Print(x1 + PAD, captionBase + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}
				else {
					int icon = item.Icon;
					if(icon != -1) {
						// Icons sit in the 24-pixel column that GetWidth reserves when showIcons
						// is set.
						dl.Tile(x1, captionBase - 12, icon);
					}
					dl.Print(x1 + PAD + 24, captionBase + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}

				// Region index + 1 is linked to this view and stored on the item, so a mouse
				// event's region leads back to it. Adding 1 keeps 0 for "no row".
				dl.DepthLink(thisId, index + 1);
				dl.GhostRectangle(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
				item.Region = index + 1;

				y += fontHeightInPixels + PAD;
				// Stops once the next row would start below the visible area.
				if(y >= viewHeight) { break; }
			}

			dl.Compile();
		}

		private void resetRegions() {
			for(int i = 0; i < listItems.Count; i++) {
				listItems[i].Region = 0;
			}
		}

		protected override void render(Ortho gl) {
			base.render(gl);
			// Draws directly only for the RealTime component, using the same layout as
			// refreshDisplayList.
			if(renderComponent != RenderComponent.RealTime) { return; }

			resetRegions();
			gl.SetFont(fontCopy);
			gl.SetTileSet(sandbox.GetResourceTileSet("Icons"));
			uint ink = GetAttribute("foreground-color").CastToColor();
			
			/* Draw the items. */
            int x = -xOffset;
			int y = -yOffset;
			if(y >= viewHeight) { return; }
			int w = Math.Max(viewWidth, documentWidth);

            int index = 0;
            for(; index < listItems.Count; index++) {
				if(y + PAD / 2 + fontHeightInPixels - 1 + PAD / 2 >= y1) { break; }
				y += fontHeightInPixels + PAD;
			}

			for(; index < listItems.Count; index++) {
				ListItem item = listItems[index];
				int x1 = x;
				int y1 = y + PAD / 2;
				int x2 = x + w - 1;
				int y2 = y + PAD / 2 + fontHeightInPixels - 1;
				string caption = item.Caption;

				if(selected == item) {
					gl.Ink = 0x55c46830;
					gl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
				}

				int descender = fontCopy.Descender;
				int captionBase = y + descender + 1;
				gl.Ink = ink;
				
				if(showIcons == false) {
					gl.Print(x1 + PAD, captionBase + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}
				else {
					int icon = item.Icon;
					if(icon != -1) {
						gl.Tile(x1, captionBase - 12, icon);
					}
					gl.Print(x1 + PAD + 24, captionBase + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}

				gl.DepthLink(thisId, index + 1);
				gl.GhostRectangle(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
				item.Region = index + 1;

				y += fontHeightInPixels + PAD;
				if(y >= viewHeight) { break; }
			}
		}

		/// <summary>
		/// Releases the list and selection before the base teardown.
		/// </summary>
		protected override void shutdown() {
			freeIds =    null;
			listItems =  null;
			selected =   null;
			base.shutdown();
		}
	}
}
