#region Using Statements

// .NET namespaces

// .NET Framework namespaces

// Third-party namespaces
using System;
using System.Collections.Generic;
using BrivoZo;
using BrivoZo.Exec;

// Core Engine namespaces
using BrivoZo.Sprockets;
using Input = BrivoZo.Sprockets.Input;
using static BrivoZo.Program;

// Liquid Framework namespaces

#endregion

namespace BrivoZo.Liquid {
	// Note: Constants must have 'Type' and 'Value' attribute set
	public class MenuBar : GraphicElement {
		/// <summary>
		/// Drawn as the bar's fill by render.
		/// </summary>
		public const uint BACKGROUND_COLOR = 0xFFFFFFFF;
		/// <summary>
		/// The bar's height, drawn whatever Program.MenuBarHeight says (the boot leaves that 0 so
		/// the BASIC screen keeps its place); what lies below an app's or a window's bar counts it.
		/// </summary>
		public const int HEIGHT = 32;

		protected const int GAP = 4;

		public bool
			IsBackdrop {
			// Any process that isn't an AppKit counts as a backdrop, so its bar gets no flip
			// buttons in Constructor.
			get {
				var appKit = process as AppKit;
				return appKit?.IsBackdrop ?? true;
			}
		}

		public bool
			IsAppletMenuBar {
			// When true, Constructor leaves out the Close button and the separator before it.
			get { return process is AppletKit; }
		}

		public bool
			IsWidgetMenuBar {
			// When true, renderMenus draws the first caption in the regular style instead of bold.
			get { return process is WidgetHost; }
		}

		public bool
			Active {
			get { return active; }
			// The right toolbar's items follow the flag; the null checks cover Dashboard bars,
			// which have no toolbar. While false, renderMenus draws captions only, mouse presses
			// on captions do nothing, and onClicked hands toolbar clicks to the base class.
			set {
				active = value;
				if (active) {
					rightToolBar?.EnableAll();
				}
				else {
					rightToolBar?.DisableAll();
				}
			}
		}

		public bool
			Draggable {
			get { return draggable; }
			set {
				draggable = value;
			}
		}

		public List<Menu>
			Menus {
			get { return menus; }
		}

		/// <summary>
		/// subMenu is the 1-based index of the open menu and currOption that of the caption under
		/// the pointer, 0 meaning none for both; state turns true on a press while a menu is open,
		/// so the release that follows closes it.
		/// </summary>
		protected bool
			active,
			draggable,
			state;

		protected int
			currOption,
			subMenu;

		/// <summary>
		/// Focus holder saved when a menu opens and handed back when it closes.
		/// </summary>
		protected Object
			lostFocus;

		protected List<Menu>
			menus;

		protected ToolBar
			rightToolBar;

		public MenuBar(Sandbox sandbox, int id)
			: base(sandbox, id) { }

		public override string Inspect() {
			return "MenuBar";
		}

		/// <summary>
		/// Must run before the bar is used, since menus is created here; the toolbar is built for
		/// every process except Dashboard.
		/// </summary>
		public void Constructor() {
			base.Constructor();
			acceptDoubleClick = true;
			active = true;
			draggable = true;
			state = false;
			currOption = 0;
			subMenu = 0;
			lostFocus = null;
			menus = new List<Menu>();

			if (!(process is Dashboard)) {
				// The button ids 101 to 103 added below are the cases onClicked switches on;
				// moving to ScreenWidth - 1 pins the right-aligned bar to the right edge.
				rightToolBar = sandbox.ObjectFactory
					.NewToolBar(0, ToolBarHeight, HorizontalAlignment.Right, thisId);
				rightToolBar.Show();
				rightToolBar.Move(ScreenWidth - 1, 0);
				if (!IsBackdrop) {
					rightToolBar.AddSeparator();
					rightToolBar.AddButton("FlipToBack", 101,
						"Flip To Back");
					rightToolBar.AddButton("FlipToFront", 102,
						"Flip To Front");
				}
				if (!IsAppletMenuBar) {
					rightToolBar.AddSeparator();
					rightToolBar.AddButton("Close", 103, "Close");
				}
			}

			// Must be on top of all screens
			Priority = int.MaxValue - 1;
		}

		/// <summary>
		/// Frees every menu the bar holds and empties the list; shutdown is its only caller.
		/// </summary>
		private void clearMenus() {
			foreach (Menu menu in menus) {
				sandbox.ObjectPool.Free(menu);
			}
			menus.Clear();
		}

		/// <summary>
		/// Resets selection so an open or hovered index can't point at a shifted menu. The Copy is
		/// balanced by the Free in RemoveMenu and clearMenus. Adding the same menu twice lists and
		/// subscribes it twice, and RemoveMenu takes out one entry per call.
		/// </summary>
		public void AddMenu(Menu menu) {
			state = false;
			currOption = 0;
			subMenu = 0;
			sandbox.ObjectPool.Copy(menu);
			menus.Add(menu);
			SubscribeEvent(menu, "menuHide");
		}

