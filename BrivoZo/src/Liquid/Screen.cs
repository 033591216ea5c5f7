#region Using Statements

// .NET namespaces

// .NET Framework namespaces

// Third-party namespaces
using System;
using BrivoZo;
using BrivoZo.Exec;

// Core Engine namespaces
using BrivoZo.Sprockets;
using Input = BrivoZo.Sprockets.Input;
using static BrivoZo.Program;

// Liquid Framework namespaces

using Math = System.Math;

#endregion

namespace BrivoZo.Liquid {
	// Note: Constants must have 'Type' and 'Value' attribute set
	public class Screen : GraphicElement {
		private const int DURATION = 250; // millisecond window for transition

		/// <summary>
		/// Assumes the owning process is an AppKit; for any other process the cast gives null.
		/// </summary>
		public bool IsBackdrop {
			get { return (process as AppKit).IsBackdrop; }
		}

		/// <summary>
		/// None, Opening, Opened and Moving all count as open.
		/// </summary>
		public bool IsOpen {
			get { return state != ScreenState.Closing && state != ScreenState.Closed; }
		}

		public bool IsClosed {
			get { return state == ScreenState.Closed; }
		}

		public ScreenState State {
			get { return state; }
		}

		public string Title {
			get { return title; }
		}

		public int Width {
			get { return width; }
		}

		public int Height {
			get { return height; }
		}

		public int Ceiling {
			get { return ceiling; }
		}

		public int Floor {
			get { return floor; }
		}

		public uint BorderColor {
			get { return borderColor; }
		}

		public uint BackgroundColor {
			get { return backgroundColor; }
		}

		public Framebuffer BackingStore {
			get { return backingStore; }
		}

		public Shader BlitShader {
			get { return blitShader; }
		}

		public bool BlitAlt {
			get { return blitAlt; }
			set { blitAlt = value; }
		}

		protected ScreenState
			state;
		protected string
			title;
		/// <summary>
		/// Set true by init; while true, render enlarges the drawn size of a backing store smaller
		/// than the screen, keeping its aspect.
		/// </summary>
		protected bool
			snapped;
		/// <summary>
		/// ceiling and floor are the y-positions Home and Tail move to and that a drag is clamped
		/// between; with ScreenHeight 480 and MenuBarHeight 32, floor is 449.
		/// </summary>
		protected int
			width,
			height,
			ceiling,
			floor;
		protected uint
			borderColor,
			backgroundColor;
		protected Image
			backgroundImage;
		protected int
			backgroundWidth,
			backgroundHeight;
		/// <summary>
		/// Scale factors Clear applies when stamping the background image or the shader's output.
		/// </summary>
		protected double
			backgroundXScale,
			backgroundYScale;
		protected BrivoZo.Sprockets.Fit
			backgroundFit;
		protected Shader
			backgroundShader;
		protected Framebuffer
			backingStore;
		protected Shader
			blitShader;
		protected bool
			blitAlt;
		/// <summary>
		/// The first four are captured on dragDown: the screen's position and the pointer's, which
		/// interrupt uses to follow the drag. depthValue keeps the last depth value render saw
		/// while the sandbox ran.
		/// </summary>
		protected int
			dragStartX,
			dragStartY,
			clickedX,
			clickedY,
			depthValue;

		public Screen(BrivoZo.Exec.Sandbox sandbox, int id)
			: base(sandbox, id) { }

		public override string Inspect() {
			return string.Format("Screen (Resolution: {0}x{1})", width, height);
		}

		/// <summary>
		/// Sizes the backing store to the whole screen.
		/// </summary>
		public void Constructor() {
			base.Constructor();
			init(ScreenWidth, ScreenHeight);
		}

		public void Constructor(int width, int height) {
			base.Constructor();
			init(width, height);
		}

