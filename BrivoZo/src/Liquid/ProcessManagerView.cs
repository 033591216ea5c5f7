/*
 * Lists processes in a tree whose root has two branches: one for BackgroundProcess instances and
 * one for all other processes. treeNodes maps each process ThisId to its tree node, so a remove
 * event carrying only an id can find the node to delete. Constructor creates the map, fills the
 * tree from sandbox.Processes through Refresh, and then subscribes to the Root's processAdd and
 * processRemove events. Those events carry the process id in their parameters. Ids already in the
 * map are skipped, so a process shows at most once per map entry.
 */
using System;
using System.Collections.Generic;

using LiquidCompiler;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

using IO = System.IO;

namespace BrivoZo.Liquid
  {
  //----------------------------------------------------------------------------
  // ProcessManagerView is a view for listing processes
  //----------------------------------------------------------------------------
  public class ProcessManagerView : TreeView
    {
    /// <summary>
    /// Maps a process ThisId to the id of its tree node.
    /// </summary>
    protected Dictionary<int, int> treeNodes;
    /// <summary>
    /// These are the node ids of the two branches set by Refresh; addProcess attaches new entries
    /// under them.
    /// </summary>
    protected int backgroundProcessesNode;
    protected int processesNode;
    //------------------------------------------------------------------------
    // Constructor
    //------------------------------------------------------------------------
    public ProcessManagerView(Sandbox sandbox, int id)
      : base(sandbox, id)
      {
      }

    public override string Inspect()
      {
      return String.Format("ProcessManagerView (Size: {0}x{1})", width, height);
      }
    //------------------------------------------------------------------------
    // Constructor
    //------------------------------------------------------------------------
    public void Constructor(int width, int height)
      {
      base.Constructor(width, height);
      ShowIcons();
      SetBorderColor(0xff000000);
      SetBackgroundColor(0xff101010);
      SetForegroundColor(0xffffffff);

      // The map must exist before Refresh, because addProcess reads it.
      treeNodes = new Dictionary<int, int>();
      Refresh();
      Root root = sandbox.Root;
      SubscribeEvent(root, "processAdd");
      SubscribeEvent(root, "processRemove");
      }
    //------------------------------------------------------------------------
    // Get icon for process
    //------------------------------------------------------------------------
    private int getIcon(Process process)
      {
      // ProjectKit processes get icon 100 and all others get 303.
      if (process is ProjectKit)
        {
        return 100;
        }
      return 303;
      }
    //------------------------------------------------------------------------
    // Add process to tree
    //------------------------------------------------------------------------
    private void addProcess(Process process)
      {
      // An id that is already mapped is ignored, so repeated add events or an add after Refresh do
      // not create duplicate nodes.
      if (treeNodes.ContainsKey(process.ThisId) == false)
        {
        int icon = getIcon(process);
        // BackgroundProcess instances go under the background branch, and everything else goes
        // under Processes.
        if (process is BackgroundProcess backgroundProcess)
          {
          int newNode = Add(backgroundProcessesNode, icon, backgroundProcess.Name, false);
          treeNodes.Add(backgroundProcess.ThisId, newNode);
          }
        else
          {
          int newNode = Add(processesNode, icon, process.Name, false);
          treeNodes.Add(process.ThisId, newNode);
          }
        }
      }
    //------------------------------------------------------------------------
    // Refresh
    //------------------------------------------------------------------------
    public void Refresh()
      {
      // Each call adds a new root with both branches and repoints the branch fields. Processes
      // already in treeNodes are skipped by addProcess, so they stay where they were.
      int root = Add(0, (int)CustomBmp.ProcessManager, "Process Manager", true);
      backgroundProcessesNode = Add(root, (int)CustomBmp.ProcessManager, "Background Processes", true);
      processesNode = Add(root, (int)CustomBmp.ProcessManager, "Processes", true);
      foreach (Process process in sandbox.Processes)
        {
        addProcess(process);
        }
      }
    //------------------------------------------------------------------------
    // Respond to events
    //------------------------------------------------------------------------
    protected override void eventHandler(Event evt)
      {
      base.eventHandler(evt);
      Root root = sandbox.Root;
      // Only events sent by the sandbox Root are handled; their parameters hold the process id.
      if (evt.From == root)
        {
        int processId = Util.Int(evt.Parameters);
        if (evt.Type == "processAdd")
          {
          // If the id does not resolve to a Process in the pool, it is ignored.
          Process process = sandbox.ObjectPool[processId] as Process;
          if (process != null)
            {
            addProcess(process);
            }
          }
        else
        if (evt.Type == "processRemove")
          {
          // Ids with no node are ignored, so a repeated or unknown remove does nothing.
          if (treeNodes.ContainsKey(processId) == true)
            {
            int removeNode = treeNodes[processId];
            // The node is removed from the tree first and then from the map, so a later add of the
            // same id can create a new node.
            Remove(removeNode);
            treeNodes.Remove(processId);
            }
          }
        }
      }
    //------------------------------------------------------------------------
    // Render
    //------------------------------------------------------------------------
    protected override void render(Ortho gl)
      {
      // Drawing is left entirely to TreeView.
      base.render(gl);
      }
    //------------------------------------------------------------------------
    // Shutdown
    //------------------------------------------------------------------------
    protected override void shutdown()
      {
      // Only the base shutdown runs; the event subscriptions and the map are not cleared here.
      base.shutdown();
      }
    }
  }
