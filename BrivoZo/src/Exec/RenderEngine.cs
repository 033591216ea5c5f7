/*
 * Tracks which sandbox is on screen, slides sandboxes in and out when switching between them, and
 * draws each frame. Every navigation call runs leave and then enter. Those two start framebuffer
 * slides and set inTransition, and the render methods clear it again once the sandbox framebuffer
 * reports InterruptsEnabled as false. A frame is PreRender, then Render, then PostRender. Render
 * draws the outgoing sandbox, then the active one, then thumbnails, bars and optional debug text.
 * PostRender swaps buffers and updates the FPS figure, and ReadPixel maps the mouse position to a
 * hover target at most about every 33 ms.
 */
using System.Collections.Generic;

using OpenTK;

using BrivoZo.Liquid;
using BrivoZo.Sprockets;

namespace BrivoZo.Exec
{
   public class RenderEngine
   {
      #region Fields
      /// <summary>
      /// Passed as the duration to every MoveTo slide started by leave and enter.
      /// </summary>
      public const int TRANSITION_DURATION = 500;
      /// <summary>
      /// Set by leave and enter and cleared by the render methods; while true, readPixel skips
      /// hover updates.
      /// </summary>
      private bool inTransition;
      private RenderMode renderMode;
      private bool isDashboardActive;
      private Sandbox activeSandbox;
      /// <summary>
      /// Holds the sandbox sliding off screen after leave, until renderInactiveSandbox drops it.
      /// </summary>
      private Sandbox inactiveSandbox;
      /// <summary>
      /// Composited once by renderThumbnail and then reset to null, so a caller must set it again
      /// for each frame it wants updated.
      /// </summary>
      private Sandbox thumbnailSandbox;
      /// <summary>
      /// Stays -1 while no sandbox exists; otherwise it is the position of activeSandbox in
      /// Program.Exec.Sandboxes.
      /// </summary>
      private int sandboxIndex;
      private Graphics.GLTexture background;
      private Graphics.GLTexture signalLost;
      /// <summary>
      /// These timers are static and so are shared by all instances; a last-time value of 0 means
      /// timing has not started yet.
      /// </summary>
      private static int frameLastTime;
      private static int frameElapsedTime;
      private static int frameTick;
      private static double frameCount;
      private static int fps;
      private static int readPixelLastTime;
      private static int readPixelElapsedTime;
      private static bool showDebugInfo;
      #endregion

      #region Properties
      public bool InTransition { get { return inTransition; } }
      public bool IsDashboardActive { get { return isDashboardActive; } }
      public Sandbox ActiveSandbox { get { return activeSandbox; } }
      /// <summary>
      /// While the dashboard is active this returns the admin sandbox in place of activeSandbox, so
      /// rendering, hover and debug output all follow the dashboard.
      /// </summary>
      public Sandbox ActualSandbox
      {
         get
         {
            if (isDashboardActive)
               return Program.Exec.Admin;
            return activeSandbox;
         }
      }
      public Sandbox InactiveSandbox { get { return inactiveSandbox; } }
      public Sandbox ThumbnailSandbox { get { return thumbnailSandbox; } set { thumbnailSandbox = value; } }
      public int SandboxIndex { get { return sandboxIndex; } }
      public Graphics.GLTexture Background { get { return background; } }
      public Graphics.GLTexture SignalLost { get { return signalLost; } }
      public int FPS { get { return fps; } }
      #endregion

      #region Constructors
      public RenderEngine()
      {
         inTransition = false;
         renderMode = RenderMode.Fill;
         isDashboardActive = false;
         activeSandbox = null;
         inactiveSandbox = null;
         thumbnailSandbox = null;
         sandboxIndex = -1;
         background = Graphics.ResourceManager.LoadBitmap(Program.AssetsPath + "Images\\Background.jpg");
         background.Smooth(true);
         signalLost = Graphics.ResourceManager.LoadBitmap(Program.AssetsPath + "Images\\SignalLost.png");
      }
      #endregion

