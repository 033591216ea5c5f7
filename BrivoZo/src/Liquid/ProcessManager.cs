/*
 * Opens a resizable, captioned 3D window whose content is a ProcessManagerView of 320x328.
 * initWindow passes processManagerView to NewWindow, so it depends on initView having created that
 * view first. The view is held twice: the factory-made processManagerView and the pool copy stored
 * in view. Once the window is open, focus is given to the view and re-given on each Next while the
 * applet has focus. When the window reports Closed, the applet sends itself forceProcessExit.
 * shutdown frees the view from the pool before the base shutdown runs.
 */
using System;

using LiquidCompiler;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

using IO = System.IO;

namespace BrivoZo.Liquid
{
  //----------------------------------------------------------------------------
  // ProcessManager is a floating window for overseeing running processes
  //----------------------------------------------------------------------------
  public class ProcessManager : AppletKit
    {
    /// <summary>
    /// The view created by the factory; it is used for the window content and for focus, and freed
    /// in shutdown.
    /// </summary>
    protected ProcessManagerView processManagerView;
    //------------------------------------------------------------------------
    // Constructor
    //------------------------------------------------------------------------
    public ProcessManager(Sandbox sandbox, int id)
      : base(sandbox, id)
      {
      }

    public override string Inspect()
      {
      return "ProcessManager";
      }
    //------------------------------------------------------------------------
    // Constructor
    //------------------------------------------------------------------------
    public void Constructor()
      {
      // Runs the base setup with an empty string, then the one-time init, whose body is empty.
      Constructor("");
      init();
      }
    //------------------------------------------------------------------------
    // Set liquid class
    //------------------------------------------------------------------------
    protected override void setLiquidClass()
      {
      // This name is also passed to NewWindow in initWindow.
      name = "ProcessManager";
      }
    //------------------------------------------------------------------------
    // One-time initialization
    //------------------------------------------------------------------------
    private void init()
      {
      }
    //------------------------------------------------------------------------
    // Initialize view
    //------------------------------------------------------------------------
    protected override void initView()
      {
      processManagerView = sandbox.ObjectFactory.NewProcessManagerView(320, 328, thisId);
      // The as-cast leaves view null if the pool copy is not a View.
      view = sandbox.ObjectPool.Copy(processManagerView) as View;
      }
    //------------------------------------------------------------------------
    // Initialize window
    //------------------------------------------------------------------------
    protected override void initWindow()
      {
      var windowKitBitflag = WindowKitBitFlag.Default;
      var windowBitFlag = WindowBitFlag.ThreeD |
        WindowBitFlag.Caption |
        WindowBitFlag.MinMax |
        WindowBitFlag.Resizable |
        WindowBitFlag.UnlimitedX |
        WindowBitFlag.UnlimitedY;
      window = sandbox.ObjectFactory.NewWindow(name, processManagerView, windowKitBitflag, windowBitFlag, thisId);
      // The window is opened before subscribing to its state changes and before focus moves to the
      // view.
      open();
      SubscribeEvent(window, "windowStateChanged");
      sandbox.Focus = processManagerView;
      }

    public override void Next()
      {
      // Focus is given back to the view on each Next before base.Next runs, but only while the
      // applet has focus.
      if (hasFocus())
        {
        sandbox.Focus = processManagerView;
        }
      base.Next();
      }

    /// <summary>
    /// Overrides Wait with an empty body, so no waiting is done here.
    /// </summary>
    public override void Wait()
      {
      }

    protected override void eventHandler(Event evt)
      {
      base.eventHandler(evt);
      // Acts only on this window's state-change events whose parameter parses to
      // WindowState.Closed.
      if (evt.From == window && evt.Type == "windowStateChanged" && Util.Int(evt.Parameters) == (int)WindowState.Closed)
        {
        // The applet sends the exit request to itself when its window is closed.
        SendMessage(this, "forceProcessExit", "");
        }
      }

    protected override void shutdown()
      {
      // The pooled view is freed and the reference cleared before the base shutdown.
      sandbox.ObjectPool.Free(processManagerView);
      processManagerView = null;

      base.shutdown();
      }
    }
  }
