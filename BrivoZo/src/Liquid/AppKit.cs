#region Using directives

using System;
using System.IO;
using System.Windows.Forms;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

#endregion // Using directives

namespace BrivoZo.Liquid
{
  #region AppKit

  /// <summary>
  /// Provides the ability to compose applications using a menu bar.
  /// </summary>
  public class AppKit : Process
  {
    #region Instance Variables

    /// <summary>
    /// The time to render flag.
    /// </summary>
    protected bool timeToRender;

    /// <summary>
    /// The isBackdrop flag.
    /// </summary>
    protected bool isBackdrop;

    /// <summary>
    /// The menu bar.
    /// </summary>
    protected MenuBar menuBar;

    /// <summary>
    /// The process menu.
    /// </summary>
    protected Menu processMenu;

    /// <summary>
    /// The screen.
    /// </summary>
    protected Screen screen;

    // Screen / View Framework

    /// <summary>
    /// The original value of the OpenGL buffer when cleared.
    /// </summary>
    protected float clearDepth;

    /// <summary>
    /// The original value of the OpenGL depth buffer before Draw() is called.
    /// </summary>
    /// <remarks>
    /// This is necessary because frames of WebApps and VRApps can alter the depth buffer.
    /// </remarks>
    protected int endDepthValue;

    /// <summary>
    /// The view (used to composite modeless applications). 
    /// Clients may read but not write to this instance variable.
    /// </summary>
    protected View view;

    /// <summary>
    /// The modal window (here only for modal process window maintenance). 
    /// Clients may read but not write to this instance variable.
    /// </summary>
    protected Window modalWindow;

    /// <summary>
    /// The dim screen.
    /// </summary>
    /// <remarks>
    /// True if the background screen is dimmed, false otherwise.
    /// </remarks>
    protected bool dimScreen;

    /// <summary>
    /// The window handler.
    /// </summary>
    protected WindowHandler windowHandler;

    /// <summary>
    /// The window post handler.
    /// </summary>
    protected WindowPostHandler windowPostHandler;

    /// <summary>
    /// The x.
    /// </summary>
    protected int X;

    /// <summary>
    /// The y.
    /// </summary>
    protected int Y;

    /// <summary>
    /// The clicked x.
    /// </summary>
    protected int clickedX;

    /// <summary>
    /// The clicked y.
    /// </summary>
    protected int clickedY;

    //
    // ExitBox
    //
    /// <summary>
    /// Whether to say: Beep.
    /// </summary>
    /// <remarks>
    /// True to beep, false to not.
    /// </remarks>
    protected bool beep;

    /// <summary>
    /// The close caption.
    /// </summary>
    protected string closeCaption;

    //
    // About Box
    //
    /// <summary>
    /// Show: About.
    /// </summary>
    /// <remarks>
    /// True to show, false to not.
    /// </remarks>
    protected bool aboutBox;

    /// <summary>
    /// The first line of text to display in the about box.
    /// </summary>
    protected string aboutLine1;

    /// <summary>
    /// The second line of text to display in the about box.
    /// </summary>
    protected string aboutLine2;

    /// <summary>
    /// The third line of text to display in the about box.
    /// </summary>
    protected string aboutLine3;

    #endregion // Instance Variables

    #region CLR Properties

    /// <summary>
    /// Gets the is backdrop.
    /// </summary>
    /// <value>
    /// The is backdrop.
    /// </value>
    public bool IsBackdrop
    {
      get { return isBackdrop; }
    }

    /// <summary>
    /// Gets the menu bar.
    /// </summary>
    /// <value>
    /// The menu bar.
    /// </value>
    public MenuBar MenuBar
    {
      get { return menuBar; }
    }

    /// <summary>
    /// Gets the screen.
    /// </summary>
    /// <value>
    /// The screen.
    /// </value>
    public Screen Screen
    {
      get { return screen; }
    }

    /// <summary>
    /// Gets the view. Clients may read but not write to this instance variable.
    /// </summary>
    /// <value>
    /// The view.
    /// </value>
    public View View
    {
      get { return view; }
    }

    /// <summary>
    /// Gets the modal window. Here only for modal process window maintenance.
    /// </summary>
    /// <value>
    /// The modal window.
    /// </value>
    public Window ModalWindow
    {
      get { return modalWindow; }
    }

    #endregion // CLR Properties