      #region Methods
      public override string ToString()
      {
         return "Blitter";
      }
      public RenderMode GetRenderMode()
      {
         return renderMode;
      }
      /// <summary>
      /// Applies the given polygon mode through Graphics without storing it in renderMode; a value
      /// outside the three cases does nothing.
      /// </summary>
      public void SetBlitterMode(RenderMode polygonMode)
      {
         switch (polygonMode)
         {
            case RenderMode.Point:
               Graphics.PolygonModePoint();
               break;
            case RenderMode.Line:
               Graphics.PolygonModeLine();
               break;
            case RenderMode.Fill:
               Graphics.PolygonModeFill();
               break;
         }
      }
      /// <summary>
      /// Only cycles the stored field, Point to Line to Fill and back to Point; the new mode still
      /// has to be applied through SetBlitterMode.
      /// </summary>
      public void NextBlitterMode()
      {
         switch (renderMode)
         {
            case RenderMode.Point:
               renderMode = RenderMode.Line;
               break;
            case RenderMode.Line:
               renderMode = RenderMode.Fill;
               break;
            case RenderMode.Fill:
               renderMode = RenderMode.Point;
               break;
            default:
               return;
         }
      }
      /// <summary>
      /// Slides the active framebuffer one window width off screen, at half the window height. With
      /// a width of 800 the target x is 400 - 800 = -400, or 400 + 800 = 1200 when reversed. The
      /// sandbox then becomes inactiveSandbox so it keeps being drawn while it slides out. Its
      /// mouse state is cleared so it keeps no hover or click.
      /// </summary>
      private void leave(int index, bool reverseDirection = false)
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;

         int width = Program.GameWindow.Width;
         int height = Program.GameWindow.Height / 2;

         SandboxFramebuffer framebuffer = activeSandbox.Compositor.SandboxFramebuffer;
         int destX = reverseDirection ? width / 2 + width : width / 2 - width;
         int destY = height;
         framebuffer.MoveTo(destX, destY, TRANSITION_DURATION);

         thumbnailSandbox = null;
         inactiveSandbox = activeSandbox;
         activeSandbox = null;

         inactiveSandbox.ClearMouseHover();
         inactiveSandbox.ClearMouseClicked();

         inTransition = true;
      }
      /// <summary>
      /// Places the new sandbox's framebuffer one width to the side and slides it to the centre.
      /// With a width of 800 it starts at x 1200 and moves to 400, or starts at -400 when reversed.
      /// Callers run leave first because this overwrites activeSandbox.
      /// </summary>
      private void enter(int index, bool reverseDirection = false)
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         activeSandbox = sandBoxes[index];

         int width = Program.GameWindow.Width;
         int height = Program.GameWindow.Height / 2;

         // make room for the animations
         SandboxFramebuffer framebuffer = activeSandbox.Compositor.SandboxFramebuffer;
         int x = reverseDirection ? width / 2 - width : width / 2 + width;
         framebuffer.Move(x, height);

         framebuffer.MoveTo(width / 2, height, TRANSITION_DURATION);

         thumbnailSandbox = null;

         activeSandbox.ClearMouseHover();
         activeSandbox.ClearMouseClicked();