		/// <summary>
		/// A backgroundColor of 0 marks that no background was set, which makes Clear draw the
		/// banner; the Background overloads never set it back to 0.
		/// </summary>
		private void init(int width, int height) {
			state = ScreenState.None;
			title = "";
			snapped = true;
			this.width = width;
			this.height = height;
			ceiling = 0;
			floor = ScreenHeight - MenuBarHeight + 1;
			borderColor = 0xFF000000;
			backgroundColor = 0x00000000;
			backgroundImage = null;
			backgroundShader = null;
			// The screen owns this framebuffer; ResizeScreen and shutdown free it.
			backingStore = sandbox.ObjectFactory.NewFramebuffer(width, height, thisId);
			blitShader = null;
			blitAlt = true;

			// Registered here so changeState can broadcast it.
			RegisterEvent("screenStateChanged");
		}

		/// <summary>
		/// Listeners get the state as its integer value; reaching Closed also echoes screenClosed.
		/// </summary>
		protected void changeState(ScreenState screenState) {
			state = screenState;

			BroadcastEvent("screenStateChanged", string.Format("{0}", (int)state));
			if (state == ScreenState.Closed) {
				EchoMessage("screenClosed", "");
			}
		}

		/// <summary>
		/// Drops any image or shader background; alpha is forced to full, so the color can't fall
		/// back to the no-background value 0.
		/// </summary>
		public void Background(uint color) {
			sandbox.ObjectPool.Free(backgroundImage);
			backgroundImage = null;
			sandbox.ObjectPool.Free(backgroundShader);
			backgroundShader = null;
			backgroundColor = Color.WithAlpha(color, 1.0f);
		}

		/// <summary>
		/// Nothing is redone when both image and fit are unchanged. The scale is worked out for the
		/// area below the menu bar, height - MenuBarHeight, and kept for Clear.
		/// </summary>
		public void Background(Image image, BrivoZo.Sprockets.Fit fit) {
			if (image == null) {
				RaiseError(ErrorCode.NullObject, "");
			}
			else if (backgroundImage != image || backgroundFit != fit) {
				sandbox.ObjectPool.Free(backgroundImage);
				backgroundImage = null;
				sandbox.ObjectPool.Free(backgroundShader);
				backgroundShader = null;
				backgroundColor = 0xFF000000;
				backgroundImage = sandbox.ObjectPool.Copy(image) as Image;

				int bgWidth, bgHeight;
				double desiredXScale, desiredYScale;
				Graphics.CalcImageScale(image.Width, image.Height,
					width, height - MenuBarHeight, out bgWidth, out bgHeight,
					out desiredXScale, out desiredYScale, fit);

				backgroundWidth = bgWidth;
				backgroundHeight = bgHeight;
				backgroundXScale = desiredXScale;
				backgroundYScale = desiredYScale;
				backgroundFit = fit;
			}
		}

		/// <summary>
		/// The shader draws into an image a quarter of the screen's size, which Clear scales up
		/// four times; a 640 by 480 screen gets a 160 by 120 image. Passing the current shader
		/// again changes nothing.
		/// </summary>
		public void Background(Shader shader) {
			if (shader == null) {
				RaiseError(ErrorCode.NullObject, "");
			}
			else if (backgroundShader != shader) {
				sandbox.ObjectPool.Free(backgroundImage);
				backgroundImage = null;
				sandbox.ObjectPool.Free(backgroundShader);
				backgroundShader = null;
				backgroundColor = 0xFF000000;
				backgroundImage = sandbox.ObjectFactory.NewImage(width / 4, height / 4, thisId);
				backgroundWidth = ScreenWidth;
				backgroundHeight = ScreenHeight;
				backgroundXScale = 4;
				backgroundYScale = 4;
				backgroundFit = Fit.Center;

				backgroundShader = sandbox.ObjectPool.Copy(shader) as Shader;
			}
		}

		/// <summary>
		/// Alpha is forced to full; render fills with it when the backing store is smaller than the
		/// screen.
		/// </summary>
		public void Border(uint color) {
			borderColor = Color.WithAlpha(color, 1.0f);
		}

		/// <summary>
		/// Only a screen exactly at ceiling goes to the floor; any other y, including mid-drag or
		/// mid-animation, goes to the ceiling.
		/// </summary>
		public void Bounce() {
			int yPosition = GetAttribute("y-position").CastToInt();
			if (yPosition != ceiling) {
				Home();
			}
			else {
				Tail();
			}
		}