    #region Constructor, et al.

    #region Constructors

    /// <summary>
    /// Constructor. AppKit instances are typically bootstrapped in by the Liquid Deamon.
    /// </summary>
    /// <param name="sandbox">The BrivoZo's Sandbox.</param>
    /// <param name="id">The thread-safe process ID assigned by the BrivoZo's Sandbox.</param>
    public AppKit(Sandbox sandbox, int id) : base(sandbox, id) { }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string Inspect() { return "AppKit " + name; }

    #endregion // Constructors

    #region Constructor Methods

    /// <summary>
    /// Constructor method. Used to chain constructors. Use this constructor to run
    /// the current executable.
    /// </summary>
    /// <param name="arguments">The command-line arguments.</param>
    public void Constructor(string arguments)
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
    public void Constructor(string path, string arguments)
    {
      base.Constructor(path, arguments);

      init();
    }

    /// <summary>
    /// Sets the LiquidClass for this instance.
    /// </summary>
    protected override void setLiquidClass() { name = "AppKit"; }

    #endregion // Constructor Methods

    #region Internal Methods

    /// <summary>
    /// Initialize after instantiating.
    /// </summary>
    private void init()
    {
      // Set first, before the screen, menu bar and view are built.
      PCB.Quantum = 5000;

      // True so the first Draw call renders a full frame instead of only restoring the saved depth
      // value.
      timeToRender = true;

      //
      // Exit: Are you sure?
      //
      beep = false;
      // An empty caption makes processCloseRequest exit at once without asking; ExitBox sets a
      // caption so the user is asked first.
      closeCaption = "";

      //
      // About Box
      //
      aboutBox = false;

      // Order matters: initView runs after initScreen because subclasses size their view from the
      // screen. The screen is refreshed and handed to the compositor only after the menu bar and
      // view exist.
      initScreen();
      initMenuBar();
      initView();
      screen.Refresh(true);
      sandbox.Compositor.AddScreen(screen);
    }

    /// <summary>
    /// Init screen.
    /// </summary>
    protected virtual void initScreen()
    {
      int width = Program.ScreenWidth;
      int height = Program.ScreenHeight;

      // The "width" and "height" properties, when present, replace the program's screen size.
      if (properties.ContainsKey("width"))
        width = Util.Int(properties["width"]);
      if (properties.ContainsKey("height"))
        height = Util.Int(properties["height"]);


      // Computed before init adds this screen to the compositor, so only a process whose screen is
      // the first one becomes the backdrop. A backdrop's screen is never closed or opened; close()
      // stops the process instead.
      isBackdrop = (sandbox.Compositor.Screens.Count == 0);

      screen = sandbox.ObjectFactory.NewScreen(width, height, thisId);
      screen.IncludeInRenderTree = false;
      screen.Show();

      clearDepth = 1;
      endDepthValue = 0;

      // Lets eventHandler see this screen's state changes and broadcast processRemoving.
      SubscribeEvent(screen, "screenStateChanged");
    }

    /// <summary>
    /// Initialize the menu bar.
    /// </summary>
    protected virtual void initMenuBar()
    {
      menuBar = sandbox.ObjectFactory.NewMenuBar(thisId);
      // The menu is titled with the process name. Item order matters: AboutBox enables item 0 of
      // menu 0, which is the About entry added first here.
      processMenu = menuBar.NewMenu(process.Name);

      processMenu.AddMenuItem(MenuState.Grayed, 0, "About", "about", "");
      processMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
      processMenu.AddMenuItem(MenuState.Grayed, 0, "Settings", "settings", "");
      processMenu.AddMenuItem(MenuState.Grayed, 0, "Check for Updates", "checkForUpdates", "");
      processMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
      // Quit is the only item enabled from the start. It sends processCloseRequest, which may ask
      // before exiting.
      processMenu.AddMenuItem(MenuState.Enabled, 0, "Quit", "processCloseRequest", "");
      menuBar.AddMenu(processMenu);

      menuBar.IncludeInRenderTree = false;
      menuBar.Show();
    }

    /// <summary>
    /// Init view.
    /// </summary>
    /// <remarks>
    /// Sub-classes override this to build the view.
    /// </remarks>
    protected virtual void initView()
    {
      // Used to initialize view.
    }

    #endregion // Internal Methods

    #region External Methods

