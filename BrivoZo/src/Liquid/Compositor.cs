/*
 * Draws one sandbox's frame into its framebuffer and keeps the stacking order of its screens,
 * window kits and error reports, with the end of each list as the top. Composite runs each frame:
 * refresh decides which screens show and refreshes backing stores, then background or
 * boot-interpreter view, screens (or the signal-lost image), windows, error reports and finally
 * the pause overlay, switcher and top bars. The add, insert and remove methods change the lists
 * and broadcast events named in the constructor. A process that crashes while drawn gets a
 * grayscale shader and an error report centred on the framebuffer.
 */
using System;

using OpenTK;


using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
	public class Compositor : BackgroundProcess
	{
		/// <summary>
		/// Base for reprioritize: window kits get consecutive priorities from this value in list
		/// order.
		/// </summary>
		public int PRIORITY = 10000000;
		protected SandboxFramebuffer sandboxFramebuffer;
		protected System.Collections.Generic.List<Screen> screens;
		protected System.Collections.Generic.List<WindowKit> windowKits;
		protected WindowKit activeWindowKit;
		protected SandBar sandBar;
		protected Switcher switcher;
		protected System.Collections.Generic.List<ErrorReport> errorReports;
		protected bool signalLost;
		/// <summary>
		/// Pixel size of one cell in the object-pool map drawn by RefreshObjectPoolBitmap.
		/// </summary>
		protected int slotSize = 8;

		protected bool drawBackground;
		/// <summary>
		/// Per-screen visibility flags, rebuilt by drawThisNotThat and indexed in step with
		/// screens.
		/// </summary>
		protected bool[] draw;

		protected Bitmap objectPoolBitmap;
		protected int objectPoolHoverId;

		public Compositor(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "Compositor";
		}

		public void Constructor(string arguments)
		{
			base.Constructor(arguments);

			// Builds the framebuffer, bar, switcher and pool bitmap that shutdown later frees. The
			// framebuffer's id is broadcast only after the events are registered.
			sandboxFramebuffer = sandbox.ObjectFactory.NewSandboxFramebuffer(thisId);
			screens = new System.Collections.Generic.List<Screen>();
			windowKits = new System.Collections.Generic.List<WindowKit>();
			activeWindowKit = null;

			sandBar = sandbox.ObjectFactory.NewSandBar(thisId);
			sandBar.IncludeInRenderTree = false;
			sandBar.Show();
			// The sand bar sits just below the title bar, matching the band compositeEnd paints
			// for it.
			sandBar.Move(0, Program.TitleBarHeight);

			RegisterEvent("sandboxFramebufferAdd");
			RegisterEvent("sandboxFramebufferRemove");

			RegisterEvent("screenAdd");
			RegisterEvent("screenInsert");
			RegisterEvent("screenRemove");
			RegisterEvent("windowAdd");
			RegisterEvent("windowRemove");

			switcher = sandbox.ObjectFactory.NewSwitcher(thisId);
			// Starts the switcher one full width left of x = 0, below both top bars.
			switcher.Move(-switcher.Width, Program.TitleBarHeight + Program.SandBarHeight);

			errorReports = new System.Collections.Generic.List<ErrorReport>();

			BroadcastEvent("sandboxFramebufferAdd", string.Format("{0}", sandboxFramebuffer.ThisId));

			// 256 by 256 matches the fixed loop bounds in RefreshObjectPoolBitmap.
			objectPoolBitmap = sandbox.ObjectFactory.NewBitmap(256, 256, thisId);
		}

		protected override void setLiquidClass()
		{
			name = "Compositor";
		}

		/// <summary>
		/// Walks screens from top to bottom and marks a screen for drawing only if its top edge is
		/// higher than that of every screen above it; lastY starts at the screen height. Example: y
		/// values [0, 300, 100] from bottom to top: 100 is drawn and lastY becomes 100, 300 is
		/// hidden, 0 is drawn and turns the background off. A hidden screen is still drawn while
		/// the switcher is visible and its node's parent is expanded.
		/// </summary>
		private void drawThisNotThat()
		{
			this.drawBackground = true;
			int n = screens.Count;
			this.draw = new bool[n];
			int lastY = Program.ScreenHeight;

			for (int i = n - 1; i >= 0; i--)   // iterate backwards over our vector
			{
				Screen screen = screens[i];

				int y = screen.GetAttribute("y-position").CastToInt();

				// A screen at y 0 covers the whole area, so the background need not be drawn.
				if (y == 0)
				{
					this.drawBackground = false;
				}

				if (y < lastY)
				{
					this.draw[i] = true;
					lastY = y;
				}
				else if (this.switcher.IsVisible)
				{
					SwitcherView.SwitcherNode node = switcher.SwitcherView.FindUsing(screen, null);

					if (node != null && node.Parent.Expanded)
					{
						this.draw[i] = true;
					}
				}
			}
		}

		private void refreshScreens()
		{
			if (!sandbox.IsPaused)
			{
				// draw must come from drawThisNotThat in the same frame, because it is indexed by
				// the current screens count.
				for (int i = 0; i < screens.Count; i++)
				{
					if (draw[i] == true)
					{
						screens[i].Refresh(false);
					}
				}
			}
		}

		private void refreshWindows()
		{
			if (!sandbox.IsPaused)
			{
				foreach (WindowKit windowKit in windowKits)
				{
					windowKit.RefreshBackingStore();
				}
			}
		}

		/// <summary>
		/// Flags are computed before refreshing so refreshScreens can read them.
		/// </summary>
		private void refresh()
		{
			drawThisNotThat();
			refreshWindows();
			refreshScreens();
		}

        public int SlotSize
        {
            get { return slotSize; }
            set { slotSize = value; }
        }


        /// <summary>
        /// Paints the boot interpreter's view in place of the background. In full screen it scales
        /// the view evenly to fit under the header and centres it. Example: window 1920x1080,
        /// header 40, view 640x400 gives scales 3 and 2.6, so 2.6, then tx = (1920 - 1664) / 2 =
        /// 128 and ty = 0. The matrix is popped here, so Composite pushes again for compositeEnd.
        /// </summary>
        public void compositeBasicInterpreter()
		{
			Ortho ortho = sandboxFramebuffer.Ortho;

			ortho.DepthLink(0, 0);
			ortho.Clear(0xFF000000);

			ortho.PushMatrix();
			ortho.Translate(0, Program.Header);
			ortho.Ink = 0xffffffff;

			BasicInterpreter basicInterpreter = Program.Exec.BasicInterpreter;
			BasicView basicView = basicInterpreter.BasicView;

			if (Program.IsFullScreen)
			{
				int w = basicView.Width;
				int h = basicView.Height;
				double xScale = (double)Program.GameWindow.Width / (double)w;
				double yScale = (double)(Program.GameWindow.Height - Program.Header) / (double)h;
				double minScale = Math.Min(xScale, yScale);

				double tx = (Program.GameWindow.Width - w * minScale) / 2;
				double ty = (Program.GameWindow.Height - Program.Header - h * minScale) / 2;

				ortho.ClearColorBuffer(0xFF202020);
				basicView.Move((int)tx, (int)ty);
				basicView.Scale(minScale, minScale);
			}

			basicView.VRender(basicView.LiquidClass, ortho);

			// The crash check follows the render, so a crash during VRender is reported in the
			// same frame.
			if (basicInterpreter.IsCrashed)
			{
				basicInterpreter.CreateErrorReport();
			}

			ortho.PopMatrix();
			ortho.Ink = 0xffffffff;
		}

		/// <summary>
		/// Clears the frame and pushes a header offset that compositeEnd pops. On the first call it
		/// stores the clock and draws the background. Each later call adds (lastTime - clock) /
		/// 180000 to the shared rotation and wraps it back once at 360.
		/// </summary>
		private void compositeBegin(UInt32 color)
		{
			Ortho ortho = sandboxFramebuffer.Ortho;

			ortho.DepthLink(0, 0);
			ortho.Clear(color);

			ortho.PushMatrix();
			ortho.Translate(0, Program.Header);
			ortho.Ink = 0xffffffff;

			if (lastTime == 0)
			{
				lastTime = clock;
				compositeBackground();
			}

			long elapsedTime = lastTime - clock;

			rotate += (float)elapsedTime / 180000.0f;

			if (rotate >= 360)
			{
				rotate -= 360;
			}

			lastTime = clock;
		}

		/// <summary>
		/// Stretches the signal-lost texture to the full area under the header, centred, in place
		/// of the screens.
		/// </summary>
		private void compositeSignalLost()
		{
			Ortho ortho = sandboxFramebuffer.Ortho;
			GLTexture signalLost = Program.RenderEngine.SignalLost;

			int w = sandboxFramebuffer.Width;
			int h = sandboxFramebuffer.Height - Program.Header;

			ortho.DepthLink(0, 0);

			ortho.PushMatrix();

			ortho.Translate(w / 2, h / 2);

			ortho.Scale((float)w / (float)signalLost.Width, (float)h / (float)signalLost.Height);
			ortho.Put(0, 0, signalLost.Handle, signalLost.Width, signalLost.Height, false, true);

			ortho.PopMatrix();
		}

		/// <summary>
		/// Scales the background texture to the framebuffer width and turns it about the centre by
		/// the shared rotate angle. The caption below it changes with whether today's day of month
		/// is odd or even.
		/// </summary>
		public void compositeBackground()
		{
			Ortho ortho = sandboxFramebuffer.Ortho;
			GLTexture background = Program.RenderEngine.Background;

			int w = sandboxFramebuffer.Width;
			int h = sandboxFramebuffer.Height - Program.Header;

			ortho.DepthLink(0, 0);

			ortho.PushMatrix();

			float scale = (float)w / (float)background.Width;

			ortho.Translate(w / 2, h / 2);
			ortho.Scale(scale);
			ortho.Rotate(rotate);

			ortho.Put(0, 0, background.Handle, background.Width, background.Height, false, true);

			ortho.PopMatrix();

			Font font = sandbox.GetResourceFont("Twenties");
			ortho.SetFont(font);

			string message = Util.IsOdd(System.DateTime.Now.Day) ? "Let's build something beautiful..." : "...Because we can.";

			ortho.Print(w / 2, h - Program.MenuBarHeight * 2, message, HorizontalAlignment.Center, VerticalAlignment.Bottom);
		}

		/// <summary>
		/// Screens are drawn bottom to top, so later list entries cover earlier ones.
		/// </summary>
		private void compositeScreens()
		{
			Ortho ortho = sandboxFramebuffer.Ortho;

			if (this.drawBackground)
				compositeBackground();

			for (int i = 0; i < screens.Count; i++)
			{
				if (this.draw[i] == true)
				{
					Screen screen = screens[i];

					screen.VRender(screen.LiquidClass, ortho);

					Process process = screen.Process;

					if (process != null && process.IsCrashed)
					{
						process.CreateErrorReport();
					}
				}
			}
		}

		/// <summary>
		/// Draws visible window kits in list order, skipping non-applet kits, the process manager
		/// and the boot interpreter. Afterwards the process manager's own window is drawn, so it
		/// lies above every other window.
		/// </summary>
		private void compositeWindows()
		{
			Ortho ortho = sandboxFramebuffer.Ortho;
			ProcessManager processManager = sandbox.Root.ProcessManager;

			foreach (WindowKit windowKit in windowKits)
			{
				if (windowKit.IsVisible)
				{
					AppletKit appletKit = windowKit.Process as AppletKit;

					if (appletKit != null && appletKit != processManager && appletKit != Program.Exec.BasicInterpreter)  // Composite all applets and kits except processManager and the boot interpreter
					{
						windowKit.VRender(windowKit.LiquidClass, ortho);

						if (appletKit.IsCrashed)
						{
							appletKit.CreateErrorReport();
						}
					}
				}
			}

			if (processManager != null)
			{
				Window window = processManager.Window;

				if (window != null)
				{
					if (window.IsVisible)
					{
						window.VRender(window.LiquidClass, ortho);

						if (processManager.IsCrashed)
						{
							processManager.CreateErrorReport();
						}
					}
				}
			}
		}

		/// <summary>
		/// Drawn after windows in list order, so the last report in the list is on top.
		/// </summary>
		private void compositeErrorReports()
		{
			foreach (ErrorReport errorReport in errorReports)
			{
				errorReport.VRender(errorReport.LiquidClass, sandboxFramebuffer.Ortho);
			}
		}

		public Int32 ObjectPoolHoverId { get { return this.objectPoolHoverId; } }

		/// <summary>
		/// Fills the 256x256 bitmap with one cell per object-pool id, row by row. The default 8
		/// gives 32 x 32 = 1024 cells. Each cell has a gap on its right and bottom edges. Cell 0
		/// gets its own colour. Ids at or past the pool capacity stay black. Empty slots are dark
		/// grey. Other cells are coloured by whether the object is marked and by its class.
		/// </summary>
		public void RefreshObjectPoolBitmap()
		{
			if (this.objectPoolBitmap != null)
			{
				this.objectPoolBitmap.Clear(0xff000000);
				this.objectPoolBitmap.Write();

				ObjectPool objectPool = sandbox.ObjectPool;
				int poolId = 0;
				int capacity = objectPool.Capacity;

				for (int y = 0; y < 256; y += slotSize)
				{
					for (int x = 0; x < 256; x += slotSize)
					{
						if (poolId == 0)
						{
							this.objectPoolBitmap.Ink = BrivoZo.Sprockets.Color.Negative(BrivoZo.Sprockets.Color.Plasma);
							this.objectPoolBitmap.RectangleFill(x, y, x + slotSize - 2, y + slotSize - 2);
						}
						else if (poolId < capacity)
						{
							Object poolObject = sandbox.ObjectPool[poolId];

							if (poolObject == null)
							{
								this.objectPoolBitmap.Ink = 0xff303030;
							}
							else
							{
								if (poolObject.IsMarked)
								{
									if (poolObject.IsA(LiquidClass.Process))
									{
										this.objectPoolBitmap.Ink = 0xff00ffff;
									}
									else if (poolObject.IsA(LiquidClass.GraphicElement))
									{
										this.objectPoolBitmap.Ink = 0xff0080ff;
									}
									else
									{
										this.objectPoolBitmap.Ink = 0xff00ff00;
									}
								}
								else if (poolObject.IsA(LiquidClass.Message) || poolObject.IsA(LiquidClass.Event) || poolObject.IsA(LiquidClass.Attribute) || poolObject.IsA(LiquidClass.Stream))
								{
									this.objectPoolBitmap.Ink = 0xff800000;
								}
								else if (poolObject.LiquidClass < LiquidClass.Value)
								{
									this.objectPoolBitmap.Ink = 0xffff8000;
								}
								else
								{
									this.objectPoolBitmap.Ink = 0xff0000ff;
								}
							}

							objectPoolBitmap.RectangleFill(x, y, x + slotSize - 2, y + slotSize - 2);
						}

						poolId++;
					}
				}
			}
		}

		private void compositeEnd()
		{
			Ortho ortho = sandboxFramebuffer.Ortho;
			int w = sandboxFramebuffer.Width;
			int h = sandboxFramebuffer.Height;

			// Ends the header offset pushed by compositeBegin, or by Composite on the interpreter
			// path, so the overlay and bars use framebuffer coordinates.
			ortho.PopMatrix();

			// Without a signal, the pause banner and switcher are not drawn.
			if (!this.signalLost)
			{
				if (sandbox.IsPaused)
				{
					ortho.DepthTest(false);

					int x = w / 2;
					int y = h / 2;

					ortho.Ink = 0x80000000;
					// The translucent band is 200 pixels tall around the vertical centre. The text
					// is printed twice, one pixel apart, to give a shadow.
					ortho.RectangleFill(0, y - 100, w - 1, y + 100);
					Font font = sandbox.GetResourceFont("Metropolis", 120, FontFamily.Style.Bold);
					ortho.SetFont(font);
					ortho.Ink = 0xff000000;
					ortho.Print(x + 1, y + 1, "PAUSED", HorizontalAlignment.Center, VerticalAlignment.Center);
					ortho.Ink = 0xff00ffff;
					ortho.Print(x, y, "PAUSED", HorizontalAlignment.Center, VerticalAlignment.Center);
					ortho.DepthTest(true);
				}

				if (switcher.IsVisible)
				{
					switcher.VRender(switcher.LiquidClass, ortho);
				}
			}

			ortho.DepthLink(0, 0);

			// Each bar is filled short of its last row, and that row becomes a black line. With a
			// title bar, the sand bar starts right under it; otherwise the sand bar starts at y 0.
			if (Program.HasTitleBar)
			{
				int barTopY = 0;
				int barBottomY = barTopY + Program.TitleBarHeight;

				ortho.Ink = BrivoZo.Sprockets.Color.LiquidRed;
				ortho.RectangleFill(0, barTopY, w, barBottomY - 2);
				ortho.Ink = 0xff000000;
				ortho.Line(0, barBottomY - 1, w, barBottomY - 1);

				barTopY = barBottomY;
				barBottomY += Program.SandBarHeight;

				ortho.Ink = 0xffffffff;
				ortho.RectangleFill(0, barTopY, w, barBottomY - 2);
				ortho.Ink = 0xff000000;
				ortho.Line(0, barBottomY - 1, w, barBottomY - 1);
			}
			else
			{
				int barTopY = 0;
				int barBottomY = barTopY + Program.SandBarHeight;

				ortho.Ink = 0xffffffff;
				ortho.RectangleFill(0, barTopY, w, barBottomY - 2);
				ortho.Ink = 0xff000000;
				ortho.Line(0, barBottomY - 1, w, barBottomY - 1);
			}

			ortho.Ink = 0xffffffff;
		}

		/// <summary>
		/// Callers own the timing; each call draws one complete frame in the order shown.
		/// </summary>
		public void Composite()
		{
			this.refresh();
			// The boot interpreter's sandbox shows its BasicView where any other shows the rotating
			// background. Screens, windows, error reports and the switcher go over either.
			if (sandbox == Program.Exec.Home && Program.Exec.BasicInterpreter != null)
			{
				this.compositeBasicInterpreter();
				// Replaces the push that compositeBasicInterpreter already popped, so
				// compositeEnd's pop stays balanced.
				sandboxFramebuffer.Ortho.PushMatrix();
				sandboxFramebuffer.Ortho.Translate(0, Program.Header);
				// Keeps compositeScreens from painting the rotating background over the
				// interpreter view.
				drawBackground = false;
			}
			else
			{
				compositeBegin(0xFF000000);
			}
			if (signalLost) compositeSignalLost(); else compositeScreens();
			compositeWindows();
			compositeErrorReports();
			compositeEnd();
		}

		public SandboxFramebuffer SandboxFramebuffer { get { return sandboxFramebuffer; } }

		public System.Collections.Generic.List<Screen> Screens { get { return screens; } }

		public WindowKit ActiveWindowKit { get { return activeWindowKit; } }

		public System.Collections.Generic.List<WindowKit> WindowKits { get { return windowKits; } }

		public SandBar SandBar { get { return sandBar; } }

		public Switcher Switcher { get { return switcher; } }

		public System.Collections.Generic.List<ErrorReport> ErrorReports { get { return errorReports; } }

		public Boolean SignalLost { get { return signalLost; } set { signalLost = value; } }

		/// <summary>
		/// Example: three window kits get priorities 10000000, 10000001 and 10000002. The topmost,
		/// the last one, gets the highest.
		/// </summary>
		private void reprioritize()
		{
			int priority = this.PRIORITY;

			foreach (WindowKit windowKit in windowKits)
			{
				windowKit.Priority = priority++;
			}
		}

		/// <summary>
		/// Searches from the top of the stack for the first opened kit and calls its Activate. If
		/// none is opened, no window stays active.
		/// </summary>
		public void ActivateTopWindow()
		{
			for (int i = windowKits.Count; i > 0; i--)
			{
				WindowKit windowKit = windowKits[i - 1];

				if (windowKit.IsOpened)
				{
					windowKit.Activate();
					return;
				}
			}

			activeWindowKit = null;
		}

		public void AddScreen(Screen screen)
		{
			// The first screen added is the bottom screen, and its app's menu bar is made
			// non-draggable.
			if (screens.Count == 0)
			{
				AppKit appKit = screen.Process as AppKit;

				if (appKit != null)
				{
					appKit.MenuBar.Draggable = false;
				}
			}

			screens.Add(screen);
			BroadcastEvent("screenAdd", string.Format("{0}", screen.ThisId));
		}

		public void AddWindow(WindowKit windowKit)
		{
			windowKits.Add(windowKit);

			// The first window in an empty list becomes active straight away.
			if (windowKits.Count == 1)
			{
				activeWindowKit = windowKit;
			}

			BroadcastEvent("windowAdd", string.Format("{0}", windowKit.ThisId));
		}

		/// <summary>
		/// Marks the crashed process's screen (for an app) or window (for an applet) with the
		/// grayscale shader. A process of neither kind is left unchanged.
		/// </summary>
		public void BlackOut(Process crashedProcess)
		{
			Shader shader = sandbox.GetResourceShader("grayscale");

			AppKit appKit = crashedProcess as AppKit;

			if (appKit != null)
			{
				Screen screen = appKit.Screen;

				if (screen != null)
				{
					screen.SetShader(shader);
					screen.BlitAlt = false;
				}
			}
			else
			{
				AppletKit appletKit = crashedProcess as AppletKit;

				if (appletKit != null)
				{
					Window window = appletKit.Window;

					if (window != null)
					{
						window.SetShader(shader);
						window.BlitAlt = false;
					}
				}
			}
		}

		public void ClearErrorReport(ErrorReport errorReport)
		{
			// Frees the report from the object pool as well as removing it from the list.
			errorReports.Remove(errorReport);
			sandbox.ObjectPool.Free(errorReport);
			errorReport = null;
		}

		public void ClearErrorReports()
		{
			foreach (ErrorReport errorReport in errorReports)
			{
				sandbox.ObjectPool.Free(errorReport);
			}

			// The list is cleared after the loop, since removing items during foreach would throw.
			errorReports.Clear();
		}

		/// <summary>
		/// Greys out the crashed process, then appends a new report at the framebuffer centre, so
		/// it draws above earlier reports.
		/// </summary>
		public void CreateErrorReport(Process crashedProcess, ErrorCode errorCode, string errorData)
		{
			BlackOut(crashedProcess);

			int x = sandboxFramebuffer.Width / 2;
			int y = sandboxFramebuffer.Height / 2;
			ErrorReport errorReport = sandbox.ObjectFactory.NewErrorReport(crashedProcess, errorCode, errorData, thisId);
			errorReport.Show();
			errorReport.Move(x, y);

			errorReports.Add(errorReport);
		}

		public void CreateErrorReport(Process crashedProcess, ErrorCode errorCode, string errorData, string filename, int lineNumber)
		{
			BlackOut(crashedProcess);

			int x = sandboxFramebuffer.Width / 2;
			int y = sandboxFramebuffer.Height / 2;
			ErrorReport errorReport = sandbox.ObjectFactory.NewErrorReport(crashedProcess, errorCode, errorData, filename, lineNumber, thisId);
			errorReport.Show();
			errorReport.Move(x, y);

			errorReports.Add(errorReport);
		}

		public void DeactivateWindow()
		{
			activeWindowKit = null;
		}

		/// <summary>
		/// Clears the active kit only if it is a Window whose Local flag is false.
		/// </summary>
		public void DeactivateGlobalWindow()
		{
			if (activeWindowKit != null)
			{
				Window window = activeWindowKit as Window;

				if (window != null && !window.Local)
				{
					activeWindowKit = null;
				}
			}
		}

		/// <summary>
		/// Moves the screen to index 1, just above the bottom screen. Backdrop screens are left
		/// where they are. Events are suspended during the remove and re-insert.
		/// </summary>
		public void FlipToBack(Screen screen)
		{
			if (!screen.IsBackdrop)
			{
				SuspendEvents();
				RemoveScreen(screen);
				InsertScreen(screen);
				ResumeEvents();
			}
		}

		/// <summary>
		/// Moves a non-backdrop screen to the end of the list, the top, while events are suspended.
		/// </summary>
		public void FlipToFront(Screen screen)
		{
			if (!screen.IsBackdrop)
			{
				SuspendEvents();
				RemoveScreen(screen);
				AddScreen(screen);
				ResumeEvents();
			}
		}

		/// <summary>
		/// The active process is that of the top screen, the last one in the list. It is null when
		/// there are no screens.
		/// </summary>
		public Process GetActiveProcess()
		{
			if (screens.Count == 0)
			{
				return null;
			}
			else
			{
				return screens[screens.Count - 1].Process;
			}
		}

		public void InsertScreen(Screen screen)
		{
			screens.Insert(1, screen);
			BroadcastEvent("screenInsert", string.Format("{0}", screen.ThisId));
		}

		/// <summary>
		/// With no screens, any screen counts as active.
		/// </summary>
		public bool IsActive(Screen screen)
		{
			if (screens.Count == 0)
			{
				return true;
			}

			return (screens[screens.Count - 1] == screen);
		}

		public bool IsActive(Process process)
		{
			if (screens.Count == 0)
			{
				return true;
			}

			Screen screen = screens[screens.Count - 1];

			return (screen.Process == process);
		}

		/// <summary>
		/// Moves a kit that is not already active to the top, reassigns all priorities and makes it
		/// the active kit. Events stay suspended until the end.
		/// </summary>
		public void MoveToTop(WindowKit windowKit)
		{
			SuspendEvents();

			if (!windowKit.IsActive)
			{
				RemoveWindow(windowKit);
				AddWindow(windowKit);
				reprioritize();
				activeWindowKit = windowKit;
			}

			ResumeEvents();
		}

		/// <summary>
		/// Moving the report to the end of the list makes compositeErrorReports draw it last.
		/// </summary>
		public void MoveToTop(ErrorReport errorReport)
		{
			if (errorReports.Contains(errorReport))
			{
				errorReports.Remove(errorReport);
				errorReports.Add(errorReport);
			}
		}

		/// <summary>
		/// Drops whatever object the id names from the screens, windows and error-report lists.
		/// Nothing is broadcast and nothing is freed here.
		/// </summary>
		public void Remove(Int32 id)
		{
			Screen screen = sandbox.ObjectPool[id] as Screen;

			if (screen != null)
			{
				screens.Remove(screen);
			}

			Window window = sandbox.ObjectPool[id] as Window;

			if (window != null)
			{
				windowKits.Remove(window);

				if (activeWindowKit == window)
				{
					activeWindowKit = null;
				}
			}

			if (errorReports != null)
			{
				ErrorReport errorReport = sandbox.ObjectPool[id] as ErrorReport;

				if (errorReport != null)
				{
					if (errorReports.Contains(errorReport))
					{
						errorReports.Remove(errorReport);
					}
				}
			}
		}

		/// <summary>
		/// If the removed kit was active, the next opened kit from the top takes over.
		/// </summary>
		public void RemoveWindow(WindowKit windowKit)
		{
			windowKits.Remove(windowKit);

			if (activeWindowKit == windowKit)
			{
				ActivateTopWindow();
			}

			BroadcastEvent("windowRemove", string.Format("{0}", windowKit.ThisId));
		}

		public void RemoveScreen(Screen screen)
		{
			screens.Remove(screen);
			BroadcastEvent("screenRemove", string.Format("{0}", screen.ThisId));
		}

		/// <summary>
		/// Calls Tail on each non-backdrop screen.
		/// </summary>
		public void TailAllScreens()
		{
			foreach (Screen screen in screens)
			{
				if (!screen.IsBackdrop)
				{
					screen.Tail();
				}
			}
		}

		/// <summary>
		/// Announces the framebuffer's removal before base disposal runs.
		/// </summary>
		protected override void dispose()
		{
			if (sandboxFramebuffer != null)
			{
				BroadcastEvent("sandboxFramebufferRemove", string.Format("{0}", sandboxFramebuffer.ThisId));
			}

			base.dispose();
		}

		/// <summary>
		/// Frees the objects the constructor created, clears the error reports and then runs base
		/// shutdown. The lists are nulled only after base shutdown.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(sandboxFramebuffer);
			sandboxFramebuffer = null;

			sandbox.ObjectPool.Free(sandBar);
			sandBar = null;

			sandbox.ObjectPool.Free(switcher);
			switcher = null;

			ClearErrorReports();
			errorReports = null;

			sandbox.ObjectPool.Free(this.objectPoolBitmap);
			this.objectPoolBitmap = null;

			base.shutdown();

			screens = null;
			windowKits = null;
			activeWindowKit = null;
		}

		/// <summary>
		/// Static, so every Compositor shares the clock mark and the background's rotation angle.
		/// </summary>
		static long lastTime = 0;
		static float rotate = 0;
	}
}