		/// <summary>
		/// Draws the background into the backing store, centered below the menu bar: a 640 by 480
		/// store with MenuBarHeight 32 centers at 320, 256. The shader path clears the depth buffer
		/// after stamping, and the final ghost rectangle links the whole area to this screen,
		/// region 0.
		/// </summary>
		public void Clear() {
			Ortho gl = backingStore.Ortho;
			int xPosition = (int)Math.Floor(width / 2d);
			int yPosition = (int)Math.Floor((height + MenuBarHeight) / 2d);

			if (backgroundColor == 0x00000000) {
				gl.Clear(0xFF000000);
				Font font = sandbox.GetResourceFont("Twenties");
				gl.SetFont(font);
				gl.Ink = 0xFF404040;
				gl.Print(xPosition, yPosition, "Liquid BASIC 3", HorizontalAlignment.Center, VerticalAlignment.Center);
			}
			else {
				gl.Clear(backgroundColor);
				if (backgroundShader != null) {
					gl.PushMatrix();
					gl.Translate(xPosition, yPosition);
					gl.Scale(backgroundXScale, backgroundYScale);
					gl.Ink = 0xFFFFFFFF;
					gl.Stamp(backgroundShader, 0, 0, backgroundImage, true);
					gl.PopMatrix();
					gl.ClearDepthBuffer();
				}
				else if (backgroundImage != null) {
					gl.PushMatrix();
					gl.Translate(xPosition, yPosition);
					gl.Scale(backgroundXScale, backgroundYScale);
					gl.Ink = 0xFFFFFFFF;
					gl.Stamp(0, 0, backgroundImage, true);
					gl.PopMatrix();
				}
			}
			gl.DepthLink(thisId, 0);
			gl.GhostRectangle(0, 0, width - 1, height - 1);
		}

		/// <summary>
		/// Slides the screen off the bottom; interrupt sets Closed once the move ends at
		/// ScreenHeight. Calls while closing or closed are ignored.
		/// </summary>
		public void Close() {
			if (state == ScreenState.Closing || state == ScreenState.Closed) {
				return;
			}

			MoveTo(0, ScreenHeight, DURATION, false);

			changeState(ScreenState.Closing);
			EchoMessage("screenClose", "");
		}

		public void FlipToBack() {
			sandbox.Compositor.FlipToBack(this);
		}

		public void FlipToFront() {
			sandbox.Compositor.FlipToFront(this);
		}

		public Image GetBackgroundImage() {
			if (backgroundShader != null) {
				return null;
			}
			else {
				return backgroundImage;
			}
		}

		public Shader GetBackgroundShader() {
			return backgroundShader;
		}

		public void Home() {
			MoveTo(0, ceiling, DURATION, false);
		}

		/// <summary>
		/// Unlike Home, moves at once and marks the screen opened without passing through Opening.
		/// </summary>
		public void HomeNow() {
			Move(0, ceiling);
			changeState(ScreenState.Opened);
		}

		/// <summary>
		/// A closed screen stays closed and a call while opening is ignored, but a closing screen
		/// can be opened again, which turns it around.
		/// </summary>
		public void Open() {
			if (state == ScreenState.Opening || state == ScreenState.Closed) {
				return;
			}

			// Emplace below screen with no duration for "immediate" placement, then transition
			Move(0, ScreenHeight);
			MoveTo(0, ceiling, DURATION, false);

			changeState(ScreenState.Opening);
			EchoMessage("screenOpen", "");
		}

		/// <summary>
		/// The old framebuffer is freed before the new one is made, so its contents are lost.
		/// </summary>
		public void ResizeScreen(int width, int height) {
			sandbox.ObjectPool.Free(backingStore);
			backingStore = null;
			backingStore = sandbox.ObjectFactory.NewFramebuffer(width, height, thisId);
			this.width = width;
			this.height = height;
		}

		/// <summary>
		/// A set shader replaces the plain blit in render; passing the current one again is
		/// ignored.
		/// </summary>
		public void SetShader(Shader shader) {
			if (shader == null) {
				RaiseError(ErrorCode.NullObject, "");
			}
			else if (blitShader != shader) {
				sandbox.ObjectPool.Free(blitShader);
				blitShader = null;
				blitShader = sandbox.ObjectPool.Copy(shader) as Shader;
			}
		}