    /// <summary>
    /// Draws this AppKit.
    /// </summary>
    public virtual void Draw()
    {
      Framebuffer frameBuffer = screen.BackingStore;
      Ortho ortho = frameBuffer.Ortho;
      Perspective perspective = frameBuffer.Perspective;

      // A full frame is drawn only after Next or Wait has set timeToRender. On other calls only
      // the saved depth value is restored, so later drawing continues from where the last rendered
      // frame ended.
      if (timeToRender)
      {
        screen.Clear();

        if (view != null)
          view.VRender(view.LiquidClass, ortho);

        // The modal window is drawn after the view so it lies on top, with the optional dim
        // rectangle between them.
        if (modalWindow != null)
        {
          ortho.DepthLink(0, 0);	// 0 = windows, 1 = menu bars. 0 = high priority, 1000 = low priority.

          if (dimScreen)
          {
            ortho.Ink = 0xA0000000;
            // Covers the whole framebuffer with inclusive end coordinates, e.g. 0..799 by 0..599
            // for an 800x600 buffer.
            ortho.RectangleFill(0, 0, frameBuffer.Width - 1, frameBuffer.Height - 1);
          } // if

          if (modalWindow.IsVisible)
            modalWindow.VRender(modalWindow.LiquidClass, ortho);
        } // if modalWindow

        // Must follow all drawing of the frame so that RestoreEndDepthValue brings back the
        // frame's final depth value.
        SaveEndDepthValue();

        timeToRender = false;
      }
      else
        RestoreEndDepthValue();
    }

    /// <summary>
    /// Moves the process to the next scheduling state depending on if the process was scripted or not.
    /// </summary>
    public override void Next()
    {
      // A closed screen stops the process unless it was auto-closed.
      if (!autoClosed && screen.IsClosed)
      {
        Stop();
      }
      else if (isScripted)
        base.Next();
      else
      {
        // Send pending messages to other processes.
        sandbox.ObjectTrees.UpdateChildren(thisId);

        // Pending messages have been sent, so a new frame is due.
        timeToRender = true;

        if (IsRunning)
          SetState(ProcessState.Waiting);
      }
    }

    /// <summary>
    /// Enforces polling. Signals the process to run the "wait" mode.
    /// </summary>
    public override void Wait()
    {
      base.Wait();

      if (modalWindow != null)
      {
        if (modalWindow.IsClosed)
        {
          // Make local copies

          WindowHandler localWindowHandler = windowHandler;
          // Copies are taken because the fields are cleared below, before the post handler runs.
          // The return value is read before the window is freed.
          WindowPostHandler localWindowPostHandler = windowPostHandler;
          int localValueToReturn = modalWindow.ReturnValue;

          // Send close message to modal process
          if (localWindowHandler != null)
          {
            // The handler receives the window while it still exists, before it goes back to the
            // pool.
            localWindowHandler(modalWindow);
            localWindowHandler = null;
          } // if

          // Free up modal process
          sandbox.ObjectPool.Free(modalWindow);
          // Cleared before the post handler runs, so the post handler may open another modal box;
          // InternalShowModal does nothing while modalWindow is set.
          modalWindow = null;
          windowHandler = null;
          windowPostHandler = null;

          // Re-enables the menu bar that InternalShowModal disabled.
          menuBar.Active = true;

          if (localWindowPostHandler != null)
          {
            localWindowPostHandler(localValueToReturn);
            localWindowPostHandler = null;
          } // if

          // If a handler finished the process, the message pump is skipped.
          if (IsFinished)
            return;
        }
        else if (modalWindow.ActionValue != 0)
        {
          // An action on a still-open modal window reaches the handler once. Resetting ActionValue
          // keeps it from firing again on the next Wait.
          if (windowHandler != null)
            windowHandler(modalWindow);

          modalWindow.ActionValue = 0;
        }
      } // if modalProcess

      RunMessagePump();

      // Every Wait schedules a redraw.
      timeToRender = true;
    }

    /// <summary>
    /// Closes the screen, or stops the process if it is the backdrop.
    /// </summary>
    protected void close()
    {
      // The backdrop's screen is never closed; closing the backdrop stops the process at once.
      if (!isBackdrop)
        screen.Close();
      else
        StopNow();
    }

    /// <summary>
    /// Opens the screen unless it is the backdrop.
    /// </summary>
    protected void open()
    {
      if (!isBackdrop)
        screen.Open();
    }

