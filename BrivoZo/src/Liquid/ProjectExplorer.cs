/*
 * Shows a project as a titled panel: a drawn title band, a toolbar of item commands, and a tree
 * view listing the project's items under one root node. SetProject keeps its own pool copy of the
 * project, builds the tree and subscribes to projectChanged. After that, each such event rebuilds
 * the tree. The owning window reads the selection through GetSelected and the TreeView property.
 */
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class ProjectExplorer : Control
	{
		protected string title;
		protected Project project;
		protected TreeView treeView;
		protected ToolBar leftToolBar;

		public TreeView TreeView {
			get {
				return treeView;
			}
		}

		public ProjectExplorer(Sandbox sandbox, int id) : base(sandbox, id) { }

		public override string Inspect()
		{
			return string.Format("ProjectExplorer (Size: {0}x{1})", treeView.DocumentWidth, treeView.DocumentHeight);
		}

		/// <summary>
		/// The title band fills rows y1..y1+24 with a separator line at y1+25. The toolbar starts
		/// at y1+26, and the tree sits below it, filling the rest at height - ToolBarHeight - 26.
		/// </summary>
		public void Constructor(int width, int height, string title)
		{
			Constructor(width, height);
			this.title = title;

			var font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			treeView = sandbox.ObjectFactory.NewTreeView(width, height - Program.ToolBarHeight - 25 - 1, thisId);
			treeView.SetFont(font);
			treeView.SetBorderColor(0xFF808080);
			treeView.SetBackgroundColor(0xFF303030);
			treeView.SetForegroundColor(0xFFFFFFFF);
			treeView.HAlign(HorizontalAlignment.Left);
			treeView.VAlign(VerticalAlignment.Top);
			treeView.Show();
			treeView.Move(x1, y1 + 26 + Program.ToolBarHeight);

			leftToolBar = sandbox.ObjectFactory.NewToolBar(0, Program.ToolBarHeight, HorizontalAlignment.Left, thisId);
			leftToolBar.Show();
			leftToolBar.Move(x1, y1 + 26);
			// Each button names this explorer as its target together with a message name, which
			// the owning ProjectApp handles.
			leftToolBar.AddButton("Create", 101, "Create Document", this, "createProjectItem");
			leftToolBar.AddButton("NoteAdd", 102, "Add Document", this, "addProjectItem");
			leftToolBar.AddSeparator();
			leftToolBar.AddButton("Rename", 104, "Rename Item", this, "renameProjectItem");
			leftToolBar.AddSeparator();
			leftToolBar.AddButton("Delete", 105, "Delete Item", this, "deleteProjectItem");
			leftToolBar.AddSeparator();
		}

		/// <summary>
		/// Rebuilds the tree from scratch, with the project name as root followed by every item in
		/// sorted order. Sort works in place on the list that Contents returns.
		/// </summary>
		protected void parseProject()
		{
			treeView.Clear();
			var projectNode = treeView.Add(0, -1, project.Name, true);
			List<string> contents = project.Contents;
			contents.Sort();
			for (int i = 0; i < contents.Count; i++)
			{
				var caption = contents[i];
				treeView.Add(projectNode, -1, caption, false);
			}
		}

		/// <summary>
		/// Returns "" when nothing is selected; the root node yields the project name.
		/// </summary>
		public string GetSelected()
		{
			var treeNode = treeView.Selected;
			if (treeNode == null) { return ""; }
			return treeNode.Caption;
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);

			// Keeps the tree below the title band and toolbar, subtracting the same 26 pixels plus
			// toolbar height as the Constructor.
			treeView.Resize(width, height - 25 - Program.ToolBarHeight - 1);
		}

		/// <summary>
		/// The same project again is ignored. Otherwise the previous copy is freed, and a new pool
		/// copy is stored and parsed. The subscription goes to the project passed in.
		/// </summary>
		public void SetProject(Project project)
		{
			if (project == null) {
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (this.project != project) {
				sandbox.ObjectPool.Free(this.project);
				this.project = null;

				this.project = sandbox.ObjectPool.Copy(project) as Project;
				parseProject();
				SubscribeEvent(project, "projectChanged");
			}
		}

		protected override void eventHandler(Event evt)
		{
			base.eventHandler(evt);

			if (evt.Type == "projectChanged") {
				parseProject();
			}
		}


		protected override void render(Ortho gl)
		{
			base.render(gl);
			
			var font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);

			gl.SetFont(font);
			gl.Ink = Sprockets.Color.LiquidBlue;
			gl.RectangleFill(x1, y1, x2, y1 + 24);
			gl.Ink = Sprockets.Color.Black;
			// The title is drawn twice, black one pixel down and right and then white, to give it
			// a shadow.
			gl.Print(cx + 1, y1 + 12 + 1, title, HorizontalAlignment.Center, VerticalAlignment.Center);
			gl.Ink = Sprockets.Color.White;
			gl.Print(cx, y1 + 12, title, HorizontalAlignment.Center, VerticalAlignment.Center);

			gl.Ink = Sprockets.Color.Black;
			gl.Line(x1, y1 + 25, x2, y1 + 25);
			
			gl.Ink = Sprockets.Color.White;
			gl.RectangleFill(x1, y1 + 26, x2, y1 + 26 + Program.ToolBarHeight - 2);
			gl.Ink = Sprockets.Color.Black;
			gl.Line(x1, y1 + 26 + Program.ToolBarHeight - 1, x2, y1 + 26 + Program.ToolBarHeight - 1);
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(project);
			project = null;

			sandbox.ObjectPool.Free(treeView);
			treeView = null;

			sandbox.ObjectPool.Free(leftToolBar);
			leftToolBar = null;

			base.shutdown();
		}
	}
}