		public void Tail() {
			MoveTo(0, floor, DURATION, false);
		}

		public void TailAllScreens() {
			sandbox.Compositor.TailAllScreens();
		}

		/// <summary>
		/// Polls the y-position each tick; Opening and Closing settle only once the animation has
		/// stopped exactly at its target.
		/// </summary>
		protected override void interrupt(int deltaTime) {
			base.interrupt(deltaTime);
			Attribute aY = GetAttribute("y-position");
			switch (state) {
				case ScreenState.Opening:
					// State changes from opening to opened
					if (!aY.IsInTransition && aY.CastToInt() == ceiling) {
						changeState(ScreenState.Opened);
					}
					break;
				// Follows vertical pointer movement since dragDown, clamped between ceiling and
				// floor; x stays put. dragStartY 0, a click at 100 and the pointer at 160 give 60.
				case ScreenState.Moving: {
						int yMouse = Input.MouseYPosition - clickedY;
						int newY = dragStartY + yMouse;
						newY = Util.Clamp(newY, ceiling, floor);
						Move(dragStartX, newY);
					}
					break;
				case ScreenState.Closing:
					// State changes from closing to closed
					if (!aY.IsInTransition && aY.CastToInt() == ScreenHeight) {
						changeState(ScreenState.Closed);
					}
					break;
			}
		}

		/// <summary>
		/// Only messages addressed to this screen are handled here; others go to the base class.
		/// </summary>
		protected override void messageHandler(Message message) {
			if (message.To != this) {
				base.messageHandler(message);
			}
			else {
				switch (message.Type) {
					// Sent by the MenuBar; records where the screen and the pointer were when the
					// drag began.
					case "dragDown":
						changeState(ScreenState.Moving);
						dragStartX = GetAttribute("x-position").CastToInt();
						dragStartY = GetAttribute("y-position").CastToInt();
						clickedX = Input.MouseXPosition;
						clickedY = Input.MouseYPosition;
						break;
					// A drag started with Control on a non-draggable bar springs back to the
					// ceiling on release.
					case "dragUp":
						if (state == ScreenState.Moving) {
							changeState(ScreenState.Opened);
							AppKit appKit = process as AppKit;
							if (appKit != null) {
								if (!appKit.MenuBar.Draggable) {
									Home();
								}
							}
						}
						break;
					case "flipToBack":
						FlipToBack();
						break;
					case "flipToFront":
						FlipToFront();
						break;
					default:
						base.messageHandler(message);
						break;
				}
			}
		}

		/// <summary>
		/// Draws only while the app is running, waiting or yielding, or when forced. For the active
		/// sandbox in a mode other than Fill, the blitter takes that mode for the draw and goes
		/// back to Fill after. A suspended or crashed app gets its saved end depth value back
		/// instead.
		/// </summary>
		public void Refresh(bool force = false) {
			if (process is AppKit appKit) {
				if (appKit.IsRunning || appKit.IsWaiting || appKit.IsYielding || force) {
					RenderMode mode = Program.RenderEngine.GetRenderMode();
					if (Program.RenderEngine.ActiveSandbox == sandbox && mode != RenderMode.Fill) {
						Program.RenderEngine.SetBlitterMode(mode);
					}
					appKit.Draw();
					if (Program.RenderEngine.ActiveSandbox == sandbox && mode != RenderMode.Fill) {
						Program.RenderEngine.SetBlitterMode(RenderMode.Fill);
					}
				}
				else if (appKit.IsSuspended || appKit.IsCrashed) {
					appKit.RestoreEndDepthValue();
				}
			}
		}