    /// <summary>
    /// Called when closing this process.
    /// </summary>
    public override void Close()
    {
      base.Close();

      if (isScripted)
      {
        // Scripted close is two-phase. The first call while running closes the screen, sets an
        // alarm 500000 clock units ahead and waits. Later calls return until the clock reaches the
        // alarm, then the process runs again. A backdrop takes neither step.
        if (!isBackdrop)
        {
          if (IsRunning)
          {
            close();

            alarmClock = clock + 500000;
            SetState(ProcessState.Waiting);
          }
          else
          {
            if (clock < alarmClock)
              return;

            alarmClock = 0;
            SetState(ProcessState.Running);
          }
        } // if
      }
      else
        close();
    }

    /// <summary>
    /// Called when opening this process.
    /// </summary>
    public override void Open()
    {
      base.Open();

      if (isScripted)
      {
        // Same two-phase wait as Close, with the screen being opened instead.
        if (!isBackdrop)
        {
          if (IsRunning)
          {
            open();

            alarmClock = clock + 500000;
            SetState(ProcessState.Waiting);
          }
          else
          {
            if (clock < alarmClock)
              return;

            alarmClock = 0;
            SetState(ProcessState.Running);
          } // if
        } // if
      }
      else
        open();
    }

    /// <summary>
    /// Creates the about box window widget.
    /// </summary>
    /// <returns>
    /// Pointer to a window widget to display the about box.
    /// </returns>
    private Window createAboutBox()
    {
      // Returns null while any modal window is showing.
      if (modalWindow == null)
      {
        int width = 480;
        int height = 160;
        Form form = sandbox.ObjectFactory.NewForm(width, height, thisId);

        // Sizes 40, 20 and 15 go to the first, second and third line.
        Font line1Font = sandbox.GetResourceFont("Sans", 40, FontFamily.Style.Bold);
        Font line2Font = sandbox.GetResourceFont("Sans", 20, FontFamily.Style.Regular);
        Font line3Font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

        Label label = form.AddLabel(aboutLine1, line1Font);
        label.Show();
        // Labels sit at half the form width, 240 of 480, at heights 40, 100 and 130.
        label.Move((width / 2), 40);
        sandbox.ObjectPool.Free(label);

        label = form.AddLabel(aboutLine2, line2Font);
        label.Show();
        label.Move((width / 2), 100);
        sandbox.ObjectPool.Free(label);

        label = form.AddLabel(aboutLine3, line3Font);
        label.Show();
        label.Move((width / 2), 130);
        sandbox.ObjectPool.Free(label);

        // The window is titled "About"; the local form reference is freed once NewWindow has been
        // given the form.
        Window window = sandbox.ObjectFactory.NewWindow("About", form, thisId);
        sandbox.ObjectPool.Free(form);
        form = null;

        return window;
      } // if

      return null;
    }

    /// <summary>
    /// Determines whether this instance has focus.
    /// </summary>
    /// <returns>
    ///   True if this instance has focus, false otherwise.
    /// </returns>
    protected bool hasFocus()
    {
      // Counts as focused when focus is on the process, its screen, its view or either scroll bar
      // of the view.
      if (HasFocus)
        return true;

      if (screen != null && screen.HasFocus)
        return true;

      if (view != null)
      {
        if (view.HasFocus)
          return true;

        if (view.HSB != null && view.HSB.HasFocus)
          return true;

        if (view.VSB != null && view.VSB.HasFocus)
          return true;
      } // if

      return false;
    }

    /// <summary>
    /// Determines whether the current object "owns" or "belongs" to this instance.
    /// </summary>
    /// <returns>
    ///   True if the current object "owns" or "belongs" to this instance, false otherwise.
    /// </returns>
    protected bool belongsTo()
    {
      // Asks the object pool whether the currently focused object belongs to this process.
      return sandbox.ObjectPool.BelongsTo(sandbox.Focus, this);
    }

    /// <summary>
    /// Signals to create the about box.
    /// </summary>
    /// <param name="line1">The first line of text to display.</param>
    /// <param name="line2">The second line of text to display.</param>
    /// <param name="line3">The third line of text to display.</param>
    public void AboutBox(string line1, string line2 = "", string line3 = "")
    {
      // Enables the About item, which starts grayed. The box itself is built only when the "about"
      // message arrives.
      menuBar.GetMenu(0).GetMenuItem(0).Activate();
      aboutBox = true;
      aboutLine1 = line1;
      aboutLine2 = line2;
      aboutLine3 = line3;
    }