		public bool Contains(Menu menu) {
			return menus.Contains(menu);
		}

		/// <summary>
		/// Zero-based, unlike subMenu and currOption; out of range raises IllegalQuantity and
		/// returns null, e.g. index 2 with two menus.
		/// </summary>
		public Menu GetMenu(int index) {
			if (index < 0 || index >= menus.Count) {
				RaiseError(ErrorCode.IllegalQuantity, "");
				return null;
			}
			return menus[index];
		}

		/// <summary>
		/// Only creates the menu; it appears on the bar once passed to AddMenu.
		/// </summary>
		public Menu NewMenu(string caption) {
			return sandbox.ObjectFactory.NewMenu(caption, thisId);
		}

		/// <summary>
		/// A menu not on the bar is ignored without error.
		/// </summary>
		public void RemoveMenu(Menu menu) {
			if (menus.Contains(menu)) {
				state = false;
				currOption = 0;
				subMenu = 0;
				menus.Remove(menu);
				UnsubscribeEvent(menu, "menuHide");
				sandbox.ObjectPool.Free(menu);
			}
		}

		/// <summary>
		/// Changes only the first, bold caption; an empty bar is left alone.
		/// </summary>
		public void Rename(string caption) {
			if (menus.Count > 0) {
				menus[0].Caption = caption;
			}
		}

		/// <summary>
		/// A nonzero region is a caption id linked in renderMenus, region 0 the bare bar. The first
		/// press over a hovered caption opens its menu and takes focus; a press while a menu is
		/// open only arms state. On the bare bar a drag starts if the bar is draggable or, outside
		/// Dashboard, Control is held; the Screen handles dragDown.
		/// </summary>
		public override void onMouseDown(Object from, Object to, int region) {
			if (to == this) {
				if (region != 0) {
					if (active) {
						if (subMenu == 0) {
							if (currOption > 0) {
								if (sandbox.Focus != this) {
									lostFocus = sandbox.Focus;
									sandbox.Focus = this;
								}
								subMenu = currOption;
								state = false;
							}
						}
						else {
							state = true;
						}
					}
				}
				else {
					if (draggable || (Input.ControlKey && !(process is Dashboard))) {
						EchoMessage("dragDown", "");
					}
				}
			}
			else {
				base.onMouseDown(from, to, region);
			}
		}

		/// <summary>
		/// The release after the opening press finds state false and leaves the menu open; the
		/// release after a second press closes it and restores focus. Region 0 always echoes
		/// dragUp, which the Screen ignores unless it is moving.
		/// </summary>
		public override void onMouseUp(Object from, Object to, int region) {
			if (to == this) {
				if (region != 0) {
					if (active) {
						if (subMenu != 0) {
							if (state) {
								sandbox.Focus = lostFocus;
								subMenu = 0;
								state = false;
							}
						}
					}
				}
				else {
					EchoMessage("dragUp", "");
				}
			}
			else {
				base.onMouseUp(from, to, region);
			}
		}

		/// <summary>
		/// Regions are the toolbar button ids from Constructor; the flips go to the Screen by echo,
		/// Close goes to the owning process.
		/// </summary>
		public override void onClicked(Object from, Object to, int region) {
			if (to == rightToolBar && active) {
				switch (region) {
					case 101:
						EchoMessage("flipToBack", "");
						break;
					case 102:
						EchoMessage("flipToFront", "");
						break;
					case 103:
						process.SendMessage(process, "processCloseRequest", "");
						break;
				}
			}
			else {
				base.onClicked(from, to, region);
			}
		}

		/// <summary>
		/// Double-clicking the bare part of a draggable AppKit bar toggles its screen between
		/// ceiling and floor through Bounce.
		/// </summary>
		public override void onDoubleClicked(Object from, Object to, int region) {
			if (to == this) {
				if (region == 0) {
					if (draggable) {
						AppKit appKit = process as AppKit;
						if (appKit != null) {
							appKit.Screen.Bounce();
						}
					}
				}
			}
			else {
				base.onDoubleClicked(from, to, region);
			}
		}

		/// <summary>
		/// Any subscribed menu hiding closes whatever menu is open, the same as a closing mouse
		/// release.
		/// </summary>
		protected override void eventHandler(Event evt) {
			base.eventHandler(evt);

			if (evt.Type == "menuHide") {
				sandbox.Focus = lostFocus;
				subMenu = 0;
				state = false;
			}
		}

