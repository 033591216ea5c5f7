/*
 * Shows fixed-size tab headers in a strip along the top, with the pages below it and only the
 * active page shown. Add adopts a page, hides it and moves it under the strip. Activate and Remove
 * change which page is shown and broadcast tabActive, tabInactive, tabAdd or tabRemove with the
 * page's id. render draws the headers from x1 - xOffset, giving each header region 2i+1 and its
 * close X region 2i+2. When the headers overflow, it also draws scroll buttons as regions -1 and
 * -2. Pressing a header activates it, clicking an X only echoes tabClose, and holding a scroll
 * button sets scrollAction, which interrupt applies and clamps.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class TabControl : Control
	{
		/// <summary>
		/// Each header takes TAB_WIDTH+1 pixels across, counting its separator line.
		/// </summary>
		public const int TAB_WIDTH = 150;
		public const int TAB_HEIGHT = 25;
		public const int TAB_GAP = 0;

		protected List<TabPage> tabPages;
		protected TabPage activeTab;
		/// <summary>
		/// -1 when no tab is active.
		/// </summary>
		protected int activeTabIndex;

		/// <summary>
		/// How far the header strip is scrolled left, in pixels; interrupt keeps it between 0 and
		/// the overflow.
		/// </summary>
		protected int xOffset;

		/// <summary>
		/// 0 when idle, or -1 or -2 while a scroll button is held, matching those buttons' regions.
		/// </summary>
		protected int scrollAction;

		public List<TabPage> TabPages
		{
			get { return tabPages; }
		}

		public TabPage ActiveTab
		{
			get { return activeTab; }
		}

		public string ActiveTabCaption
		{
			get { return activeTab.Caption; }
		}

		public TabControl(Sandbox sandbox, int id)
			: base(sandbox, id)
		{

		}

		public override string Inspect()
		{
			return "TabControl";
		}

		public void Constructor(int width, int height)
		{
			base.Constructor(width, height);

			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFFF0F0F0);

			tabPages = new List<TabPage>();
			activeTab = null;
			activeTabIndex = -1;

			xOffset = 0;

			scrollAction = 0;

			RegisterEvent("tabActive");
			RegisterEvent("tabInactive");
			RegisterEvent("tabAdd");
			RegisterEvent("tabRemove");
		}

		/// <summary>
		/// Does nothing if the page is already active. Otherwise the old page is announced inactive
		/// and hidden before the new one is shown and announced active.
		/// </summary>
		public void Activate(TabPage tabPage)
		{
			if (activeTab != tabPage)
			{
				if (activeTab != null)
				{
					BroadcastEvent("tabInactive", "" + activeTab.ThisId);
					activeTab.Hide();
				}

				activeTab = tabPage;
				activeTabIndex = tabPages.IndexOf(tabPage);

				tabPage.Show();

				BroadcastEvent("tabActive", "" + activeTab.ThisId);
			}
		}

		public void Add(TabPage tabPage)
		{
			if (tabPage == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			// A page whose IsAdopted is set is rejected with InUse.
			if (tabPage.IsAdopted)
			{
				RaiseError(ErrorCode.InUse, "");
				return;
			}

			// This hold is released by the Free at the end of Remove.
			sandbox.ObjectPool.Copy(tabPage);

			tabPage.SetParent(this);
			tabPage.Hide();
			tabPage.HAlign(HorizontalAlignment.Left);
			tabPage.VAlign(VerticalAlignment.Top);
			// Pages sit one pixel below the header strip.
			tabPage.Move(0, TAB_HEIGHT + 1);

			tabPages.Add(tabPage);

			BroadcastEvent("tabAdd", "" + tabPage.ThisId);
		}

		/// <summary>
		/// Remove takes the page out of the list, so repeatedly removing element 0 empties it.
		/// </summary>
		public void Clear()
		{
			while (tabPages.Count != 0)
			{
				TabPage tabPage = tabPages[0];
				Remove(tabPage);
			}
		}

		/// <summary>
		/// Compares exact strings; LookupTabPage likewise returns the first page that matches.
		/// </summary>
		public bool Contains(string caption)
		{
			for (int i = 0; i < tabPages.Count; i++)
			{
				if (tabPages[i].Caption == caption) return true;
			}

			return false;
		}

		public TabPage LookupTabPage(string caption)
		{
			for (int i = 0; i < tabPages.Count; i++)
			{
				TabPage tabPage = tabPages[i];
				if (tabPage.Caption == caption) return tabPage;
			}

			return null;
		}

		public void RemoveActiveTab()
		{
			Remove(activeTab);
		}

		public void Remove(TabPage tabPage)
		{
			if (tabPage == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// If the removed page was active, the page that slides into its index takes over, or
			// the new last page if it was last. For example, removing index 2 of 3 picks index 1.
			if (activeTab == tabPage)
			{
				BroadcastEvent("tabInactive", "" + activeTab.ThisId);
			}

			int index = tabPages.IndexOf(tabPage);

			tabPage.Hide();
			tabPages.Remove(tabPage);

			BroadcastEvent("tabRemove", "" + tabPage.ThisId);

			int size = tabPages.Count;
			if (size == 0)
			{
				activeTab = null;
				activeTabIndex = -1;
			}
			else if (activeTab == tabPage)
			{
				if (index < size)
				{
					activeTab = tabPages[index];
					activeTabIndex = index;
				}
				else
				{
					activeTab = tabPages[size - 1];
					activeTabIndex = tabPages.IndexOf(activeTab);
				}
				activeTab.Show();

				BroadcastEvent("tabActive", "" + activeTab.ThisId);
			}

			// Releases the hold taken in Add.
			sandbox.ObjectPool.Free(tabPage);
			tabPage = null;
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);

			for (int i = 0; i < tabPages.Count; i++)
			{
				// Each page gets the control's height minus the header strip.
				tabPages[i].Resize(width, height - TAB_HEIGHT);
			}
		}

		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region > 0)
				{
					// Regions 1 and 2 map to tab 0, and 3 and 4 to tab 1. Odd regions are headers
					// and even regions are close buttons, and only a header press activates.
					int index = (region - 1) / 2;
					if (index >= 0 && index < tabPages.Count)
					{
						TabPage tabPage = tabPages[index];
						if (Util.IsOdd(region))
						{
							Activate(tabPage);
						}
					}
				}
				else if(region<0)
				{
					// Negative regions are the scroll buttons; the action lasts until mouse up
					// clears it.
					scrollAction = region;
				}
			}
			else
			{
				base.onMouseDown(from, to, region);
			}
		}

		public override void onMouseUp(Object from, Object to, int region)
		{
			if(to==this)
			{
				scrollAction = 0;
			}
			else
			{
				base.onMouseUp(from, to, region);
			}
		}

		/// <summary>
		/// Clicking a close X only echoes tabClose; the page stays in the list.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region > 0)
				{
					int index = (region - 1) / 2;
					if (index >= 0 && index < tabPages.Count)
					{
						TabPage tabPage = tabPages[index];
						if (!Util.IsOdd(region))
						{
							EchoMessage("tabClose", "" + tabPage.ThisId);
						}
					}
				}
			}
			else
			{
				base.onClicked(from, to, region);
			}
		}

		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			// While a button is held, each interrupt scrolls 8 pixels.
			if (scrollAction == -1)
			{
				xOffset -= 8;
			}
			else if(scrollAction == -2)
			{
				xOffset += 8;
			}

			// The limit is the total header width minus the strip left after the two 28-pixel
			// buttons. For example, width 400 with 4 tabs gives 604 - 343 = 261.
			int maxXOffset = Math.Max((TAB_WIDTH + 1) * tabPages.Count - (width - (TAB_GAP+28+28) - 1), 0);
			if(xOffset<0)
			{
				xOffset = 0;
			}
			else if(xOffset>maxXOffset)
			{
				xOffset = maxXOffset;
			}
		}

		protected override void render(Ortho gl)
		{
			base.render(gl);

			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
			gl.SetFont(font);

			// If the headers fit within width-1, no buttons are needed. Otherwise the 56 pixels on
			// the right hold the buttons and the clip stops short of them.
			if ((TAB_WIDTH + 1) * tabPages.Count < width - 1)
			{
				// clip out the tabs
				gl.ClipBegin(x1, y1, x2, y1 + TAB_HEIGHT, 0xFFC0C0C0, thisId, 0);
			}
			else
			{
				// draw the in place area
				gl.Ink = 0xFFFFFFFF;
				gl.RectangleFill(x2 - 56, y1, x2, y1 + TAB_HEIGHT - 1);

				Image image = sandbox.GetResourceImage("left");
				gl.Ink = (IsHoverOnly && GetHoverRegion == -1) ? Sprockets.Color.Negative(Sprockets.Color.Plasma) : 0xFF000000;
				gl.Stamp(x2 - 56 + 4, y1 + 2, image, false);
				// Each GhostRectangle follows a DepthLink naming the region that area reports: -1
				// for left, -2 for right.
				gl.DepthLink(thisId, -1);
				gl.GhostRectangle(x2 - 56, y1 + 1, x2 - 56 + 28 - 1, y1 + TAB_HEIGHT - 1);

				image = sandbox.GetResourceImage("right");
				gl.Ink = (IsHoverOnly && GetHoverRegion == -2) ? Sprockets.Color.Negative(Sprockets.Color.Plasma) : 0xFF000000;
				gl.Stamp(x2 - 56 + 28 + 4, y1 + 2, image, false);

				gl.DepthLink(thisId, -2);
				gl.GhostRectangle(x2 - 56 + 28, y1 + 1, x2 - 56 + 28 + 28 - 1, y1 + TAB_HEIGHT - 1);

				gl.Ink = 0xFF000000;
				gl.Line(x2 - 56 - 1, y1 + 1, x2 - 56 - 1, y1 + TAB_HEIGHT - 1);

				// clip out the tabs
				gl.ClipBegin(x1, y1, x2 - 56 - 1 - 1, y1 + TAB_HEIGHT, 0xFFC0C0C0, thisId, 0);
			}

			int tabX = x1 - xOffset;

			for (int i = 0; i < tabPages.Count; i++)
			{
				TabPage tabPage = tabPages[i];

				// The header is region 2i+1 and its close X is 2i+2, the numbering the mouse
				// handlers reverse.
				int region = i * 2 + 1;

				gl.DepthLink(thisId, region);
				// Refreshes the page's tab colour just before GetTabColor reads it.
				tabPage.SyncColors();

				uint tabColor = tabPage.GetTabColor();
				// Hovering over either the header or its X lightens the header by 0.25.
				if(IsHoverOnly)
				{
					if(GetHoverRegion == region || GetHoverRegion == region + 1)
					{
						tabColor = Sprockets.Color.Lighten(tabColor, 0.25f);
					}
				}
				gl.Ink = tabColor;
				gl.RectangleFill(tabX, y1, tabX + TAB_WIDTH - 1, y1 + TAB_HEIGHT - 1);

				gl.Ink = Sprockets.Color.Lighten(tabColor, 0.25f);
				gl.Line(tabX, y1, tabX + TAB_WIDTH - 1, y1);
				gl.Ink = 0xFF000000;
				gl.Line(tabX, y1 + TAB_HEIGHT, tabX + TAB_WIDTH - 1, y1 + TAB_HEIGHT);
				gl.Line(tabX+TAB_WIDTH, y1, tabX+TAB_WIDTH, y1+TAB_HEIGHT-1);

				string text = tabPage.Caption;
				// Unsaved pages get a leading asterisk, and the text is trimmed to leave 24 pixels
				// for the X.
				if (!tabPage.IsSaved) text = "*" + text;
				text = font.TrimEnd(text, TAB_WIDTH - 24);
				gl.Ink = 0xFF000000;
				// Black text is printed one pixel down and to the right, then white text on top,
				// giving a shadow.
				gl.Print(tabX + 4 + 1, y1 + TAB_HEIGHT / 2 + 1, text, HorizontalAlignment.Left, VerticalAlignment.Center);
				gl.Ink = 0xFFFFFFFF;
				gl.Print(tabX + 4, y1 + TAB_HEIGHT / 2, text, HorizontalAlignment.Left, VerticalAlignment.Center);

				// close button
				gl.Ink = (IsHoverOnly && GetHoverRegion == region + 1) ? 0xFFFFFFFF : 0xFF000000;
				gl.Print(tabX + TAB_WIDTH - (2 + 4), y1 + TAB_HEIGHT / 2, "X", HorizontalAlignment.Right, VerticalAlignment.Center);

				gl.DepthLink(thisId, region + 1);
				// The X's hit area lies just left of the header's right edge, over the printed X.
				gl.GhostRectangle(tabX + TAB_WIDTH - (2 + 4 + 8), y1 + 1, tabX + TAB_WIDTH - (2 + 4), y1 + TAB_HEIGHT - 1);

				// Each tab advances 1 pixel past its width to make room for the separator line
				// drawn at tabX + TAB_WIDTH.
				tabX += (TAB_WIDTH + 1);
			}

			// Closes the clip opened in whichever branch ran.
			gl.ClipEnd();
		}

		protected override void dispose()
		{
			// Removes every page first, so each one is freed.
			Clear();

			base.dispose();
		}

		protected override void shutdown()
		{
			tabPages = null;

			base.shutdown();
		}
	}
}
