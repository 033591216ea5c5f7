/*
 * Draws the explorer panel: a title strip, a tool bar row split into left and right bars, and a
 * tree of the solution's files below. SetSolution takes a pool reference to the solution, builds
 * the tree and subscribes to projectChanged, after which every such event rebuilds the tree from
 * Contents. The tool bar buttons send createProjectItem, addProjectItem, renameProjectItem,
 * deleteProjectItem, build and publish messages addressed to this control. GetSelected reports the
 * selected caption for the handler of those messages to act on.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{

  public class SolutionExplorer : Control
  {
    protected string title;
    protected Solution solution;
    protected TreeView treeView;
    protected ToolBar leftToolBar;
    protected ToolBar rightToolBar;

    public TreeView TreeView { get { return treeView; } }

    public SolutionExplorer(Sandbox sandbox, int id)
      : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
      return String.Format("SolutionExplorer (Size: {0}x{1})", treeView.DocumentWidth, treeView.DocumentHeight);
    }

    /// <summary>
    /// Layout stacks from the top: a 25-pixel title strip plus a 1-pixel line, the tool bar row,
    /// then the tree filling the remaining height.
    /// </summary>
    public void Constructor(int width, int height, string title)
    {
      Constructor(width, height);
      this.title = title;

      Font titleFont = sandbox.GetResourceFont("Sans", 15);

      treeView = sandbox.ObjectFactory.NewTreeView(width, height - Program.ToolBarHeight - 25 - 1, thisId);
      treeView.SetFont(titleFont);
      treeView.SetBorderColor(0xff808080);
      treeView.SetBackgroundColor(0xff303030);
      treeView.SetForegroundColor(0xffffffff);
      treeView.HAlign(HorizontalAlignment.Left);
      treeView.VAlign(VerticalAlignment.Top);
      treeView.Show();
      treeView.Move(x1, y1 + 25 + 1 + Program.ToolBarHeight);

      leftToolBar = sandbox.ObjectFactory.NewToolBar(0, Program.ToolBarHeight, HorizontalAlignment.Left, thisId);
      leftToolBar.Show();
      leftToolBar.Move(x1, y1 + 25 + 1);
      // The last argument of each button is the message type sent for this explorer, matching the
      // names Creator handles.
      leftToolBar.AddButton("Create", 101, "Create Document", this, "createProjectItem");
      leftToolBar.AddButton("NoteAdd", 102, "Add Document", this, "addProjectItem");
      leftToolBar.AddSeparator();
      leftToolBar.AddButton("Rename", 104, "Rename Item", this, "renameProjectItem");
      leftToolBar.AddSeparator();
      leftToolBar.AddButton("Delete", 105, "Delete Item", this, "deleteProjectItem");
      leftToolBar.AddSeparator();

      rightToolBar = sandbox.ObjectFactory.NewToolBar(0, Program.ToolBarHeight, HorizontalAlignment.Right, thisId);
      rightToolBar.Show();
      rightToolBar.Move(x2, y1 + 25 + 1);
      rightToolBar.AddSeparator();
      rightToolBar.AddButton("Build", 101, "Build", this, "build");
      rightToolBar.AddSeparator();
      rightToolBar.AddButton("Publish", 102, "Publish", this, "publish");
    }

    protected void parseSolution()
    {
      treeView.Clear();

      // Rebuilds from scratch: a root node named after the solution, with Code, Assets and Other
      // groups beneath it.
      int publishedItemID = treeView.Add(0, -1, solution.Name, true);
      int codeItemID = treeView.Add(publishedItemID, -1, "Code", true);
      int assetsItemID = treeView.Add(publishedItemID, -1, "Assets", true);
      int supportItemID = treeView.Add(publishedItemID, -1, "Other", false);

      List<string> entries = solution.Contents;
      // Sorting first makes each group list its files in sorted order.
      entries.Sort();
      for (int i = 0; i < entries.Count; i++)
      {
        string entry = entries[i];
        string ext = Path.GetExtension(entry);
        // .ldc and .ldi files go under Code, files the file manager reports as assets under
        // Assets, and everything else under Other.
        if (ext == ".ldc" || ext == ".ldi")
          treeView.Add(codeItemID, -1, entry, false);
        else if (process.FileManager.IsAsset(entry))
          treeView.Add(assetsItemID, -1, entry, false);
        else
          treeView.Add(supportItemID, -1, entry, false);
      }
    }

    public string GetSelected()
    {
      TreeView.TreeNode selectedNode = treeView.Selected;

      // No selection gives an empty string; root and group captions are returned too, so callers
      // check the result against Contents.
      if (selectedNode == null)
        return "";

      return selectedNode.Caption;
    }

    public override void Resize(int width, int height)
    {
      base.Resize(width, height);
      // The tree loses the title strip and tool bar height; the right tool bar is re-anchored to
      // the new right edge.
      treeView.Resize(width, height - 25 - Program.ToolBarHeight - 1);
      rightToolBar.Move(x2, y1 + 25 + 1);
    }

    public void SetSolution(Solution solution)
    {
      // A null solution raises NullObject and keeps the current one.
      if (solution == null)
      {
        RaiseError(ErrorCode.NullObject, "");
        return;
      }

      // Passing the same solution again does nothing; otherwise the old reference is freed, a new
      // one taken, the tree rebuilt and projectChanged subscribed.
      if (this.solution != solution)
      {
        sandbox.ObjectPool.Free(this.solution);
        this.solution = null;

        this.solution = sandbox.ObjectPool.Copy(solution) as Solution;

        parseSolution();

        SubscribeEvent(solution, "projectChanged");
      }
    }

    protected override void eventHandler(Event evt)
    {
      base.eventHandler(evt);

      // Any projectChanged event reaching this handler rebuilds the whole tree.
      if (evt.Type == "projectChanged")
        parseSolution();
    }

    protected override void render(Ortho gl)
    {
      base.render(gl);

      Font boldFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);

      gl.SetFont(boldFont);
      gl.Ink = Color.LiquidBlue;
      // Draws a 24-pixel blue title bar. The title is printed in black 1 pixel down and right,
      // then in white on top, giving a shadow. A white band behind the tool bars follows, edged
      // with black lines.
      gl.RectangleFill(x1, y1, x2, y1 + 24);
      gl.Ink = 0xff000000;
      gl.Print(cx + 1, y1 + 24 / 2 + 1, title, HorizontalAlignment.Center, VerticalAlignment.Center);
      gl.Ink = 0xffffffff;
      gl.Print(cx, y1 + 24 / 2, title, HorizontalAlignment.Center, VerticalAlignment.Center);
      gl.Ink = 0xff000000;
      gl.Line(x1, y1 + 24 + 1, x2, y1 + 24 + 1);
      gl.Ink = 0xffffffff;
      gl.RectangleFill(x1, y1 + 26, x2, y1 + 26 + Program.ToolBarHeight - 2);
      gl.Ink = 0xff000000;
      gl.Line(x1, y1 + 26 + Program.ToolBarHeight - 1, x2, y1 + 26 + Program.ToolBarHeight - 1);
    }

    protected override void shutdown()
    {
      // Frees the solution reference and child widgets before base shutdown.
      sandbox.ObjectPool.Free(solution);
      solution = null;

      sandbox.ObjectPool.Free(treeView);
      treeView = null;

      sandbox.ObjectPool.Free(leftToolBar);
      leftToolBar = null;

      sandbox.ObjectPool.Free(rightToolBar);
      rightToolBar = null;

      base.shutdown();
    }
  }

}