		protected override void render(Ortho gl) {
			int w = ScreenWidth - 1;
			// The fill stops two rows above the bottom line at h - 1.
			int h = HEIGHT;

			// Background
			gl.Ink = BACKGROUND_COLOR;
			gl.RectangleFill(0, 0, w, h - 2);
			gl.Ink = 0xFF000000;
			gl.Line(0, h - 1, w, h - 1);

			// Menus
			if (menus.Count > 0) {
				renderMenus(gl, 0, h);
			}
		}

		/// <summary>
		/// Captions are laid out left to right with three spaces either side, and each start x is
		/// kept in menuXMap; a first caption 60 pixels wide spans 0 to 59 and the next starts at
		/// 60. The caller only calls this with at least one menu, which menuXMap[0] needs.
		/// </summary>
		private void renderMenus(Ortho gl, int startX, int h) {
			int y = h / 2;
			int[] menuXMap = new int[menus.Count];

			int x = startX;
			int x2 = 0;
			menuXMap[0] = x;

			// Draw menus
			if (menus.Count > 0) {
				Font font;

				// First menu is bold
				if (!IsWidgetMenuBar) {
					font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
				}
				else {
					font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
				}
				gl.SetFont(font);
				Menu menu = menus[0];
				string caption = "   " + menu.Caption + "   ";
				x = startX;
				x2 = x + font.GetWidth(caption) - 1;
				menuXMap[0] = x;
				gl.Ink = 0xFF000000;
				gl.Print(x, y, caption, HorizontalAlignment.Left, VerticalAlignment.Center);

				// Draw remaining menus
				if (menus.Count > 1) {
					font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
					gl.SetFont(font);
					for (int i = 1; i < menus.Count; i++) {
						menu = menus[i];
						caption = "   " + menu.Caption + "   ";
						x = x2 + 1;
						x2 = x + font.GetWidth(caption) - 1;
						menuXMap[i] = x;
						gl.Print(x, y, caption, HorizontalAlignment.Left, VerticalAlignment.Center);
					}
				}
			}

			// An inactive bar stops after the captions: no hover highlight, hit areas or open
			// menu.
			if (!active) {
				return;
			}

			// Use last position of mouse pointer over menu
			int prevX2 = x2;
			int prevOption = currOption;
			// With no menu open, currOption is only nonzero while the pointer is over a caption in
			// this frame.
			if (subMenu == 0) {
				currOption = 0;
			}

			// Update mouse pointer state
			if (IsHoverOnly) {
				// Each caption spans from its start up to, not including, the next start; the last
				// ends at x2 of the last caption. The DepthLink makes clicks there arrive with
				// region i + 1, and Move places the menu under the caption at h - 1.
				for (int i = 0; i < menus.Count; i++) {
					x = menuXMap[i];
					x2 = i < menus.Count - 1 ? menuXMap[i + 1] : prevX2;
					int mouseX = process.GetMouseX();
					if (mouseX >= x && mouseX < x2) {
						currOption = i + 1;

						// Highlight area
						gl.Ink = 0x55C46830;
						gl.RectangleFill(x, 0, x2, h - 2);
						currOption = i + 1;
						gl.DepthLink(thisId, currOption);
						gl.GhostRectangle(x, 0, x2, h - 2);
						menus[i].Move(x, h - 1);
					}
				}
			}

			// Clear states
			if (subMenu != 0 && prevOption != currOption) {
				// With a menu open, moving to another caption opens that one instead; since
				// currOption isn't reset while a menu is open, leaving the captions keeps the
				// current menu.
				subMenu = currOption;
			}

			// If submenu, render it
			if (subMenu >= 1) {
				// The menu is drawn at the position Move gave it in the hover loop.
				int menuIndex = subMenu - 1;
				Menu menuToShow = menus[menuIndex];
				x = menuXMap[menuIndex];
				x2 = menuIndex < menus.Count - 1 ? menuXMap[menuIndex + 1] : prevX2;

				// Highlight area
				gl.Ink = 0x55C46830;
				gl.RectangleFill(x, 0, x2, h - 2);

				// Link submenu obj to ID 0 for transparency
				gl.DepthLink(menuToShow.ThisId, 0);
				int xPosition = menuToShow.GetAttribute("x-position").CastToInt();
				int yPosition = menuToShow.GetAttribute("y-position").CastToInt();
				gl.PushMatrix();
				gl.Translate(xPosition, yPosition);
				menuToShow.Render(gl);
				gl.PopMatrix();
			}
		}

		/// <summary>
		/// Menus are freed before the toolbar, and base.shutdown runs before the list is dropped.
		/// </summary>
		protected override void shutdown() {
			clearMenus();
			sandbox.ObjectPool.Free(rightToolBar);
			rightToolBar = null;
			base.shutdown();
			menus = null;
		}
	}

}