         inTransition = true;
      }
      /// <summary>
      /// Reads the count from Program.Exec.Sandboxes, so the sandbox is expected to be in that list
      /// already. Only when it is the sole entry does it become active at index 0; otherwise the
      /// current view is kept.
      /// </summary>
      public void AddSandbox(Sandbox sandbox)
      {
         var sandBoxes = Program.Exec.Sandboxes;
         if (sandBoxes.Count == 1)
         {
            activeSandbox = sandbox;
            sandboxIndex = 0;
         }
      }
      /// <summary>
      /// With no sandboxes left everything is reset. Otherwise Restore clamps the index and slides
      /// the sandbox now at that position into view.
      /// </summary>
      public void RemoveSandbox(Sandbox sandbox)
      {
         var sandBoxes = Program.Exec.Sandboxes;
         if (sandBoxes.Count == 0)
         {
            activeSandbox = null;
            sandboxIndex = -1;
         }
         else
         {
            Restore();
         }
      }
      /// <summary>
      /// Always closes the dashboard; the reversed slide back to index 0 happens only when there is
      /// more than one sandbox and index 0 is not already shown.
      /// </summary>
      public void GoHome()
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         isDashboardActive = false;
         thumbnailSandbox = null;

         if (sandBoxes.Count > 1 && sandboxIndex != 0)
         {
            leave(sandboxIndex, true);
            sandboxIndex = 0;
            enter(sandboxIndex, true);
         }
      }
      /// <summary>
      /// index may be -1 or Count, which wraps to the other end.
      /// </summary>
      public void GotoSandbox(int index)
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         isDashboardActive = false;
         thumbnailSandbox = null;

         if (sandBoxes.Count > 1 && sandboxIndex != index)
         {
            // Direction is decided before wrapping. With three sandboxes at index 0,
            // GotoSandbox(-1) slides in reverse and lands on index 2, while GotoSandbox(3) from
            // index 2 slides forward to index 0.
            bool reverseDirection = index < sandboxIndex ? true : false;
            leave(sandboxIndex, reverseDirection);
            if (index < 0)
               index = sandBoxes.Count - 1;
            else if (index >= sandBoxes.Count)
               index = 0;
            sandboxIndex = index;
            enter(index, reverseDirection);
         }
      }
      public void GotoSandbox(Sandbox sandbox)
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         // List.IndexOf gives -1 for a sandbox not in the list, which the index overload then
         // wraps to the last sandbox.
         int index = sandBoxes.IndexOf(sandbox);
         GotoSandbox(index);
      }
      public void NextSandbox()
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         isDashboardActive = false;
         thumbnailSandbox = null;

         if (sandBoxes.Count > 1)
         {
            // Moves forward with wraparound; with three sandboxes, index 2 goes to 0.
            leave(sandboxIndex);
            sandboxIndex++;
            if (sandboxIndex >= sandBoxes.Count)
               sandboxIndex = 0;
            enter(sandboxIndex);
         }
      }
      public void PreviousSandbox()
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         isDashboardActive = false;
         thumbnailSandbox = null;

         if (sandBoxes.Count > 1)
         {
            // Moves backward with wraparound; with three sandboxes, index 0 goes to 2.
            leave(sandboxIndex, true);
            sandboxIndex--;
            if (sandboxIndex < 0)
               sandboxIndex = sandBoxes.Count - 1;
            enter(sandboxIndex, true);
         }
      }
      /// <summary>
      /// Runs enter without leave, so the current sandbox slides in from the right with no outgoing
      /// one. An index past the end, as after a removal, falls back to 0.
      /// </summary>
      public void Restore()
      {
         List<Sandbox> sandBoxes = Program.Exec.Sandboxes;
         isDashboardActive = false;
         thumbnailSandbox = null;

         if (sandboxIndex >= sandBoxes.Count)
            sandboxIndex = 0;
         enter(sandboxIndex);
      }
      /// <summary>
      /// Mouse state is cleared on activeSandbox, not on the admin sandbox the dashboard shows.
      /// </summary>
      public void ToggleDashboard()
      {
         isDashboardActive = !isDashboardActive;
         thumbnailSandbox = null;
         activeSandbox.ClearMouseHover();
         activeSandbox.ClearMouseClicked();
      }
      public void ToggleDebugInfo()
      {
         showDebugInfo = !showDebugInfo;
      }
      /// <summary>
      /// Keeps blitting the outgoing sandbox at its moving position, and drops it once its
      /// framebuffer reports interrupts disabled.
      /// </summary>
      private void renderInactiveSandbox()
      {
         if (inactiveSandbox != null)
         {
            // draw the sandbox to the blitter
            var sandboxFramebuffer = inactiveSandbox.Compositor.SandboxFramebuffer;
            var glFramebuffer = sandboxFramebuffer.GLFramebuffer;
            int x = sandboxFramebuffer.XPosition;
            int y = sandboxFramebuffer.YPosition;
            int w = glFramebuffer.Width;
            int h = glFramebuffer.Height;

            Graphics.Ortho.BlitFramebuffer(glFramebuffer, null, x, y, w, h, false);

            // until the transition completes
            if (!sandboxFramebuffer.InterruptsEnabled)
            {
               inTransition = false;
               inactiveSandbox = null;
            }
         }
      }
      private void renderSandbox()
      {
         // blit the active sandbox
         var sandbox = ActualSandbox;
         if (sandbox != null)
         {
            // RenderTime is the difference of two Program.AtomicClock readings around Composite.
            long start = Program.AtomicClock;
            sandbox.Composite();
            sandbox.RenderTime = Program.AtomicClock - start;

            var sandboxFramebuffer = sandbox.Compositor.SandboxFramebuffer;
            var glFramebuffer = sandboxFramebuffer.GLFramebuffer;
            int x = sandboxFramebuffer.XPosition;
            int y = sandboxFramebuffer.YPosition;
            int w = glFramebuffer.Width;
            int h = glFramebuffer.Height;

            Graphics.Ortho.BlitFramebuffer(glFramebuffer, null, x, y, w, h, true);

            // until the transition completes
            if (!sandboxFramebuffer.InterruptsEnabled)
               inTransition = false;
         }
      }
      /// <summary>
      /// With the dashboard open and the control key held, every sandbox except the admin one is
      /// composited each frame. The object casts make that a reference comparison. Otherwise a
      /// pending thumbnailSandbox is composited once and cleared.
      /// </summary>
      private void renderThumbnail()
      {
         if (isDashboardActive && Input.ControlKey)
         {
            foreach (var sandbox in Program.Exec.Sandboxes)
            {
               if ((object)sandbox != (object)Program.Exec.Admin)
               {
                  long start = Program.AtomicClock;
                  sandbox.Composite();
                  sandbox.RenderTime = Program.AtomicClock - start;
               }
            }
         }
         else if (thumbnailSandbox != null)
         {
            long start = Program.AtomicClock;
            thumbnailSandbox.Composite();
            thumbnailSandbox.RenderTime = Program.AtomicClock - start;
            thumbnailSandbox = null;
            return;
         }
      }
      private void renderEnd()
      {
         var sandbox = ActualSandbox;
         if (sandbox != null)
         {
            DefaultFramebuffer fb = sandbox.Root.DefaultFramebuffer;
            Ortho ortho = fb.Ortho;
            int width = fb.Width;
            // render sandbar
            if (Program.HasSandBar)
            {
               // get the Sandbox toolbar
               var sandbar = sandbox.Compositor.SandBar;
               sandbar.UpdateToolBars();
               sandbar.VRender(sandbar.LiquidClass, ortho);
            }
            else
            {
               ortho.Ink = Color.Black;
               ortho.Line(0, 0, width, 0);
            }
            // render titlebar
            if (Program.HasTitleBar)
            {
               ortho.DepthLink(-1, 0);
               int height = Program.TitleBarHeight;
               ortho.Ink = Color.LiquidRed;
               ortho.RectangleFill(0, 0, width, height - 2);
               ortho.Ink = Color.Black;
               ortho.Line(0, height - 1, width, height - 1);
               Font font = sandbox.GetResourceFont("Sans", 20, Liquid.FontFamily.Style.Bold);
               ortho.SetFont(font);
               string name = "Liquid BASIC 3";
               ortho.Ink = Color.Black;
               ortho.Print(width / 2 + 1, height / 2 + 1, name, HorizontalAlignment.Center, VerticalAlignment.Center);
               ortho.Ink = 0xFF00FFFF;
               ortho.Print(width / 2, height / 2, name, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
         }
      }
      /// <summary>
      /// Draws timing and frame counters at the top right, starting 10 pixels below the header and
      /// menu bar, one row every 25 pixels. Each row is printed as a black shadow one pixel off and
      /// then in colour. Depth testing is off while the text is drawn and back on afterwards.
      /// </summary>
      private void renderDebug()
      {
         // render the debug info
         var sandbox = ActualSandbox;
         if (sandbox != null)
         {
            DefaultFramebuffer fb = sandbox.Root.DefaultFramebuffer;
            Ortho ortho = fb.Ortho;
            int width = fb.Width;
            int height = fb.Height;
            ortho.DepthTest(false);
            Font font = sandbox.GetResourceFont("Code", 15);
            ortho.SetFont(font);
            int systemOffset = Program.Header + Program.MenuBarHeight + 10;

            ortho.Ink = Color.Black;
            ortho.Print(width - 10 + 1, systemOffset + 1, string.Format("Evolve Time: {0,10}ns", sandbox.EvolveTime), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10 + 1, systemOffset + 25 + 1, string.Format("GC Time: {0,10}ns", sandbox.GCTime), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10 + 1, systemOffset + 50 + 1, string.Format("Render Time: {0,10}ns", sandbox.RenderTime), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10 + 1, systemOffset + 75 + 1, string.Format("Update Frames: {0,10}", Program.UpdateFrameCount), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10 + 1, systemOffset + 100 + 1, string.Format("Render Frames: {0,10}", Program.RenderFrameCount), HorizontalAlignment.Right, VerticalAlignment.Top);

            ortho.Ink = 0xFF00FFFF;
            ortho.Print(width - 10, systemOffset, string.Format("Evolve Time: {0,10}ns", sandbox.EvolveTime), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10, systemOffset + 25, string.Format("GC Time: {0,10}ns", sandbox.GCTime), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10, systemOffset + 50, string.Format("Render Time: {0,10}ns", sandbox.RenderTime), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10, systemOffset + 75, string.Format("Update Frames: {0,10}", Program.UpdateFrameCount), HorizontalAlignment.Right, VerticalAlignment.Top);
            ortho.Print(width - 10, systemOffset + 100, string.Format("Render Frames: {0,10}", Program.RenderFrameCount), HorizontalAlignment.Right, VerticalAlignment.Top);
            // TracerR is set on every call, so the right-hand tracer text is always drawn; the
            // left one appears only when TracerL is not empty.
            Program.TracerR = "BETA";
            if (Program.TracerL != "")
            {
               font = sandbox.GetResourceFont("Sans", 20, Liquid.FontFamily.Style.Bold);
               ortho.SetFont(font);
               ortho.Ink = Color.Black;
               ortho.Print(10 + 1, height - 10 + 1, Program.TracerL ?? "", HorizontalAlignment.Left, VerticalAlignment.Bottom);
               ortho.Ink = 0xFF00FFFF;
               ortho.Print(10, height - 10, Program.TracerL ?? "", HorizontalAlignment.Left, VerticalAlignment.Bottom);
            }
            if (Program.TracerR != "")
            {
               font = sandbox.GetResourceFont("Sans", 20, Liquid.FontFamily.Style.Bold);
               ortho.SetFont(font);
               ortho.Ink = Color.Black;
               ortho.Print(width - 10 + 1, height - 10 + 1, Program.TracerR ?? "", HorizontalAlignment.Right, VerticalAlignment.Bottom);
               ortho.Ink = 0xFF00FFFF;
               ortho.Print(width - 10, height - 10, Program.TracerR ?? "", HorizontalAlignment.Right, VerticalAlignment.Bottom);
            }
            ortho.DepthTest(true);
         }
      }
      public void PreRender()
      {
         // Depth links are cleared each frame so the ones used by readPixel come from the current
         // frame's drawing.
         Graphics.ClearColor(0, 0, 0, 0); // important on Intel Graphics Cards
         Graphics.Clear();
         Graphics.Ortho.ClearDepthLinks();
      }
      public void Render()
      {
         renderInactiveSandbox();
         renderSandbox();
         renderThumbnail();
         renderEnd();
         if (showDebugInfo)
            renderDebug();
      }
      /// <summary>
      /// Each frame adds RenderFrequency to frameCount. After at least 1000 ms of SystemClock the
      /// average becomes fps, for example 60 frames at 59.8 give 3588 / 60 = 59.8, rounded to 60.
      /// The first call only records the start time.
      /// </summary>
      public void PostRender()
      {
         Program.GameWindow.SwapBuffers();

         int now = Program.SystemClock;
         if (frameLastTime == 0)
            frameLastTime = now;
         else
            frameElapsedTime = now - frameLastTime;
         frameTick++;
         frameCount += Program.GameWindow.RenderFrequency;
         if (frameElapsedTime >= 1000)
         {
            fps = (int)System.Math.Round(frameCount / frameTick);
            frameTick = 0;
            frameCount = 0.0;
            frameLastTime = now;
         }
      }
      /// <summary>
      /// Reading the pixel under the mouse updates Input.MouseZ. A z of 0 means no depth link is
      /// there, so hover is cleared; otherwise z indexes DepthLinks to get the id and region to
      /// hover.
      /// </summary>
      private void readPixel()
      {
         // do not read pixels during transitions
         if (!inTransition)
         {
            // get the active sandbox
            var sandbox = ActualSandbox;
            if (sandbox != null)
            {
               // update all the depth links in the ortho (pixelation)
               int x = Input.MouseXPosition;
               int y = Input.MouseYPosition;
               Graphics.Ortho.ReadPixel(x, y);

               // get the z checked during the pixelation
               int z = Input.MouseZ;

               // clear if this point is empty
               if (z == 0)
               {
                  sandbox.ClearMouseHover();
               }
               else
               {
                  // get the rectangle, assuming that it exists
                  Graphics.Ortho.Link link = Graphics.Ortho.DepthLinks[z];
                  int id = link.Id;
                  int region = link.Region;
                  sandbox.SetMouseHover(id, region);
               }
            }
         }
      }
      /// <summary>
      /// Throttles readPixel to at most one call per 33 ms of SystemClock; the first call only
      /// records the time.
      /// </summary>
      public void ReadPixel()
      {
         int now = Program.SystemClock;
         if (readPixelLastTime == 0)
            readPixelLastTime = now;
         else
         {
            readPixelElapsedTime = now - readPixelLastTime;
            if (readPixelElapsedTime >= 33)
            {
               readPixel();
               readPixelLastTime = now;
            }
         }
      }
      /// <summary>
      /// Frees both textures and drops every sandbox reference, so Background and SignalLost return
      /// null after this.
      /// </summary>
      public void Kill()
      {
         // just to ensure
         activeSandbox = null;
         inactiveSandbox = null;
         thumbnailSandbox = null;
         background.Free();
         background = null;
         signalLost.Free();
         signalLost = null;
      }
      #endregion
   }
}
