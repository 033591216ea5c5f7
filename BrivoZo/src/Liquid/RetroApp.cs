#region Using directives

using System;
using System.Collections.Generic;

using BrivoZo.Exec;

#endregion // Using directives

namespace BrivoZo.Liquid
{
  #region RetroApp

  /// <summary>
  /// Provides the ability to compose applications using a menu bar.
  /// The execution is blocking, i.e. the command line program will not
  /// return until the execution has completed.
  /// </summary>
  public class RetroApp : AppKit
  {
    #region Instance Variables

    /// <summary>
    /// The keyboard buffer.
    /// </summary>
    protected Queue<int> keyboardBuffer;

    /// <summary>
    /// The app's view.
    /// </summary>
    protected RetroAppView retroAppView;

    #endregion // Instance Variables

    #region CLR Properties

    /// <summary>
    /// Gets a value indicating whether this instance is keyboard buffer empty.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is keyboard buffer empty; otherwise, <c>false</c>.
    /// </value>
    public bool IsKeyboardBufferEmpty
    {
      get { return keyboardBuffer.Count == 0; }
    }

    #endregion // CLR Properties

    #region Constructor, et al.

    #region Constructors

    /// <summary>
    /// Constructor. RetroApp instances are typically bootstrapped in by the Liquid Deamon.
    /// </summary>
    /// <param name="sandbox">The BrivoZo's Sandbox.</param>
    /// <param name="id">The thread-safe process ID assigned by the BrivoZo's Sandbox.</param>
    public RetroApp(Sandbox sandbox, int id) : base(sandbox, id) { }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string Inspect() { return "RetroApp " + name; }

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
    protected override void setLiquidClass() { name = "RetroApp"; }

    #endregion // Constructor Methods

    #region Internal Methods

    /// <summary>
    /// Initialize after instantiating.
    /// </summary>
    private void init()
    {
      keyboardBuffer = new Queue<int>();
    }

    /// <summary>
    /// Init view.
    /// </summary>
    /// <remarks>
    /// Sub-classes may use the basic pattern below to rebuild the view.
    /// </remarks>
    protected override void initView()
    {
      // The view is sized to the screen, so initScreen must already have run.
      retroAppView = sandbox.ObjectFactory.NewRetroAppView(screen.Width, screen.Height, thisId);
      view = sandbox.ObjectPool.Copy(retroAppView) as View;
      view.IncludeInRenderTree = false;
      view.Show();
      view.Center();
      sandbox.Focus = view;
    }

    #endregion // Internal Methods

    #region External Methods

    #region Draw, Next and Wait Methods

    /// <summary>
    /// Moves the process to the next scheduling state.
    /// </summary>
    public override void Next()
    {
      if (hasFocus())
        sandbox.Focus = view;

      // Wait runs straight after Next unless the process has finished, is waiting or has crashed.
      // This makes the program block like a command-line tool.
      base.Next();

      // Make command-line tool blocking.
      if (!IsFinished && !IsWaiting && !IsCrashed)
        Wait();
    }

    /// <summary>
    /// Clears the keyboard buffer.
    /// </summary>
    public void ClearKeyboardBuffer()
    {
      keyboardBuffer.Clear();
    }

    /// <summary>
    /// Creates the bitmap.
    /// </summary>
    /// <returns>
    /// Returns a pointer to the bitmap created.
    /// </returns>
    public Bitmap CreateBitmap()
    {
      // Requires the view to be a RetroAppView, as set up by initView. Each call replaces any
      // earlier bitmap.
      return (view as RetroAppView).CreateBitmap(screen.Width, screen.Height);
    }

    /// <summary>
    /// Creates the bitmap.
    /// </summary>
    /// <param name="width">The bitmap width.</param>
    /// <param name="height">The bitmap height.</param>
    /// <param name="snap">if set to <c>true</c> snap.</param>
    /// <returns>
    /// Returns a pointer to the bitmap created.
    /// </returns>
    public Bitmap CreateBitmap(int width, int height, bool snap)
    {
      return (view as RetroAppView).CreateBitmap(width, height, snap);
    }

    /// <summary>
    /// Gets the next key from keyboard buffer, 0 if empty.
    /// </summary>
    /// <returns>The next key in the keyboard buffer.</returns>
    public int GetKey()
    {
      // 0 also stands for an empty buffer, so a key code of 0 cannot be told apart from no key.
      if (keyboardBuffer.Count == 0)
        return 0;

      return keyboardBuffer.Dequeue();
    }

    /// <summary>
    /// Peeks at the next key in the keyboard buffer, 0 if empty.
    /// </summary>
    /// <returns>The next key in the keyboard buffer.</returns>
    public int PeekKey()
    {
      if (keyboardBuffer.Count == 0)
        return 0;

      return keyboardBuffer.Peek();
    }

    /// <summary>
    /// Wait until a key is pressed. Use "0" as the key to ignore any
    /// existing keys in the buffer. If wait key gets an escape it exits
    /// on out - the escape key is useful especially if CANCEL is an option.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>
    /// The key.
    /// </returns>
    public int WaitKey(int key = 0)
    {
      // Polled like GLApp.WaitMessage. The first call while running clears the buffer and waits,
      // and each call returns 0 while the buffer is empty.
      if (IsYielding)
      {
        Update();
        return 0;
      } // if

      if (IsRunning)
      {
        ClearKeyboardBuffer();

        SetState(ProcessState.Waiting);
      } // if

      if (screen.IsClosed)
      {
        SetState(ProcessState.Running);
        return 0;
      } // if

      if (key != 0)
      {
        // Keys ahead of the wanted one are dropped. Example: a buffer of 65, 66, 13 with key 13
        // leaves only 13, which is then returned. If the key never arrives, the buffer ends up
        // empty.
        int peekKey = PeekKey();

        while (!IsKeyboardBufferEmpty && peekKey != key)
        {
          GetKey();
          peekKey = PeekKey();
        }
      }

      if (IsKeyboardBufferEmpty)	// Microsoft-style message loop.
      {
        RunMessagePump();
        SetState(ProcessState.Running);
        Update();

        return 0;
      }

      SetState(ProcessState.Running);

      return GetKey();
    }

    #endregion // Draw, Next and Wait Methods

    #region Message and Event Handling

    /// <summary>
    /// On key down.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="key">The key.</param>
    public override void onKeyDown(Object from, Object to, int key)
    {
      // Queued before base handling so GetKey and WaitKey can see the key.
      keyboardBuffer.Enqueue(key);

      base.onKeyDown(from, to, key);
    }

    #endregion // Message and Event Handling

    #endregion // External Methods

    #endregion // Constructor, et al.

    #region Inherited Overrides

    /// <summary>
    /// Shuts down all instance allocations and releases allocated IDs back to their pools.
    /// </summary>
    protected override void shutdown()
    {
      // Freed before base.shutdown, which frees the view as well.
      sandbox.ObjectPool.Free(retroAppView);
      retroAppView = null;

      base.shutdown();

      keyboardBuffer = null;
    }

    #endregion // Inherited Overrides
  }

  #endregion // RetroApp
}
