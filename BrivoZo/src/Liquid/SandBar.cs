#region Using Statements

// .NET namespaces

// .NET Framework namespaces
using System.Diagnostics;

// Third-party namespaces
using System;
using BrivoZo;
using BrivoZo.Exec;

// Core Engine namespaces
using BrivoZo.Sprockets;
using Input = BrivoZo.Sprockets.Input;
using static BrivoZo.Program;

// Liquid Framework namespaces

using Math = System.Math;

#endregion

namespace BrivoZo.Liquid {
	// Note: Constants must have 'Type' and 'Value' attribute set
	public class SandBar : GraphicElement {
		public const uint DEBUG_BACKGROUND_COLOR = 0xFFBEBEBE;

		/// <summary>
		/// Static, so every SandBar shares one memory-readout timestamp; 0 means no reading yet.
		/// </summary>
		private static long lastTime = 0;

		protected ToolBar
			leftToolBar,
			rightToolBar;

		/// <summary>
		/// Set by UpdateToolBars and read by onClicked, so clicks follow the last update.
		/// </summary>
		protected bool
			allowNewSandboxes;

		/// <summary>
		/// Item indices returned by AddText and AddButton for later SetText, EnableItem and
		/// DisableItem calls; they are not the region ids passed to AddButton.
		/// </summary>
		protected int
			toolBarMouseXY,
			toolBarPointingAtItIndex,
			toolBarProcessesInUseIndex,
			toolBarObjectsInUseIndex,
			toolBarPoolResourcesInUseIndex,
			toolBarMemoryInUseIndex,
			toolBarFPS,
			toolBarMouseZ,
			toolBarIdIndex,
			toolBarReferenceCountIndex,
			toolBarFocusIdIndex,
			toolBarAdd,
			toolBarProjectApp,
			toolBarCreator,
			toolBarSchema,
			toolBarTrainer,
			sandboxesIndex;

		public SandBar(BrivoZo.Exec.Sandbox sandbox, int id)
			: base(sandbox, id) { }

		public override string Inspect() {
			return "SandBar";
		}

		/// <summary>
		/// Left buttons use ids 101, 102, 105 and 108, right ones 101 to 109; onClicked tells the
		/// shared ids apart by which toolbar was clicked.
		/// </summary>
		public void Constructor() {
			base.Constructor();

			allowNewSandboxes = true;

			// One font serves every text item on both toolbars.
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			leftToolBar = sandbox.ObjectFactory.NewToolBar(0, ToolBarHeight, HorizontalAlignment.Left, thisId);
			leftToolBar.Show();
			leftToolBar.Move(0, 0);
			leftToolBar.AddButton("Switcher", 101, "Switcher");
			leftToolBar.AddSeparator();
			leftToolBar.AddButton("Launch", 102, "Launch");
			leftToolBar.AddSeparator();
			leftToolBar.AddButton("Shell", 105, "Shell");
			leftToolBar.AddSeparator();
			leftToolBar.AddButton("Code", 108, "Liquid BASIC");
			leftToolBar.AddSeparator();
			toolBarMouseXY = leftToolBar.AddText(font, "0,0", 80, "Mouse X,Y");
			leftToolBar.AddSeparator();
			toolBarPointingAtItIndex = leftToolBar.AddText(font, "Object", 320, "You're pointing at it");
			leftToolBar.AddSeparator();
			toolBarProcessesInUseIndex = leftToolBar.AddText(font, "0", 80, "Processes In Use");
			leftToolBar.AddSeparator();
			toolBarObjectsInUseIndex = leftToolBar.AddText(font, "0", 80, "Objects In Use");
			leftToolBar.AddSeparator();
			toolBarMemoryInUseIndex = leftToolBar.AddText(font, "0 MB", 80, "Memory In Use");
			leftToolBar.AddSeparator();
			toolBarFPS = leftToolBar.AddText(font, "FPS", 80, "Frames Per Second");
			leftToolBar.AddSeparator();

			// Moved to ScreenWidth - 1 so the right-aligned items end at the right edge.
			rightToolBar = sandbox.ObjectFactory.NewToolBar(0, ToolBarHeight, HorizontalAlignment.Right, thisId);
			rightToolBar.Show();
			rightToolBar.Move(ScreenWidth - 1, 0);
			rightToolBar.AddSeparator();
			toolBarAdd = rightToolBar.AddButton("Add", 101, "New Sandbox");
			rightToolBar.AddSeparator();
			toolBarProjectApp = rightToolBar.AddButton("Project", 102, "Project");
			rightToolBar.AddSeparator();
			toolBarCreator = rightToolBar.AddButton("Creator", 103, "Creator");
			toolBarSchema = rightToolBar.AddButton("Schema", 104, "Schema");
			toolBarTrainer = rightToolBar.AddButton("Trainer", 105, "Trainer");
			rightToolBar.AddSeparator();
			rightToolBar.AddButton("Home", 106, "Home");
			rightToolBar.AddButton("Left", 107, "Previous Sandbox");
			rightToolBar.AddButton("Right", 108, "Next Sandbox");
			rightToolBar.AddSeparator();
			sandboxesIndex = rightToolBar.AddText(font, "1 of 1", 80, "Sandboxes");
			rightToolBar.AddSeparator();
			rightToolBar.AddPlasma(109, "Dashboard");


			// One above the int.MaxValue - 1 a MenuBar takes.
			Priority = int.MaxValue;
		}