    /// <summary>
    /// Adds the specified menu to the Application.
    /// </summary>
    /// <param name="menu">The menu to add.</param>
    public void AddMenu(Menu menu)
    {
      menuBar.AddMenu(menu);
    }

    /// <summary>
    /// Changes Application screen background to the specified color. 
    /// </summary>
    /// <remarks>
    /// Changes the Application screen background to the specified color. If this method 
    /// is called, any background image that was previously set is cleared.
    /// </remarks>
    /// <param name="color">Hexadecimal color AABBGGRR (type UInt).</param>
    public void Background(uint color)
    {
      screen.Background(color);
    }

    /// <summary>
    /// Changes Application screen background to use an JPG or PNG image. If this method is called, any 
    /// background color that was previously set is cleared. If this method is called, the smoothing of 
    /// the background image may be set. Smoothing applies bilinear filtering.
    /// </summary>
    /// <param name="path">Path to the JPG or PNG image.</param>
    /// <param name="smooth">Smoothing.</param>
    public void Background(string path, bool smooth)
    {
      Image image = sandbox.ObjectFactory.NewImage(path, thisId);

      if (process.IsErrorRaised)
        return;

      image.Smooth(smooth);
      Background(image, Fit.Fill);

      sandbox.ObjectPool.Free(image);
      image = null;
    }

    /// <summary>
    /// Changes the Application screen background to use an image. If this method is called, any background color
    /// that was previously set is cleared. 
    /// </summary>
    /// <remarks>
    /// The (image and fit) can be used to apply SimCity style backgrounds.
    /// <code>
    /// image = sandbox.ObjectFactory.NewImage(thisId);
    /// image.Create(64 + 8, 64 + 8);	// Appropriate panel size.
    /// fill = sandbox.ObjectFactory.NewFill(64, 64, thisId);
    /// fill.Smooth(false);				// Set to true for smooth scaling.
    /// fill.Slice(Crease.Grab(image, 4, 4, 70, 70));
    /// app.Background(image, Fit.None);
    /// </code>
    /// </remarks>
    /// <param name="image">The image.</param>
    /// <param name="fit">The fit.</param>
    public void Background(Image image, Fit fit)
    {
      screen.Background(image, fit);
    }

    /// <summary>
    /// Use a shader for a dynamically changing background image.
    /// </summary>
    /// <param name="shader">The shader to use.</param>
    public void Background(Shader shader)
    {
      screen.Background(shader);
    }

    /// <summary>
    /// Sets the border color.  Only AppView gets border.
    /// </summary>
    /// <param name="color">The color. AABBGGRR</param>
    public void Border(uint color)
    {
      screen.Border(color);
    }

    /// <summary>
    /// Sets the depth value of the graphics pipeline buffer when cleared.
    /// </summary>
    /// <param name="depth">The depth value.</param>
    public void ClearDepth(float depth)
    {
      clearDepth = depth;
    }

    /// <summary>
    /// Signals an "exit" window of "caption" to be displayed when user closes the this instance.
    /// </summary>
    /// <param name="closeCaption">The close caption.</param>
    public void ExitBox(string closeCaption)
    {
      // Setting a caption also turns on the beep that comes before the exit question.
      this.beep = true;
      this.closeCaption = closeCaption;
    }

    /// <summary>
    /// Gets the mouse X position within the Liquid View, clamped to its bounds.
    /// </summary>
    /// <returns>Returns the mouse X position within the Liquid View.</returns>
    public override int GetMouseX()
    {
      int x = Input.MouseXPosition;
      Framebuffer frameBuffer = screen.BackingStore;
      int screenX = (screen.GetAttribute("x-position")).CastToInt();

      // Removes the centring offset and the screen's x-position. Example: program width 1024,
      // framebuffer 800, x-position 10 and mouse at 300 give 300 - 112 - 10 = 178. Results are
      // clamped to 0..799.
      return Util.Clamp(x - (Program.ScreenWidth - frameBuffer.Width) / 2 - screenX
        , 0, frameBuffer.Width - 1);
    }

