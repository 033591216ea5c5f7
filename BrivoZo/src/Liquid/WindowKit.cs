/*
 * Models a window's lifecycle as a WindowState machine layered on a graphic element. Open, Close,
 * Minimize, Restore and the mouse handlers only move the window into a transitional state through
 * changeState, which broadcasts windowStateChanged with the numeric state. interrupt, run on each
 * tick, carries the transition out. Without the EFX flag it completes in one tick. With EFX it
 * animates alpha, position and scale over DURATION and finishes once the tint's alpha byte has
 * reached its target. Constructor registers the window with the Compositor and dispose removes it.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class WindowKit : GraphicElement
    {
        /// <summary>
        /// Passed as the duration to AlphaTo, MoveTo and ScaleTo in every EFX transition.
        /// </summary>
        private const int DURATION = 250;

        /// <summary>
        /// Base draw priority. Constructor adds the compositor's window count, so a window
        /// constructed later gets a higher priority.
        /// </summary>
        private const int PRIORITY = 5000000;

        /// <summary>
        /// Height of a window's caption, above its view.
        /// </summary>
        public const int HEADER = 32;

        /// <summary>
        /// Starts as None; only changeState writes it after construction.
        /// </summary>
        protected WindowState state;
        protected string title;
        protected WindowKitBitFlag windowKitFlags;
        protected int actionValue;
        /// <summary>
        /// Set by Close from its argument; double-clicking the window itself stores 0.
        /// </summary>
        protected int returnValue;
        /// <summary>
        /// Window position saved when a drag or a minimise starts, and returned to when the window
        /// is restored.
        /// </summary>
        protected int savedX;
        protected int savedY;
        /// <summary>
        /// Pointer position at the mouse-down that started a drag; Moving offsets the window by the
        /// pointer's travel from here.
        /// </summary>
        protected int clickedX;
        protected int clickedY;

        /// <summary>
        /// True for None as well, so a window that has never been opened counts as open.
        /// </summary>
        public bool IsOpen =>
            state != WindowState.Closing &&
            state != WindowState.Closed;

        public bool IsOpened =>
            state == WindowState.Opened;

        public bool IsMinimized =>
            state == WindowState.Minimized;

        /// <summary>
        /// True for every state except Minimizing and Minimized, Closed included.
        /// </summary>
        public bool IsRestored =>
            state != WindowState.Minimizing &&
            state != WindowState.Minimized;

        public bool IsClosing =>
            state == WindowState.Closing;

        public bool IsClosed =>
            state == WindowState.Closed;

        public bool IsActive =>
            sandbox.Compositor.ActiveWindowKit == this;

        public WindowState State =>
            state;

        public string Title =>
            title;

        public WindowKitBitFlag WindowKitFlags =>
            windowKitFlags;

        public int ActionValue
        {
            get => actionValue;
            set => actionValue = value;
        }

        public int ReturnValue
        {
            get => returnValue;
            set => returnValue = value;
        }

        public WindowKit(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "WindowKit";

        /// <summary>
        /// Default expands to Switcher, EFX, Center and Movable. Alpha starts at 0 so that Opening
        /// can fade the window in. WindowKits.Count is read after AddWindow, so if it reads 3,
        /// Priority becomes 5000003.
        /// </summary>
        public void Constructor(string title, WindowKitBitFlag windowKitFlags)
        {
            Constructor();
            if (windowKitFlags == WindowKitBitFlag.Default)
            {
                windowKitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.EFX |
                                 WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
            }
            state = WindowState.None;
            this.title = title;
            this.windowKitFlags = windowKitFlags;
            actionValue = 0;
            returnValue = 0;
            savedX = 0;
            savedY = 0;
            clickedX = 0;
            clickedY = 0;
            Alpha(0.0f);
            RegisterEvent("windowStateChanged");
            RegisterEvent("windowActivate");
            RegisterEvent("windowDeactivate");
            sandbox.Compositor.AddWindow(this);
            Priority = PRIORITY + sandbox.Compositor.WindowKits.Count;
        }

        /// <summary>
        /// Every transition is broadcast with the state's integer value. Reaching Closed also
        /// echoes windowClosed.
        /// </summary>
        protected void changeState(WindowState windowState)
        {
            state = windowState;
            BroadcastEvent("windowStateChanged", $"{(int)state}");
            if (state == WindowState.Closed)
            {
                EchoMessage("windowClosed", "");
            }
        }

        /// <summary>
        /// Does nothing on a closed or already active window; otherwise raises the window to the
        /// top and broadcasts windowActivate.
        /// </summary>
        public void Activate()
        {
            if (state == WindowState.Closed)
            {
                return;
            }
            if (!IsActive)
            {
                sandbox.Compositor.MoveToTop(this);
                BroadcastEvent("windowActivate", "");
            }
        }

        /// <summary>
        /// Repeat calls while Closing or Closed are ignored, so only the first call's return value
        /// is kept.
        /// </summary>
        public void Close(int returnValue = 0)
        {
            if (state == WindowState.Closing ||
                state == WindowState.Closed)
            {
                return;
            }

            this.returnValue = returnValue;
            changeState(WindowState.Closing);
        }

        /// <summary>
        /// Hands activation to whatever window the compositor has on top, whether or not this one
        /// was active.
        /// </summary>
        public void Deactivate()
        {
            if (state == WindowState.Closed)
            {
                return;
            }
            sandbox.Compositor.ActivateTopWindow();
            BroadcastEvent("windowDeactivate", "");
        }

        /// <summary>
        /// Ignored while Minimizing or Closed; interrupt performs the actual shrink.
        /// </summary>
        public virtual void Minimize()
        {
            if (state == WindowState.Minimizing ||
                state == WindowState.Closed)
            {
                return;
            }

            changeState(WindowState.Minimizing);
        }

        /// <summary>
        /// Ignored while Opening, Opened or Closed, so a closed window cannot be reopened. A window
        /// that is Closing switches back to Opening and fades in again.
        /// </summary>
        public void Open()
        {
            if (state == WindowState.Opening ||
                state == WindowState.Opened ||
                state == WindowState.Closed)
            {
                return;
            }

            changeState(WindowState.Opening);
        }

        public void Rename(string title)
        {
            this.title = title;
        }

        /// <summary>
        /// Ignored while Restoring or Closed; interrupt performs the actual growth back to the
        /// saved position.
        /// </summary>
        public virtual void Restore()
        {
            if (state == WindowState.Restoring ||
                state == WindowState.Closed)
            {
                return;
            }

            changeState(WindowState.Restoring);
        }

        /// <summary>
        /// A press on the window itself activates it and, if it is Movable, starts a drag by
        /// recording the window's position and the pointer; the press is not passed on. A press on
        /// a child activates the window and then continues to the base handler. On a closed window
        /// every press goes straight to the base.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region)
        {
            if (state != WindowState.Closed)
            {
                if (to == this)
                {
                    Activate();
                    if ((windowKitFlags & WindowKitBitFlag.Movable) != 0)
                    {
                        changeState(WindowState.Moving);
                        savedX = GetAttribute("x-position").CastToInt();
                        savedY = GetAttribute("y-position").CastToInt();
                        clickedX = Input.MouseXPosition;
                        clickedY = Input.MouseYPosition;
                    }
                    return;
                }
                else
                {
                    Activate();
                }
            }
            base.onMouseDown(from, to, region);
        }

        public override void onMouseUp(Object from, Object to, int region)
        {
            if (state != WindowState.Closed)
            {
                if (to == this)
                {
                    // Releasing the window itself ends a drag by returning to Opened; other
                    // releases on the window are swallowed.
                    if (state == WindowState.Moving)
                    {
                        changeState(WindowState.Opened);
                    }
                    return;
                }
            }
            base.onMouseUp(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (state != WindowState.Closed)
            {
                // Double-clicking the window itself closes it with return value 0.
                if (to == this)
                {
                    Close(0);
                    return;
                }
            }
            base.onDoubleClicked(from, to, region);
        }

        /// <summary>
        /// The tint's top byte is its alpha. The EFX branches act only when no tint animation is
        /// running. Each such branch starts one animation, then on a later tick sees the target
        /// alpha and commits the next state, so a transition spans several ticks.
        /// </summary>
        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);
            bool hasEFX = (windowKitFlags & WindowKitBitFlag.EFX) != 0;
            Attribute tint = GetAttribute("tint");
            switch (state)
            {
                case WindowState.None:
                    break;
                case WindowState.Opening:
                    if (!hasEFX)
                    {
                        Show();
                        Alpha(1.0f);
                        Activate();
                        changeState(WindowState.Opened);
                    }
                    else
                    {
                        if (!tint.IsInTransition)
                        {
                            // A partially transparent window starts its fade-in; once alpha is
                            // full, Opened is committed.
                            if ((tint.CastToColor() & 0xff000000) != 0xff000000)
                            {
                                Show();
                                AlphaTo(1.0f, DURATION);
                                Activate();
                            }
                            else
                            {
                                changeState(WindowState.Opened);
                            }
                        }
                    }
                    break;
                case WindowState.Opened:
                    break;
                case WindowState.Moving:
                    // The pointer, not the window, is clamped to the game window, and vertically
                    // to a minimum. That minimum is Program.Header for applet windows, and Header
                    // plus MenuBarHeight for others, plus the screen's y-position for an AppKit.
                    // Example: saved 200,150, clicked 210,160, pointer 250,100 and minimum 120
                    // give deltas 40 and -40, so the window moves to 240,110.
                    int minimumYPosition = 0;
                    if (process is AppletKit)
                    {
                        minimumYPosition = Program.Header;
                    }
                    else
                    {
                        minimumYPosition = Program.Header + Program.MenuBarHeight;
                        if (process is AppKit appKit)
                        {
                            int yPosition = appKit.Screen.GetAttribute("y-position").CastToInt();
                            minimumYPosition += yPosition;
                        }
                    }
                    int deltaX = Math.Max(Math.Min(Input.MouseXPosition, Program.GameWindow.Width), 0) - clickedX;
                    int deltaY = Math.Max(Math.Min(Input.MouseYPosition, Program.GameWindow.Height), minimumYPosition) - clickedY;
                    Move(savedX + deltaX, savedY + deltaY);
                    break;
                case WindowState.Minimizing:
                    if (!hasEFX)
                    {
                        savedX = GetAttribute("x-position").CastToInt();
                        savedY = GetAttribute("y-position").CastToInt();
                        Alpha(0.0f);
                        Move(0, 0);
                        Scale(0.0);
                        changeState(WindowState.Minimized);
                        Deactivate();
                        Hide();
                    }
                    else
                    {
                        if (!tint.IsInTransition)
                        {
                            // The position is saved and the window fades, moves toward 0,0 and
                            // shrinks together. Once alpha reaches 0, the window becomes
                            // Minimized, hands activation to the top window and hides.
                            if ((tint.CastToColor() & 0xff000000) != 0)
                            {
                                savedX = GetAttribute("x-position").CastToInt();
                                savedY = GetAttribute("y-position").CastToInt();
                                AlphaTo(0.0f, DURATION);
                                MoveTo(0, 0, DURATION, false);
                                ScaleTo(0.0, DURATION, false);
                            }
                            else
                            {
                                changeState(WindowState.Minimized);
                                Deactivate();
                                Hide();
                            }
                        }
                    }
                    break;
                case WindowState.Minimized:
                    break;
                case WindowState.Restoring:
                    if (!hasEFX)
                    {
                        Show();
                        Alpha(1.0f);
                        Move(savedX, savedY);
                        Scale(1.0);
                        Activate();
                        changeState(WindowState.Restored);
                    }
                    else
                    {
                        if (!tint.IsInTransition)
                        {
                            // Shows the window and reverses the minimise toward the saved
                            // position. Restored is committed once alpha is full.
                            if ((tint.CastToColor() & 0xff000000) != 0xff000000)
                            {
                                Show();
                                AlphaTo(1.0f, DURATION);
                                MoveTo(savedX, savedY, DURATION, false);
                                ScaleTo(1.0, DURATION, false);
                                Activate();
                            }
                            else
                            {
                                changeState(WindowState.Restored);
                            }
                        }
                    }
                    break;
                case WindowState.Restored:
                    // Restored lasts a single tick before Opened, so listeners receive both state
                    // changes.
                    changeState(WindowState.Opened);
                    break;
                case WindowState.Closing:
                    if (!hasEFX)
                    {
                        Alpha(0.0f);
                        Deactivate();
                        changeState(WindowState.Closed);
                        Hide();
                    }
                    else
                    {
                        if (!tint.IsInTransition)
                        {
                            // Fades out first. Closed, with its windowClosed echo, is committed
                            // only after alpha reaches 0.
                            if ((tint.CastToColor() & 0xff000000) != 0)
                            {
                                AlphaTo(0.0f, DURATION);
                            }
                            else
                            {
                                Deactivate();
                                changeState(WindowState.Closed);
                                Hide();
                            }
                        }
                    }
                    break;
                case WindowState.Closed:
                    break;
            }
        }

        /// <summary>
        /// Empty hook for subclasses that draw into a backing store.
        /// </summary>
        public virtual void DrawToBackingStore()
        {
        }

        public void RefreshBackingStore()
        {
            // Redraws only while the owning process is Running, Waiting or Yielding.
            if (process.IsRunning ||
                process.IsWaiting ||
                process.IsYielding)
            {
                DrawToBackingStore();
            }
        }

        protected override void dispose()
        {
            // The null-conditional calls let dispose run even when the sandbox or the compositor
            // is missing.
            sandbox?.Compositor?.RemoveWindow(this);
            base.dispose();
        }
    }
}
