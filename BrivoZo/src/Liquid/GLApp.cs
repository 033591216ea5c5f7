#region Using directives

using System;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

#endregion // Using directives

namespace BrivoZo.Liquid
{
  #region GLApp

  /// <summary>
  /// Provides the ability to compose OpenGL applications using a menu bar.
  /// </summary>
  public class GLApp : AppKit
  {
    #region Constructor, et al.

    #region Constructors

    /// <summary>
    /// Constructor. GLApp instances are typically bootstrapped in by the Liquid Deamon.
    /// </summary>
    /// <param name="sandbox">The BrivoZo's Sandbox.</param>
    /// <param name="id">The thread-safe process ID assigned by the BrivoZo's Sandbox.</param>
    public GLApp(Sandbox sandbox, int id) : base(sandbox, id) { }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string Inspect() { return "GLApp " + name; }

    #endregion // Constructors

    #region Constructor Methods

    /// <summary>
    /// Constructor method. Used to chain constructors. Use this constructor to run
    /// the current executable.
    /// </summary>
    /// <param name="arguments">The command-line arguments.</param>
    public new void Constructor(string arguments)
    {
      base.Constructor(arguments);

      init();
    }

    /// <summary>
    /// Constructor method. Used to chain constructors.
    /// Use this constructor to run the specified LiquidCompiler or Scriptics executable.
    /// </summary>
    /// <param name="path">The path to the LiquidCompiler or Scriptics executable file to run in this process.</param>
    /// <param name="arguments">The command-line arguments.</param>
    public new void Constructor(string path, string arguments)
    {
      base.Constructor(path, arguments);

      init();
    }

    /// <summary>
    /// Sets the LiquidClass for this instance.
    /// </summary>
    protected override void setLiquidClass() { name = "GLApp"; }

    #endregion // Constructor Methods

    #region Internal Methods

    /// <summary>
    /// Initialize after instantiating.
    /// </summary>
    private void init()
    {
    }

    /// <summary>
    /// Init view.
    /// </summary>
    /// <remarks>
    /// Sub-classes override this to build the view.
    /// </remarks>
    protected override void initView()
    {
      // Used to initialize the view.
    }

    #endregion // Internal Methods

    #region External Methods

    #region Draw, Next and Wait Methods

    /// <summary>
    /// Draws this instance.
    /// </summary>
    public override void Draw()
    {
      Framebuffer frameBuffer = screen.BackingStore;
      Ortho ortho = frameBuffer.Ortho;
      Perspective perspective = frameBuffer.Perspective;

      if (timeToRender)
      {
        screen.Clear();

        // The 3D pass runs only when the process has perspective children.
        if (sandbox.ObjectTrees.HasRenderChildren(thisId, perspective))
        {
          // Uses a 45-degree field of view and an aspect ratio taken from the framebuffer (800x600
          // gives 1.333). The near plane is 1 and the far plane 1000. The depth buffer is cleared
          // to the value set by ClearDepth.
          perspective.View(45, (double)frameBuffer.Width / (double)frameBuffer.Height, 1, 1000);
          perspective.ClearDepth(clearDepth);
          perspective.ClearDepthBuffer();

          sandbox.ObjectTrees.RenderChildren(thisId, perspective);

          // The ortho depth buffer is reset to 1 after the 3D pass, so 2D children and the modal
          // window drawn next are not tested against 3D depth values.
          ortho.View(frameBuffer.Width, frameBuffer.Height);
          ortho.ClearDepth(1);
          ortho.ClearDepthBuffer();
        }

        sandbox.ObjectTrees.RenderChildren(thisId, ortho);

        if (modalWindow != null)
        {
          ortho.DepthLink(0, 0);	// 0 = windows, 1 = menu bars. 0 = high priority, 1000 = low priority.

          if (dimScreen)
          {
            ortho.Ink = 0xA0000000;
            ortho.RectangleFill(0, 0, frameBuffer.Width - 1, frameBuffer.Height - 1);
          } // if

          if (modalWindow.IsVisible)
            modalWindow.VRender(modalWindow.LiquidClass, ortho);
        } // if modalWindow

        SaveEndDepthValue();

        timeToRender = false;
      }
      else
        RestoreEndDepthValue();
    }

    /// <summary>
    /// Moves the process to the next scheduling state.
    /// </summary>
    public override void Next()
    {
      // While the app has focus, focus moves to its view on each cycle.
      if (hasFocus())
        sandbox.Focus = view;

      base.Next();
    }

    /// <summary>
    /// Clears the message queue.
    /// </summary>
    public void ClearMessageQueue()
    {
      while (messageQueue.Count != 0)
      {
        // Each discarded message goes back to the pool.
        Message message = messageQueue.Dequeue();
        sandbox.ObjectPool.Free(message);
      } // while
    }

    /// <summary>
    /// Dequeue the message queue.
    /// </summary>
    /// <returns>Returns the first entry in queue or null if queue is empty.</returns>
    public Message DequeueMessage()
    {
      if (messageQueue.Count == 0)
        return null;

      // The message is not freed here; the caller receives it.
      return messageQueue.Dequeue();
    }