    /// <summary>
    /// Gets the mouse Y position within the Liquid View, clamped to its bounds.
    /// </summary>
    /// <returns>Returns the mouse Y position within the Liquid View.</returns>
    public override int GetMouseY()
    {
      int y = Input.MouseYPosition;
      Framebuffer frameBuffer = screen.BackingStore;
      int screenY = (screen.GetAttribute("y-position")).CastToInt();

      // As for X, but the menu bar height is also subtracted. Example: program height 768,
      // framebuffer 600, y-position 0, menu bar 24 and mouse at 200 give 200 - 84 - 0 - 24 = 92.
      return Util.Clamp(y - (Program.ScreenHeight - frameBuffer.Height) / 2 - screenY - Program.MenuBarHeight,
                        0, frameBuffer.Height - 1);
    }

    /// <summary>
    /// Input Box asking for data from the user. The Modal Box (formerly a Modal Process)  fades into view first, 
    /// then animates to display the window that is used to input data from the user.
    /// </summary>
    /// <param name="caption">Main message to the user.</param>
    /// <param name="title">Title of the input window - usually overriden by the Application Name.</param>
    /// <param name="defaultText">Default text.</param>
    /// <param name="windowHandler">Handler (method name, not string) to handle the OK selection from the user.</param>
    /// <param name="windowPostHandler">Handler (method name, not string) to handle the cancel selection from the user.</param>
    public void InputBox(string caption, string title, string defaultText = "",
      WindowHandler windowHandler = null, WindowPostHandler windowPostHandler = null)
    {
      // Does nothing while another modal window is showing.
      if (modalWindow == null)
      {
        InputBox inputBox = sandbox.ObjectFactory.NewInputBox(caption, title, defaultText, thisId);

        if (inputBox != null)
        {
          InternalShowModal(inputBox, true, windowHandler, windowPostHandler);

          // Set after InternalShowModal, which gives focus to the window; this moves focus on to
          // the input field.
          sandbox.Focus = inputBox.Input;

          // modalWindow holds the result of ObjectPool.Copy, so this local reference is freed
          // here.
          sandbox.ObjectPool.Free(inputBox);
          inputBox = null;
        } // if
      } // if
    }

    /// <summary>
    /// Internally execute a Modal Message Box.
    /// </summary>
    /// <param name="window">The Message Box to show.</param>
    /// <param name="dimScreen">If true, dim the background.</param>
    /// <param name="windowHandler">Handler (method name, not string) to handle the OK selection from the user.</param>
    /// <param name="windowPostHandler">Handler (method name, not string) to handle the cancel selection from the user.</param>
    public void InternalShowModal(Window window, bool dimScreen = true,
      WindowHandler windowHandler = null, WindowPostHandler windowPostHandler = null)
    {
      if (modalWindow == null)
      {
        // Stays disabled until Wait sees the modal window close.
        menuBar.Active = false;
        window.IncludeInRenderTree = false;
        // Reset so a value left from earlier use is not passed to the post handler or returned by
        // ShowModal.
        window.ReturnValue = 0;
        window.Open();

        modalWindow = sandbox.ObjectPool.Copy(window) as Window;

        this.dimScreen = dimScreen;
        this.windowHandler = windowHandler;
        this.windowPostHandler = windowPostHandler;

        sandbox.Focus = window;
      }
    }

    /// <summary>
    /// Loads a BrivoZo executable.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="arguments">Arguments to the applet's bootstrap.</param>
    public void LoadApplet(string path, string arguments)
    {
      Process process = sandbox.Root.LoadAndRun(path, arguments, 0);

      AppletKit appletKit = process as AppletKit;

      // Only AppletKit processes may be loaded this way. Any other process is freed and Denied is
      // raised.
      if (appletKit == null)
      {
        sandbox.ObjectPool.Free(process);
        process = null;
        RaiseError(ErrorCode.Denied);

        return;
      } // if

      // The applet starts in this process's current directory.
      appletKit.SetCurrentDirectory(currentDirectory);
    }