		protected override void render(Ortho gl) {
			int xCenter, yCenter, xPos, yPos, bgWidth, bgHeight, offX, offY;
			AppKit appKit = process as AppKit;
			BrivoZo.Sprockets.Graphics.GLFramebuffer glFB;
			MenuBar menu;

			// Render
			int screenWidth = ScreenWidth;
			int screenHeight = ScreenHeight;
			xPos = GetAttribute("x-position").CastToInt();
			yPos = GetAttribute("y-position").CastToInt();
			xCenter = xPos + screenWidth / 2;
			// y is flipped for the blit: with ScreenHeight 480, yPos 0 gives yCenter 240 and yPos
			// 100 gives 140.
			yCenter = screenHeight - (yPos + screenHeight / 2);

			glFB = backingStore.GLFramebuffer;
			bgWidth = glFB.Width;
			bgHeight = glFB.Height;

			// Draw border underneath
			if (screenWidth > bgWidth || screenHeight > bgHeight) {
				// The border color shows wherever a smaller backing store leaves the screen
				// uncovered.
				gl.Ink = borderColor;
				gl.PushMatrix();
				gl.Translate(0, MenuBarHeight);
				gl.RectangleFill(0, 0, screenWidth - 1, screenHeight - 1);
				gl.PopMatrix();
			}

			if (snapped) {
				// Scale draw width and height
				if (bgWidth < screenWidth || bgHeight < screenHeight) {
					// Both axes take the smaller ratio to keep the aspect: 320 by 480 on a 640 by
					// 480 screen gives ratios 2 and 1 and stays 320 by 480, while 320 by 240
					// doubles to 640 by 480.
					double scaleX = (double)screenWidth / bgWidth;
					double scaleY = (double)screenHeight / bgHeight;
					if (scaleX < scaleY) {
						scaleY = scaleX;
					}
					else if (scaleX > scaleY) {
						scaleX = scaleY;
					}
					bgWidth = (int)(bgWidth * scaleX);
					bgHeight = (int)(bgHeight * scaleY);
				}
			}

			if (blitShader == null) {
				gl.BlitFramebuffer(glFB, gl.GLFramebuffer, xCenter, yCenter, bgWidth, bgHeight, true);
			}
			else {
				offX = 0;
				offY = 0;
				// Blending is off while the shader writes the frame and back on afterward.
				gl.Blend(false);
				gl.Put(blitShader, offX, offY, glFB.ColorTexture, bgWidth, bgHeight, true, false);
				gl.Blend(true);
				if (blitAlt) {
					// Immediately draw framebuffer to system framebuffer, overriding
					// any other rendering effects just made, such as a blitshader or
					// post-processing.
					gl.BlitFramebufferAlt(glFB, gl.GLFramebuffer, xCenter, yCenter, bgWidth, bgHeight);
				}
			}

			// Draw menu bar on top
			menu = appKit.MenuBar;
			// Drawn after the frame so the bar stays over it; this needs the process to be an
			// AppKit.
			menu.VRender(menu.LiquidClass, gl);

			// Draw title bar
			gl.DepthLink(thisId, 0);	// Enable transparent back drop
			gl.Ink = 0xFF000000;
			gl.Line(0, -1, screenWidth - 1, -1);
			if (!blitAlt) {
				gl.GhostRectangle(0, 0, screenWidth - 1, MenuBarHeight - 1);
			}

			// Preserve depth value in case timing exhaused and no clear screen to calibrate it
			if (!sandbox.IsCrashed && !sandbox.IsPaused) {
				depthValue = gl.DepthValue;
			}
			else {
				gl.DepthValue = depthValue;
			}

			// Must bind until end of sandbox's rendering
			BrivoZo.Sprockets.Graphics.Bind(gl.GLFramebuffer);
		}

		/// <summary>
		/// Takes the screen out of the compositor; the null checks let disposal go ahead without a
		/// sandbox or compositor.
		/// </summary>
		protected override void dispose() {
			sandbox?.Compositor?.RemoveScreen(this);
			base.dispose();
		}

		/// <summary>
		/// Frees the four objects the screen holds before the base shutdown.
		/// </summary>
		protected override void shutdown() {
			sandbox.ObjectPool.Free(backgroundImage);
			backgroundImage = null;
			sandbox.ObjectPool.Free(backgroundShader);
			backgroundShader = null;
			sandbox.ObjectPool.Free(backingStore);
			backingStore = null;
			sandbox.ObjectPool.Free(blitShader);
			blitShader = null;
			base.shutdown();
		}
	}
}
