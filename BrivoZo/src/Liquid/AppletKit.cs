/*
 * Base process for windowed applets. init sets the scheduling quantum and then builds the view,
 * window and menu bar in that order, because the window is created around the view that initView
 * leaves in the view field. Next pumps messages, updates child objects and flags a render. Open
 * and Close use a two-phase wait on alarmClock: the first call acts and switches to Waiting, and
 * later calls return early until the clock reaches the alarm. messageHandler turns raw mouse
 * messages into view-relative calls to the virtual on* hooks and handles process-control messages
 * addressed to this process. shutdown releases the menu bar, window and view.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class AppletKit : Process
    {
        /// <summary>
        /// When false, Open skips opening the window on its first phase.
        /// </summary>
        protected bool autoOpen;
        /// <summary>
        /// Set true after each pump in Next and Wait; nothing in this class sets it back to false.
        /// </summary>
        protected bool timeToRender;
        protected MenuBar menuBar;
        protected Window window;
        protected View view;

        public MenuBar MenuBar =>
            menuBar;

        public Window Window =>
            window;

        public View View =>
            view;

        public AppletKit(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "AppletKit " + name;

        /// <summary>
        /// Both constructor overloads run init only after the base constructor has finished.
        /// </summary>
        public new void Constructor(string arguments)
        {
            base.Constructor(arguments);
            init();
        }

        public new void Constructor(string path, string arguments)
        {
            base.Constructor(path, arguments);
            init();
        }

        protected override void setLiquidClass()
        {
            name = "AppletKit";
        }

        private void init()
        {
            // initView runs first so that initWindow receives the view it builds, and initWindow
            // subscribes to windowStateChanged, which eventHandler depends on.
            PCB.Quantum = 2500;
            timeToRender = false;
            autoOpen = true;
            initView();
            initWindow();
            initMenuBar();
        }

        protected virtual void initView()
        {
        }

        protected virtual void initWindow()
        {
            // The window takes the process name as its title and the current view as its content.
            window = sandbox.ObjectFactory.NewWindow(name, view, thisId);
            window.MinMax(true);
            SubscribeEvent(window, "windowStateChanged");
            sandbox.Focus = view;
        }

        protected virtual void initMenuBar()
        {
            menuBar = sandbox.ObjectFactory.NewMenuBar(thisId);
            // The menu bar is kept out of the render tree and then shown.
            menuBar.IncludeInRenderTree = false;
            menuBar.Show();
        }

        /// <summary>
        /// A window that is closed while autoClosed is false stops the process. Scripted processes
        /// use the base step. Others pump messages, update their child objects, flag a render and,
        /// unless they are a BasicInterpreter, drop from Running to Waiting.
        /// </summary>
        public override void Next()
        {
            if (!autoClosed && window.IsClosed)
            {
                Stop();
                return;
            }
            if (isScripted)
            {
                base.Next();
                return;
            }
            RunMessagePump();
            sandbox.ObjectTrees.UpdateChildren(thisId);
            timeToRender = true;
            if (!IsA(LiquidClass.BasicInterpreter) && IsRunning)
            {
                SetState(ProcessState.Waiting);
            }
        }

        public override void Wait()
        {
            // Waiting still pumps messages and flags a render, so the window stays responsive.
            base.Wait();
            RunMessagePump();
            timeToRender = true;
        }

        protected void close()
        {
            window.Close(0);
        }

        protected void open()
        {
            window.IncludeInRenderTree = false;
            window.Open();
        }

        /// <summary>
        /// Example: at clock 1000 a Running process closes its window and sets the alarm to 501000.
        /// Calls at 400000 return early, and the first call at 501000 or later clears the alarm and
        /// returns to Running.
        /// </summary>
        public override void Close()
        {
            base.Close();
            if (IsRunning)
            {
                close();
                alarmClock = clock + 500000L;
                SetState(ProcessState.Waiting);
                return;
            }
            if (clock < alarmClock)
            {
                return;
            }
            alarmClock = 0L;
            SetState(ProcessState.Running);
        }

        /// <summary>
        /// Same two-phase wait as Close, but the window is opened only when autoOpen is set. With
        /// autoOpen false, a Running process stays Running and returns without setting an alarm.
        /// </summary>
        public override void Open()
        {
            base.Open();
            if (IsRunning)
            {
                if (autoOpen)
                {
                    open();
                    alarmClock = clock + 500000L;
                    SetState(ProcessState.Waiting);
                }
                return;
            }
            if (clock < alarmClock)
            {
                return;
            }
            alarmClock = 0L;
            SetState(ProcessState.Running);
        }

        /// <summary>
        /// Any of the process, its window, its view, or the view's horizontal or vertical scrollbar
        /// counts as focused. A null window or view is skipped.
        /// </summary>
        protected bool hasFocus()
        {
            if (HasFocus)
            {
                return true;
            }
            if (window != null && window.HasFocus)
            {
                return true;
            }
            if (view != null)
            {
                if (view.HasFocus)
                {
                    return true;
                }
                if (view.HSB != null && view.HSB.HasFocus)
                {
                    return true;
                }
                if (view.VSB != null && view.VSB.HasFocus)
                {
                    return true;
                }
            }
            return false;
        }

        protected bool belongsTo() =>
            sandbox.ObjectPool.BelongsTo(sandbox.Focus, this);

        public void Background(uint color)
        {
            // The colour is given full alpha before it reaches the window.
            color = BrivoZo.Sprockets.Color.WithAlpha(color, 1.0f);
            window.Background(color);
        }

        public uint GetBackground() =>
            window.BackgroundColor;

        /// <summary>
        /// Converts the pointer to view coordinates using the view's top-left and scroll offset. A
        /// window's position is its centre and its view fills it below the header, so pointer 300,
        /// a window 200 wide at x 200 and offset 20 give 220.
        /// </summary>
        public override int GetMouseX()
        {
            int mouseX = Input.MouseXPosition;
            int windowX = window.GetAttribute("x-position").CastToInt() - window.WindowWidth / 2;
            int xOffset = window.View.XOffset;
            return mouseX - (windowX - xOffset);
        }

        /// <summary>
        /// The y-position is the window's centre, and the view's top sits one view height above the
        /// window's bottom edge. With pointer 300, y-position 200, window height 200, view height
        /// 168 and offset 10, windowY is 132, and the result is 300 - 122 = 178.
        /// </summary>
        public override int GetMouseY()
        {
            int mouseY = Input.MouseYPosition;
            int windowY = window.GetAttribute("y-position").CastToInt() + window.WindowHeight / 2 - window.View.Height;
            int yOffset = window.View.YOffset;
            return mouseY - (windowY - yOffset);
        }

        public void LoadApplet(string path, string arguments)
        {
            // The loaded process is already running before its type is checked. A non-AppletKit
            // result is freed and raises Denied; an AppletKit result inherits this process's
            // current directory.
            Process loaded = sandbox.Root.LoadAndRun(path, arguments, 0);
            AppletKit appletKit = loaded as AppletKit;
            if (appletKit == null)
            {
                sandbox.ObjectPool.Free(loaded);
                ((Object)this).RaiseError(BrivoZo.ErrorCode.Denied, "");
                return;
            }
            appletKit.SetCurrentDirectory(currentDirectory);
        }

        public void ResizeWindow(int width, int height)
        {
            // The caller gives the client size. The window adds 17 for each scrollbar the view
            // has, plus HEADER for height. For example, 400 by 300 with only a vertical scrollbar
            // asks for 417 by 300 plus HEADER.
            int windowWidth = width + (window.View.HasVSB ? 17 : 0);
            int windowHeight = height + (window.View.HasHSB ? 17 : 0) + Window.HEADER;
            window.ResizeWindow(windowWidth, windowHeight, true);
        }

        public void SetWindowMaxSize(int width, int height)
        {
            // Same client-to-window size conversion as ResizeWindow.
            int windowWidth = width + (window.View.HasVSB ? 17 : 0);
            int windowHeight = height + (window.View.HasHSB ? 17 : 0) + Window.HEADER;
            window.SetMaxSize(windowWidth, windowHeight);
        }

        public void SetWindowMinSize(int width, int height)
        {
            // Same client-to-window size conversion as ResizeWindow.
            int windowWidth = width + (window.View.HasVSB ? 17 : 0);
            int windowHeight = height + (window.View.HasHSB ? 17 : 0) + Window.HEADER;
            window.SetMinSize(windowWidth, windowHeight);
        }

        public void UnlimitedMaxSize()
        {
            window.UnlimitedMaxSize();
        }

        /// <summary>
        /// The on* hooks do nothing here; subclasses override them to receive the mouse messages
        /// routed by messageHandler.
        /// </summary>
        public virtual void onMouseMove(Object from, Object to, int x, int y)
        {
        }

        public virtual void onMouseDown(Object from, Object to, int region)
        {
        }

        public virtual void onMouseUp(Object from, Object to, int region)
        {
        }

        public virtual void onClicked(Object from, Object to, int region)
        {
        }

        public virtual void onDoubleClicked(Object from, Object to, int region)
        {
        }

        public virtual void onMouseWheel(Object from, Object to, int delta)
        {
        }

        protected override void messageHandler(Message message)
        {
            Object from = message.From;
            Object to = message.To;
            string type = message.Type;
            string parameters = message.Parameters;
            switch (type)
            {
                // The mouse cases return without reaching the base handler. mouseMove passes
                // view-relative coordinates, and the other mouse cases pass their parameters
                // parsed by Util.Int.
                case "mouseMove":
                    int x = GetMouseX();
                    int y = GetMouseY();
                    onMouseMove(from, to, x, y);
                    return;
                case "mouseDown":
                    int region = Util.Int(parameters);
                    // A mouseDown in any region other than 2, 3 or 4 activates the window before
                    // the hook runs.
                    if (region != 2 && region != 3 && region != 4)
                    {
                        window.Activate();
                    }
                    onMouseDown(from, to, region);
                    return;
                case "mouseUp":
                    onMouseUp(from, to, Util.Int(parameters));
                    return;
                case "clicked":
                    onClicked(from, to, Util.Int(parameters));
                    return;
                case "doubleClicked":
                    onDoubleClicked(from, to, Util.Int(parameters));
                    return;
                case "mouseWheel":
                    onMouseWheel(from, to, Util.Int(parameters));
                    return;
                default:
                    // These control messages are acted on only when addressed to this process.
                    // "about" is swallowed, and any other type falls through to the base handler.
                    if (message.To == this)
                    {
                        switch (message.Type)
                        {
                            case "about":
                                return;
                            case "processCloseRequest":
                                Exit();
                                return;
                            case "processClose":
                                close();
                                return;
                            case "forceProcessExit":
                                StopNow();
                                return;
                        }
                    }
                    break;
            }
            base.messageHandler(message);
        }

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);
            // A state value of 8 from this process's own window makes the root broadcast
            // processRemoving with this process's id.
            if (evt.From == window && evt.Type == "windowStateChanged" && Util.Int(evt.Parameters) == 8)
            {
                sandbox.Root.BroadcastEvent("processRemoving", $"{thisId}");
            }
        }

        protected override void dispose()
        {
            // The window is closed before the base dispose runs.
            close();
            base.dispose();
        }

        protected override void shutdown()
        {
            // Each reference is freed to the pool and then nulled.
            sandbox.ObjectPool.Free(menuBar);
            menuBar = null;
            sandbox.ObjectPool.Free(window);
            window = null;
            sandbox.ObjectPool.Free(view);
            view = null;
            base.shutdown();
        }
    }
}