    /// <summary>
    /// Shows a modal Message Box. The Modal Box (formerly a Modal Process) fades into view first, then animates 
    /// to display the message box which passes its return value back to you via a method handler.
    /// </summary>
    /// <param name="caption">Main message to the user.</param>
    /// <param name="title">Title of the message window - usually overriden by the Application Name.</param>
    /// <param name="messageBoxButtons">Sets the buttons OK, Yes, No or OK, Yes No, Cancel.</param>
    /// <param name="messageBoxIcon">Displays an Icon to the left of the caption.</param>
    /// <param name="defaultButton">Sets focus to button; buttons are numbered (first, second,  third)  1, 2, and 3.</param>
    /// <param name="windowHandler">Handler (method name, not string) to handle the OK selection from the user.</param>
    /// <param name="windowPostHandler">Handler (method name, not string) to handle the cancel selection from the user.</param>
    public void MessageBox(string caption, string title,
                                  MessageBoxButtons messageBoxButtons = MessageBoxButtons.Ok,
                                  MessageBoxIcon messageBoxIcon = MessageBoxIcon.None, int defaultButton = 1,
                                  WindowHandler windowHandler = null, WindowPostHandler windowPostHandler = null)
    {
      // Does nothing while another modal window is showing. defaultButton counts from 1.
      if (modalWindow == null)
      {
        MessageBox messageBox = sandbox.ObjectFactory.NewMessageBox(caption, title, messageBoxButtons, messageBoxIcon,
          defaultButton, thisId);

        if (messageBox != null)
        {
          InternalShowModal(messageBox, true, windowHandler, windowPostHandler);

          sandbox.ObjectPool.Free(messageBox);
          messageBox = null;
        } // if
      } // if
    }

    /// <summary>
    /// Sets the Application screen "width" and "height".  Similar to InitProcess().
    /// </summary>
    /// <param name="width">The width.</param>
    /// <param name="height">The height.</param>
    public void ResizeScreen(int width, int height)
    {
      screen.ResizeScreen(width, height);
    }

    /// <summary>
    /// Restores the end depth value.
    /// </summary>
    public void RestoreEndDepthValue()
    {
      // Draw uses this on frames it does not render, so the ortho depth value matches the end of
      // the last rendered frame.
      screen.BackingStore.Ortho.DepthValue = endDepthValue;
    }

    /// <summary>
    /// Saves the end depth value.
    /// </summary>
    public void SaveEndDepthValue()
    {
      Ortho ortho = screen.BackingStore.Ortho;

      endDepthValue = ortho.DepthValue;
    }

    /// <summary>
    /// On mouse move.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="x">The x coordinate.</param>
    /// <param name="y">The y coordinate.</param>
    public virtual void onMouseMove(Object from, Object to, int x, int y) { }

    /// <summary>
    /// On mouse down.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="region">The region.</param>
    public virtual void onMouseDown(Object from, Object to, int region) { }

    /// <summary>
    /// On mouse up.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="region">The region.</param>
    public virtual void onMouseUp(Object from, Object to, int region) { }

    /// <summary>
    /// On mouse clicked.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="region">The region.</param>
    public virtual void onClicked(Object from, Object to, int region) { }

    /// <summary>
    /// On mouse double-clicked.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="region">The region.</param>
    public virtual void onDoubleClicked(Object from, Object to, int region) { }

    /// <summary>
    /// On mouse wheel.
    /// </summary>
    /// <param name="from">From.</param>
    /// <param name="to">To.</param>
    /// <param name="delta">The delta.</param>
    public virtual void onMouseWheel(Object from, Object to, int delta) { }

    /// <summary>
    /// On exit.
    /// </summary>
    /// <param name="window">The window.</param>
    protected virtual void onExit(Window window)
    {
      // Only a return value of 1 is taken as the affirmative button; the state is set to Running
      // before Exit. Any other value does nothing.
      if (window.ReturnValue == 1)
      {
        //  Must be an "OK".

        process.PCB.State = ProcessState.Running;
        Exit();
      } // if
    }

    #endregion // External Methods

    #endregion // Constructor, et al.

    #region Message and Event Handling

    #region Message Handling