		/// <summary>
		/// New sandboxes are allowed while fewer than 8 exist; with 8 open, Add, Project, Creator,
		/// Schema and Trainer are disabled.
		/// </summary>
		public void UpdateToolBars() {
			allowNewSandboxes = Program.Exec.Sandboxes.Count < 8;
			Framebuffer fb = sandbox.Root.DefaultFramebuffer;

			// Update toolbar text items
			leftToolBar.SetText(toolBarMouseXY, string.Format("{0},{1}",
				Input.MouseXPosition, Input.MouseYPosition));

			// A clicked object wins over the hovered one; the hover is used only when no click is
			// recorded, id 0.
			int id = sandbox.MouseClicked;
			int region = sandbox.MouseClickedRegion;
			if (id == 0) {
				id = sandbox.MouseHover;
				region = sandbox.MouseHoverRegion;
			}

			string label = "";
			// A toolbar describes the item under the pointer from its region; other objects use
			// ToString. An id of -1 shows TitleBar, and anything else leaves the label empty.
			if (id > 0 && sandbox.ObjectPool[id] != null) {
				Object pointedAt = sandbox.ObjectPool[id];
				ToolBar toolBar = pointedAt as ToolBar;
				if (toolBar != null) {
					label = toolBar.Inspect(region);
				}
				else {
					label = pointedAt.ToString();
				}
			}
			else if (id == -1) {
				label = "TitleBar";
			}

			leftToolBar.SetText(toolBarFPS, string.Format("FPS: {0}", Program.RenderEngine.FPS));
			leftToolBar.SetText(toolBarProcessesInUseIndex, string.Format("{0}", sandbox.ProcessCount));
			leftToolBar.SetText(toolBarObjectsInUseIndex, string.Format("{0}", sandbox.ObjectPool.Count));
			// The process memory query runs on the first call and then only once Clock has moved
			// at least 5000000 past the last reading; in between the old text stays.
			if (lastTime == 0 || sandbox.Clock >= lastTime + 5000000L) {
				using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess()) {
					long memory = p.PrivateMemorySize64;
					leftToolBar.SetText(toolBarMemoryInUseIndex, Util.FormatMemory(memory) ?? "");
				}
				lastTime = sandbox.Clock;
			}
			leftToolBar.SetText(toolBarPointingAtItIndex, label);

			if (allowNewSandboxes) {
				rightToolBar.EnableItem(toolBarAdd);
				rightToolBar.EnableItem(toolBarProjectApp);
				rightToolBar.EnableItem(toolBarCreator);
				rightToolBar.EnableItem(toolBarSchema);
				rightToolBar.EnableItem(toolBarTrainer);
			}
			else {
				rightToolBar.DisableItem(toolBarAdd);
				rightToolBar.DisableItem(toolBarProjectApp);
				rightToolBar.DisableItem(toolBarCreator);
				rightToolBar.DisableItem(toolBarSchema);
				rightToolBar.DisableItem(toolBarTrainer);
			}

			// SandboxIndex is zero-based, so index 0 of 3 sandboxes shows 1 of 3.
			rightToolBar.SetText(sandboxesIndex, string.Format("{0} of {1}",
				Program.RenderEngine.SandboxIndex + 1, Program.Exec.Sandboxes.Count));


		}

		/// <summary>
		/// The Dashboard item, 109, always toggles; every other button is ignored while the
		/// Dashboard is active.
		/// </summary>
		public override void onClicked(Object from, Object to, int region) {
			if (to == rightToolBar && region == 109) {
				Program.RenderEngine.ToggleDashboard();
			}
			else if (!Program.RenderEngine.IsDashboardActive) {
				if (to == leftToolBar) {
					switch (region) {
						case 101:
							sandbox.Compositor.Switcher.Toggle();
							break;
						case 102:
							sandbox.Root.Launch();
							break;
						case 105:
							sandbox.Root.OpenShell("");
							break;
						case 108:
							sandbox.Root.OpenBasicInterpreter("");
							break;
					}
				}
				else if (to == rightToolBar) {
					// Load cases return so the navigation switch below is skipped; with loading
					// disallowed, ids 101 to 105 match nothing there and the click does nothing.
					if (allowNewSandboxes) {
						switch (region) {
							case 101:
								Program.Exec.LoadBench("");
								return;
							case 102:
								Program.Exec.LoadProjectApp("");
								return;
							case 103:
								Program.Exec.LoadCreator("");
								return;
							case 104:
								Program.Exec.LoadSchema("");
								return;
							case 105:
								Program.Exec.LoadTrainer("");
								return;
						}
					}
					switch (region) {
						case 106:
							Program.RenderEngine.GoHome();
							break;
						case 107:
							Program.RenderEngine.PreviousSandbox();
							break;
						case 108:
							Program.RenderEngine.NextSandbox();
							break;
					}
				}
			}
		}

		protected override void render(Ortho gl) {
			// Render bar
			int w = ScreenWidth - 1;
			// Height comes from Program.MenuBarHeight, not MenuBar.HEIGHT.
			int h = MenuBarHeight;

			gl.Ink = 0xFFFFFFFF;
			gl.RectangleFill(0, 0, w, h - 2);
			gl.Ink = 0xFF000000;
			gl.Line(0, h - 1, w, h - 1);
		}

		/// <summary>
		/// Frees both toolbars before the base shutdown.
		/// </summary>
		protected override void shutdown() {
			sandbox.ObjectPool.Free(leftToolBar);
			leftToolBar = null;
			sandbox.ObjectPool.Free(rightToolBar);
			rightToolBar = null;
			base.shutdown();
		}
	}
}
