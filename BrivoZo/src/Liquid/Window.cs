using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A WindowKit that shows one view under a caption. The frame, caption and view are drawn to a
    /// backing store when the compositor refreshes windows; render then blits it, colour and depth,
    /// centred on the window's position, or puts it through the blit shader when one is set.
    /// Regions of the window: 0 frame and caption (drags it), 1 resize grip, 2 close, 3 minimize
    /// and 4 maximize.
    /// </summary>
    public class Window : WindowKit
    {
        public const int LS_KEY_RETURN = 13;

        protected View view;
        protected WindowBitFlag windowFlags;
        protected bool local;
        protected int windowWidth;
        protected int windowHeight;
        protected int minWidth;
        protected int minHeight;
        protected int maxWidth;
        protected int maxHeight;
        protected uint backgroundColor;
        /// <summary>
        /// The caption's colour when the window is active and when it is not, and the title's.
        /// </summary>
        protected uint[] titleBarColors = { 0xFF303030, 0xFF202020, 0xFFFFFFFF };
        protected Framebuffer backingStore;
        protected Shader blitShader;
        protected bool blitAlt;

        /// <summary>
        /// Size when a resize drag started, and size and position to go back to from maximized.
        /// </summary>
        protected int resizeWidth;
        protected int resizeHeight;
        protected bool isMaximized;
        protected int restoreX;
        protected int restoreY;
        protected int restoreWidth;
        protected int restoreHeight;

        public View View =>
            view;

        public WindowBitFlag WindowFlags =>
            windowFlags;

        /// <summary>
        /// A local window belongs to its app's screen; others are global to the compositor.
        /// </summary>
        public bool Local =>
            local;

        public int WindowWidth =>
            windowWidth;

        public int WindowHeight =>
            windowHeight;

        public uint BackgroundColor =>
            backgroundColor;

        public Framebuffer BackingStore =>
            backingStore;

        public bool BlitAlt
        {
            get => blitAlt;
            set => blitAlt = value;
        }

        public Window(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "Window";

        /// <summary>
        /// Default flags become a captioned 3D resizable window. The window takes the view's size
        /// plus the header; its maximum is that size unless unlimited in x or y.
        /// </summary>
        public void Constructor(string title, View view, WindowKitBitFlag windowKitFlags, WindowBitFlag windowFlags, bool local)
        {
            Constructor(title, windowKitFlags);
            if (windowFlags == WindowBitFlag.Default)
            {
                windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption | WindowBitFlag.Resizable;
            }
            this.windowFlags = windowFlags;
            this.local = local;
            backgroundColor = 0xFF202020;
            backingStore = null;
            blitShader = null;
            blitAlt = true;
            isMaximized = false;
            SetView(view, false);
            if ((this.windowKitFlags & WindowKitBitFlag.Center) != 0)
            {
                Center();
            }
            if (has(WindowBitFlag.StartMaximized))
            {
                maximize();
            }
        }

        private bool has(WindowBitFlag flag) =>
            (windowFlags & flag) != 0;

        /// <summary>
        /// Height above the view: the caption, and the menu bar when the window has one.
        /// </summary>
        protected int header() =>
            (has(WindowBitFlag.Caption) ? HEADER : 0) + (has(WindowBitFlag.HasMenuBar) ? MenuBar.HEIGHT : 0);

        /// <summary>
        /// Takes a pool reference to the view (the old one is released) and sizes the window to it.
        /// </summary>
        public void SetView(View view, bool unlimitedXY)
        {
            if (view == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            if (this.view != view)
            {
                if (this.view != null)
                {
                    this.view.Window = null;
                }
                sandbox.ObjectPool.Free(this.view);
                this.view = sandbox.ObjectPool.Copy(view) as View;
                view.Window = this;
            }
            windowWidth = view.Width;
            windowHeight = view.Height + header();
            minWidth = Math.Min(windowWidth, 128);
            minHeight = Math.Min(windowHeight, header() + 64);
            maxWidth = unlimitedXY || has(WindowBitFlag.UnlimitedX) ? int.MaxValue : windowWidth;
            maxHeight = unlimitedXY || has(WindowBitFlag.UnlimitedY) ? int.MaxValue : windowHeight;
            PositionControls();
        }

        /// <summary>
        /// Places the view under the header. Subclasses lay out their controls after calling this.
        /// </summary>
        public virtual void PositionControls()
        {
            view.Move((int)Math.Round(view.Width * view.AnchorX), header() + (int)Math.Round(view.Height * view.AnchorY));
        }

        /// <summary>
        /// Turns the minimize and maximize buttons on or off.
        /// </summary>
        public void MinMax(bool state)
        {
            windowFlags = state ? windowFlags | WindowBitFlag.MinMax : windowFlags & ~WindowBitFlag.MinMax;
        }

        /// <summary>
        /// Turns the resize grip on or off.
        /// </summary>
        public void Resizable(bool state)
        {
            windowFlags = state ? windowFlags | WindowBitFlag.Resizable : windowFlags & ~WindowBitFlag.Resizable;
        }

        public void Maximize()
        {
            if (!isMaximized) maximize();
        }

        public void RestoreDown()
        {
            if (isMaximized) maximize();
        }

        public void SetTitleBarColor(uint color)
        {
            SetTitleBarColor(color, color, titleBarColors[2]);
        }

        public void SetTitleBarColor(uint activeColor, uint inactiveColor, uint titleColor)
        {
            titleBarColors = new[] { activeColor, inactiveColor, titleColor };
        }

        /// <summary>
        /// Sets the window size; with limit it is first kept within the minimum and maximum sizes.
        /// The view takes the size less the header and the controls are laid out again.
        /// </summary>
        public void ResizeWindow(int width, int height, bool limit)
        {
            if (limit)
            {
                width = Util.Clamp(width, minWidth, maxWidth);
                height = Util.Clamp(height, minHeight, maxHeight);
            }
            width = Math.Max(width, 1);
            height = Math.Max(height, header() + 1);
            if (width == windowWidth && height == windowHeight)
            {
                return;
            }
            windowWidth = width;
            windowHeight = height;
            view.Resize(width, height - header());
            PositionControls();
        }

        public void SetMinSize(int width, int height)
        {
            minWidth = width;
            minHeight = height;
        }

        public void SetMaxSize(int width, int height)
        {
            maxWidth = width;
            maxHeight = height;
        }

        public void UnlimitedMaxSize()
        {
            maxWidth = int.MaxValue;
            maxHeight = int.MaxValue;
        }

        /// <summary>
        /// The colour behind the view.
        /// </summary>
        public void Background(uint color)
        {
            backgroundColor = color;
        }

        /// <summary>
        /// Passing the current shader is a no-op.
        /// </summary>
        public void SetShader(Shader shader)
        {
            if (shader == null)
            {
                RaiseError(ErrorCode.NullObject, "");
            }
            else if (blitShader != shader)
            {
                sandbox.ObjectPool.Free(blitShader);
                blitShader = sandbox.ObjectPool.Copy(shader) as Shader;
            }
        }

        /// <summary>
        /// Fills the screen below the header and menu bar, or goes back to the size and position
        /// from before.
        /// </summary>
        protected void maximize()
        {
            if (!isMaximized)
            {
                restoreX = GetAttribute("x-position").CastToInt();
                restoreY = GetAttribute("y-position").CastToInt();
                restoreWidth = windowWidth;
                restoreHeight = windowHeight;
                int top = Program.Header + Program.MenuBarHeight;
                ResizeWindow(Program.ScreenWidth, Program.GameWindow.Height - top, true);
                Move(windowWidth / 2, top + windowHeight / 2);
            }
            else
            {
                ResizeWindow(restoreWidth, restoreHeight, true);
                Move(restoreX, restoreY);
            }
            isMaximized = !isMaximized;
        }

        /// <summary>
        /// Caption buttons act on click, so a press on them neither activates nor drags. A press
        /// on the grip of a resizable window starts a resize.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region)
        {
            if (to == this && state != WindowState.Closed)
            {
                if (region >= 2 && region <= 4)
                {
                    return;
                }
                if (region == 1 && has(WindowBitFlag.Resizable))
                {
                    Activate();
                    changeState(WindowState.Resizing);
                    savedX = GetAttribute("x-position").CastToInt();
                    savedY = GetAttribute("y-position").CastToInt();
                    clickedX = Input.MouseXPosition;
                    clickedY = Input.MouseYPosition;
                    resizeWidth = windowWidth;
                    resizeHeight = windowHeight;
                    return;
                }
            }
            base.onMouseDown(from, to, region);
        }

        public override void onMouseUp(Object from, Object to, int region)
        {
            if (to == this && state == WindowState.Resizing)
            {
                changeState(WindowState.Opened);
                return;
            }
            base.onMouseUp(from, to, region);
        }

        public override void onClicked(Object from, Object to, int region)
        {
            if (to == this && state != WindowState.Closed)
            {
                switch (region)
                {
                    case 2:
                        Close(0);
                        return;
                    case 3:
                        Minimize();
                        return;
                    case 4:
                        maximize();
                        return;
                }
            }
            base.onClicked(from, to, region);
        }

        /// <summary>
        /// A window that is not closable is not closed by a double click either.
        /// </summary>
        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (to == this && has(WindowBitFlag.NotClosable))
            {
                return;
            }
            base.onDoubleClicked(from, to, region);
        }

        /// <summary>
        /// While resizing, the size follows the pointer from where the drag started and the
        /// top-left corner stays put, so the centre moves by half the change.
        /// </summary>
        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);
            if (state == WindowState.Resizing)
            {
                ResizeWindow(resizeWidth + Input.MouseXPosition - clickedX, resizeHeight + Input.MouseYPosition - clickedY, true);
                Move(savedX + (windowWidth - resizeWidth) / 2, savedY + (windowHeight - resizeHeight) / 2);
            }
        }

        /// <summary>
        /// Draws background, view, menu bar, caption and frame to the backing store, which is
        /// made again whenever the window size changed.
        /// </summary>
        public override void DrawToBackingStore()
        {
            if (view == null)
            {
                return;
            }
            if (backingStore == null || backingStore.Width != windowWidth || backingStore.Height != windowHeight)
            {
                sandbox.ObjectPool.Free(backingStore);
                backingStore = sandbox.ObjectFactory.NewFramebuffer(windowWidth, windowHeight, thisId);
            }
            Ortho gl = backingStore.Ortho;
            int x2 = windowWidth - 1;
            int y2 = windowHeight - 1;

            gl.Clear(backgroundColor);
            gl.DepthLink(thisId, 0);
            gl.GhostRectangle(0, 0, x2, y2);

            view.VRender(view.LiquidClass, gl);

            if (has(WindowBitFlag.HasMenuBar) && process is AppletKit appletKit && appletKit.MenuBar != null)
            {
                gl.PushMatrix();
                gl.Translate(0, has(WindowBitFlag.Caption) ? HEADER : 0);
                appletKit.MenuBar.VRender(appletKit.MenuBar.LiquidClass, gl);
                gl.PopMatrix();
            }

            if (has(WindowBitFlag.Caption))
            {
                gl.DepthLink(thisId, 0);
                gl.Ink = IsActive ? titleBarColors[0] : titleBarColors[1];
                gl.RectangleFill(0, 0, x2, HEADER - 1);
                gl.Ink = 0xFF000000;
                gl.Line(0, HEADER - 1, x2, HEADER - 1);
                gl.SetFont(sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold));
                gl.Ink = IsActive ? titleBarColors[2] : 0xFF808080;
                gl.Print(8, HEADER / 2, title, HorizontalAlignment.Left, VerticalAlignment.Center);

                // Buttons from the right: close, maximize, minimize.
                int x = x2 - 26;
                if (!has(WindowBitFlag.NotClosable))
                {
                    drawButton(gl, 2, x);
                    x -= 24;
                }
                if (has(WindowBitFlag.MinMax))
                {
                    drawButton(gl, 4, x);
                    x -= 24;
                    if (!has(WindowBitFlag.NotCollapsable))
                    {
                        drawButton(gl, 3, x);
                    }
                }
            }

            if (has(WindowBitFlag.Resizable))
            {
                gl.DepthLink(thisId, 1);
                gl.Ink = 0xFFC0C0C0;
                gl.TriangleFill(x2 - 12, y2, x2, y2 - 12, x2, y2);
            }

            gl.DepthLink(thisId, 0);
            if (has(WindowBitFlag.ThreeD))
            {
                gl.Ink = 0xFF808080;
                gl.Line(0, 0, x2, 0);
                gl.Line(0, 0, 0, y2);
                gl.Ink = 0xFF000000;
                gl.Line(0, y2, x2, y2);
                gl.Line(x2, 0, x2, y2);
            }
            else
            {
                gl.Ink = 0xFF000000;
                gl.Rectangle(0, 0, x2, y2);
            }
        }

        private void drawButton(Ortho gl, int region, int x)
        {
            int y = (HEADER - 20) / 2;
            gl.DepthLink(thisId, region);
            gl.Ink = (IsHover && GetHoverRegion == region) ? 0xFFD77800 : 0xFF505050;
            gl.RectangleFill(x, y, x + 19, y + 19);
            gl.Ink = 0xFFFFFFFF;
            switch (region)
            {
                case 2:
                    gl.Line(x + 5, y + 5, x + 14, y + 14);
                    gl.Line(x + 14, y + 5, x + 5, y + 14);
                    break;
                case 3:
                    gl.Line(x + 5, y + 14, x + 14, y + 14);
                    break;
                case 4:
                    gl.Rectangle(x + 5, y + 5, x + 14, y + 14);
                    break;
            }
        }

        /// <summary>
        /// Without a shader the backing store is blitted with its depth, so the view's controls
        /// stay hit-testable; y is turned into the bottom-based row the blit takes. With a shader
        /// it is put as a texture, and with BlitAlt also blitted over it.
        /// </summary>
        protected override void render(Ortho gl)
        {
            if (backingStore == null)
            {
                return;
            }
            var glFB = backingStore.GLFramebuffer;
            int xCenter = GetAttribute("x-position").CastToInt();
            int yCenter = (gl.GLFramebuffer != null ? gl.GLFramebuffer.Height : Program.GameWindow.Height) - GetAttribute("y-position").CastToInt();
            if (blitShader == null)
            {
                gl.BlitFramebuffer(glFB, gl.GLFramebuffer, xCenter, yCenter, windowWidth, windowHeight, true);
            }
            else
            {
                gl.DepthLink(thisId, 0);
                gl.Blend(false);
                gl.Put(blitShader, 0, 0, glFB.ColorTexture, windowWidth, windowHeight, true, true);
                gl.Blend(true);
                if (blitAlt)
                {
                    gl.BlitFramebufferAlt(glFB, gl.GLFramebuffer, xCenter, yCenter, windowWidth, windowHeight);
                }
            }
        }

        protected override void shutdown()
        {
            if (view != null)
            {
                view.Window = null;
            }
            sandbox.ObjectPool.Free(view);
            view = null;
            sandbox.ObjectPool.Free(backingStore);
            backingStore = null;
            sandbox.ObjectPool.Free(blitShader);
            blitShader = null;
            base.shutdown();
        }
    }
}