    /// <summary>
    /// Respond to the specified message.
    /// </summary>
    /// <param name="message">Pointer to the message to respond to.</param>
    protected override void messageHandler(Message message)
    {
      Object from = message.From;
      Object to = message.To;
      string type = message.Type;
      string parameters = message.Parameters;

      switch (type)
      {
        case "mouseMove":
          {
            int x = GetMouseX();
            int y = GetMouseY();

            onMouseMove(from, to, x, y);
            break;
          } // mouseMove

        case "mouseDown":
          {
            // If screen gets mouse down, then no other window has focus.

            sandbox.Compositor.DeactivateGlobalWindow();

            // Parameters carry the region as decimal text. The same holds for mouseUp, clicked and
            // doubleClicked, and for mouseWheel, where the value is the delta.
            onMouseDown(from, to, Util.Int(parameters));
            break;
          } // mouseDown

        case "mouseUp":
          onMouseUp(from, to, Util.Int(parameters));
          break;

        case "clicked":
          onClicked(from, to, Util.Int(parameters));
          break;

        case "doubleClicked":
          onDoubleClicked(from, to, Util.Int(parameters));
          break;

        case "mouseWheel":
          onMouseWheel(from, to, Util.Int(parameters));
          break;

        default:
          {
            // Call "onXXX()" methods next then pass up the chain.

            if (message.To == this)
            {
              switch (message.Type)
              {
                // Only messages addressed to this process get here. Window actions are forwarded
                // to the screen with their parameters unchanged.
                case "dragDown":
                case "dragUp":
                case "flipToBack":
                case "flipToFront":
                case "toggleFullScreen":
                  SendMessage(screen, message.Type, message.Parameters);
                  break;

                case "forceProcessExit":
                  StopNow();
                  break;

                case "about":
                  // Ignored unless AboutBox has been called and no modal window is open.
                  if (modalWindow == null && aboutBox)
                  {
                    Window aboutWindow = createAboutBox();

                    if (aboutWindow != null)
                    {
                      InternalShowModal(aboutWindow);
                      sandbox.ObjectPool.Free(aboutWindow);
                      aboutWindow = null;
                    }
                  }
                  break;

                case "processCloseRequest":
                  // Without a caption the process exits at once. With one, a Yes/No warning box
                  // asks first, with the second button as default, and onExit acts on the answer.
                  // A close request that arrives while another modal box is open is dropped.
                  if (closeCaption != "")
                  {
                    if (modalWindow == null)
                    {
                      if (beep)
                        Audio.Beep();

                      MessageBox(closeCaption, name,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, onExit);
                    }
                  }
                  else
                  {
                    // No exit box, just exit.
                    Exit();
                  } // if
                  break;

                case "processClose":
                  close();
                  break;

                default:
                  base.messageHandler(message);
                  break;
              } // switch type if AppKit
            }
            else
              base.messageHandler(message);

            break;
          } // default
      } // switch
    } // messageHandler

    #endregion // Message Handling

    #region Event Handling

    /// <summary>
    /// Event Handler overriden to handle the custom BrivoZo events.
    /// </summary>
    /// <param name="evt">Pointer to a BrivoZo event.</param>
    protected override void eventHandler(Event evt)
    {
      // Base handling runs first. State 4 from this screen makes the process broadcast
      // processRemoving with its id as decimal text.
      base.eventHandler(evt);

      // BrivoZo events.
      if ((evt.From == screen) && (evt.Type == "screenStateChanged"))
        if (Util.Int(evt.Parameters) == 4)
          sandbox.Root.BroadcastEvent("processRemoving", string.Format("{0}", thisId));
    }

    #endregion // Event Handling

    #endregion // Message and Event Handling

    #region Dispose and Inherited Overrides

    #region Dispose

    /// <summary>
    /// Dispose of temporary memory associated with this instance.
    /// </summary>
    protected override void dispose()
    {
      // close() runs before base disposal while the screen still exists; for the backdrop it stops
      // the process instead.
      close();

      base.dispose();
    }

    #endregion // Dispose

    #region Inherited Overrides

    #region Shutdown

    /// <summary>
    /// Shuts down all instance allocations and releases allocated IDs back to their pools.
    /// </summary>
    protected override void shutdown()
    {
      // Each owned object is freed and its field cleared before base.shutdown. The handlers are
      // cleared only after it.
      sandbox.ObjectPool.Free(processMenu);
      processMenu = null;

      sandbox.ObjectPool.Free(menuBar);
      menuBar = null;

      sandbox.ObjectPool.Free(screen);
      screen = null;

      sandbox.ObjectPool.Free(view);
      view = null;

      sandbox.ObjectPool.Free(modalWindow);
      modalWindow = null;

      base.shutdown();

      windowHandler = null;
      windowPostHandler = null;
    }

    #endregion // Shutdown

    #endregion // Inherited Overrides

    #endregion // Dispose and Inherited Overrides
  }

  #endregion // AppKit
}