    /// <summary>
    /// Evolves the app to the next scheduling state.
    /// </summary>
    public void Evolve()
    {
      // Meant to be polled. While yielding it only updates; while running it switches to waiting
      // and drains the queue.
      if (IsYielding)
      {
        Update();
        return;
      } // if

      if (IsRunning)
        SetState(ProcessState.Waiting);

      if (screen.IsClosed)
      {
        SetState(ProcessState.Running);
        return;
      } // if

      while (messageQueue.Count != 0)
      {
        Message message = messageQueue.Dequeue();

        // Escape stops the draining; messages behind it stay queued for the next call.
        if (message.Type == "keyDown" && message.Parameters == "27")
        {
          // Escape key pressed.

          sandbox.ObjectPool.Free(message);

          SetState(ProcessState.Running);
          return;
        }
        else
        {
          message.Dispatch();

          sandbox.ObjectPool.Free(message);
        } // if
      } // while

      SetState(ProcessState.Running);
      Update();
    }

    /// <summary>
    /// Evolves once.
    /// </summary>
    public void EvolveOnce()
    {
      // Unlike Evolve, a call in the waiting state only resumes running, so successive calls
      // alternate between draining and resuming.
      if (IsWaiting)
      {
        SetState(ProcessState.Running);
        return;
      } // if

      if (IsYielding)
      {
        Update();
        return;
      } // if

      if (IsRunning)
        SetState(ProcessState.Waiting);

      if (screen.IsClosed)
      {
        SetState(ProcessState.Running);
        return;
      } // if

      while (messageQueue.Count != 0)
      {
        Message message = messageQueue.Dequeue();

        if (message.Type == "keyDown" && message.Parameters == "27")
        {
          // Escape key pressed.

          sandbox.ObjectPool.Free(message);

          SetState(ProcessState.Running);
          return;
        }
        else
        {
          message.Dispatch();

          sandbox.ObjectPool.Free(message);
        } // if
      } // while

      SetState(ProcessState.Running);
      Update();
    }

    /// <summary>
    /// Determines whether the message queue is empty.
    /// </summary>
    /// <returns>
    /// Returns a boolean if queue is empty.
    /// </returns>
    public bool IsMessageQueueEmpty()
    {
      return messageQueue.Count == 0;
    }

    /// <summary>
    /// Peeks the message queue.
    /// </summary>
    /// <returns>Returns the first entry in queue or null if queue is empty.</returns>
    public Message PeekMessage()
    {
      Message localMessage = null;

      if (messageQueue.Count != 0)
        localMessage = messageQueue.Peek();

      // ObjectPool.Copy is called on the peeked message, which also stays at the head of the
      // queue. On an empty queue it is called with null.
      sandbox.ObjectPool.Copy(localMessage);

      return localMessage;
    }

    /// <summary>
    /// Shows a modal window.
    /// </summary>
    /// <param name="window">The window to display.</param>
    /// <returns>
    /// Returns the return value from the modal window.
    /// </returns>
    public int ShowModal(Window window)
    {
      // Polled like Evolve. The first call while running opens the window and waits. Later calls
      // return 0 until Wait has closed and cleared the modal window, then return the window's
      // value, so 0 also means "not yet".
      if (IsYielding)
      {
        Update();

        return 0;
      } // if

      if (IsRunning)
      {
        InternalShowModal(window, true);
        SetState(ProcessState.Waiting);
      } // if

      if (screen.IsClosed)
      {
        SetState(ProcessState.Running);
        return 0;
      }

      if (modalWindow != null)
        return 0;

      SetState(ProcessState.Running);

      // Read from the window passed in, whose value InternalShowModal reset to 0.
      return window.ReturnValue;
    }

    /// <summary>
    /// Shows a modeless window.
    /// </summary>
    /// <param name="window">The window to display.</param>
    public void ShowModeless(Window window)
    {
      window.Open();
    }

    /// <summary>
    /// Waits for a message to arrive in the message queue.
    /// </summary>
    /// <remarks>
    /// This is different from a conventional message loop.  Here, we don't wait until
    /// there is a message, but if there is no message, we return immediately with null. 
    /// </remarks>
    /// <returns>Pointer to an message if one is available, otherwise it returns null if no messages.</returns>
    public Message WaitMessage()
    {
      if (IsYielding)
      {
        Update();
        return null;
      } // if

      if (IsRunning)
      {
        // Messages queued before the wait began are discarded.
        ClearMessageQueue();

        SetState(ProcessState.Waiting);
      } // if

      if (screen.IsClosed)
      {
        SetState(ProcessState.Running);
        return null;
      } // if

      // On an empty queue the call returns null right after pumping messages, instead of blocking.
      if (IsMessageQueueEmpty())	// Microsoft-style message loop.
      {
        RunMessagePump();
        SetState(ProcessState.Running);
        Update();

        return null;
      }

      SetState(ProcessState.Running);

      return DequeueMessage();
    }

    #endregion // Draw, Next and Wait Methods

    #endregion // External Methods

    #endregion // Constructor, et al.

    #region Inherited Overrides

    /// <summary>
    /// Shuts down all instance allocations and releases allocated IDs back to their pools.
    /// </summary>
    protected override void shutdown()
    {
      base.shutdown();
    }

    #endregion // Inherited Overrides
  }

  #endregion // GLApp
}
