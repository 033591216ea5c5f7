/*
 * A vertical scroll bar control that keeps a thumb span from top to bottom inside a range from min
 * to max, both in caller units, and draws it above a pair of up and down arrow buttons. Change and
 * SetPosition order and clamp the span, then recalcSize derives the unit and pixel conversion
 * factors from the control height, which Resize refreshes. A mouse press stores the pressed region
 * (1 up arrow, 2 down arrow, 3 thumb), and each interrupt call moves the span while it stays
 * pressed, clamps it, and echoes "vsbChanged" when top changes. Constructor must run before render
 * or interrupt, since it creates the thumb colour attribute.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Sprockets;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class VSB : Control
	{
		// display coordinates
		protected int top;		// top of thumb
		protected int bottom;	// bottom of thumb
		protected int min;
		protected int max;
		/// <summary>
		/// Thumb height in pixels, the span height times units2Pixels, rounded; render adds 15 to
		/// it.
		/// </summary>
		protected int size;

		// conversion units between units and pixels
		// to go:  pixels * pixels2Units = units    units * units2Pixels = pixels
		protected double units2Pixels;
		protected double pixels2Units;

		// clicking stuff
		protected int pressedRegion;	// 0 = not down;  1 = up down;  2 = down down;  3 = slider down
		protected int inc;		// increment of the up/down arrows

		// slider dragging stuff
		protected int clickedY;	// the pixel the mouse was down at;  assigned when slider is pushed down
		protected int clickedAt;	// the value of top when the slider was pushed down
		/// <summary>
		/// Last top sent with "vsbChanged", so ticks that leave the thumb where it was send
		/// nothing.
		/// </summary>
		protected int lastTop;

		// attributes
		protected Attribute aThumbColor;	// color of the slider

		public int Increment
		{
			get { return inc; }
		}
		public int Position
		{
			get { return top; }
		}
		public int EndPosition
		{
			get { return bottom; }
		}
		public int Min
		{
			get { return min; }
		}
		public int Max
		{
			get { return max; }
		}

		public VSB(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return String.Format("VSB ({0}-{1} maps to {2}-{3})", top, bottom, min, max);
		}

		public void Constructor(int width, int height, int top, int bottom, int min, int max)
		{
			// Runs before Change so that recalcSize reads the new Height.
			Constructor(width, height);
			Change(top, bottom, min, max);
			pressedRegion = 0;
			inc = 1;
			clickedY = 0;
			clickedAt = 0;
			lastTop = 0;
			aBorderColor.Assign(0xff000000);
			SetBorderColor(0xff000000, 0xffd77800, 0xffd77800);
			aBackgroundColor.Assign(0xF0404040);
			SetBackgroundColor(0xF0404040);
			// Freed again in shutdown.
			aThumbColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
			SubscribeEvent(aThumbColor, "attributeChanged");
			SetThumbColor(0xFFC0C0C0);
		}

		/// <summary>
		/// Shifts the span back inside the range while keeping its height, e.g. min 0, max 100,
		/// span 95..110 becomes 85..100; only one branch runs, so a span taller than the range
		/// still overshoots one end.
		/// </summary>
		private void calcThumb()
		{
			int height = bottom - top;

			if (top < min)
			{
				top = min;
				bottom = min + height;
			}
			else if (bottom > max)
			{
				top = max - height;
				bottom = max;
			}
		}

		private void recalcSize()
		{
			int range = max - min;

			int height = bottom - top;

			if (range == 0)
			{
				units2Pixels = 0;
				pixels2Units = 0;
			}
			else
			{
				// Height minus 50 pixels carries the whole range, e.g. Height 250 and range 100
				// give units2Pixels 2.0 and pixels2Units 0.5.
				units2Pixels = (Height - 50) / (double)range;
				pixels2Units = (double)range / (Height - 50);
			}

			// A zero range zeroes both factors, so the thumb gets no extra pixels and dragging
			// does not move it.
			size = (int)Math.Round(height * units2Pixels);
		}
	
		/// <summary>
		/// Swaps inverted pairs, clamps the same way calcThumb does, stores the values, then
		/// recomputes the pixel factors.
		/// </summary>
		public void Change(int top, int bottom, int min, int max)
		{

			// heights < 0 could happen if min and max are swapped!

			if (top > bottom)
				Util.Swap(ref top, ref bottom);

			if (min > max)
				Util.Swap(ref min, ref max);

			int height = bottom - top;

			if (top < min)
			{
				top = min;
				bottom = min + height;
			}
			else if (bottom > max)
			{
				top = max - height;
				bottom = max;
			}

			this.top = top;
			this.bottom = bottom;
			this.min = min;
			this.max = max;
			recalcSize();
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);
			recalcSize();
		}

		public void SetIncrement(int inc)
		{
			this.inc = inc;
		}

		public void SetPosition(int top)
		{
			// Keeps the current span height, e.g. span 10..30 moved to 50 becomes 50..70.
			Change(top, top + bottom - this.top, min, max);
		}

		public void SetThumbColor(uint color)
		{
			aThumbColor.Assign(color);
			SetAttribute("thumb-color", color);
			SetAttribute("hover:thumb-color", color);
			SetAttribute("active:thumb-color", color);
		}

		public void SetThumbColor(uint color, uint hoverColor, uint activeColor)
		{
			aThumbColor.Assign(color);
			SetAttribute("thumb-color", color);
			SetAttribute("hover:thumb-color", hoverColor);
			SetAttribute("active:thumb-color", activeColor);
		}

		// Methods concerning mouse activity

		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				// Drag origin: the pointer's y position and the value of top at the moment of the
				// press.
				clickedY = Input.MouseYPosition;
				clickedAt = top;

				// 1 = up button;  2 = down button;  3 = slider
				pressedRegion = region;

				EchoMessage("clicked", String.Format("{0}", top));
			}
			else
			{
				base.onMouseDown(from, to, region);
			}
		}

		public override void onMouseUp(Object from, Object to, int region)
		{
			if (to == this)
			{
				// Clearing the region stops interrupt from moving the span.
				pressedRegion = 0;
			}
			else
			{
				base.onMouseUp(from, to, region);
			}
		}

		protected override void prefresh()
		{
			base.prefresh();
			syncAttributes(aThumbColor, "thumb-color");
		}

		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			int hoverRegion = GetHoverRegion;

			switch (pressedRegion)
			{
				case 1:
					// An arrow steps inc units per interrupt call, not scaled by deltaTime, and
					// only while the pointer stays over the arrow that was pressed.
					if (hoverRegion == 1)
					{
						top -= inc;
						bottom -= inc;
					}
					break;
				case 2:
					if (hoverRegion == 2)
					{
						top += inc;
						bottom += inc;
					}
					break;
				case 3:
					int height = bottom - top;

					// Pointer travel since the press, converted to units and added to the old top,
					// e.g. 30 pixels down at 0.5 units per pixel adds 15.
					top = clickedAt + (int)Math.Round(
						(Input.MouseYPosition - clickedY) * pixels2Units);

					bottom = top + height;
					break;
			}

			if (pressedRegion != 0)
			{
				// Clamping after every kind of move keeps arrows and drags from leaving the range.
				calcThumb();
				if (top != lastTop)
				{
					EchoMessage("vsbChanged", top.ToString());
					lastTop = top;
				}
			}
		}

		protected override void render(Ortho gl)
		{
			base.render(gl);

			uint dark = 0xffb0b0b0;
			uint normal = 0xffd0d0d0;
			uint pushed = 0xfff0f0f0;

			int hoverRegion = GetHoverRegion;

			gl.Ink = (pressedRegion == 1) ? pushed : ((IsHoverOnly && hoverRegion == 1) ? normal : dark);
			gl.RectangleFill(x1, y2 - 32, x2, y2 - 17);
			gl.Ink = 0xffffffff;
			gl.Stamp(cx - 8, y2 - 32, sandbox.GetResourceImage("ArrowUp"), false);
			// Depth ids 1, 2 and 3 are the regions that onMouseDown stores in pressedRegion.
			gl.DepthLink(thisId, 1);
			gl.GhostRectangle(x1, y2 - 32, x2, y2 - 17);

			gl.Ink = (pressedRegion == 2) ? pushed : ((IsHoverOnly && hoverRegion == 2) ? normal : dark);
			gl.RectangleFill(x1, y2 - 15, x2, y2);
			gl.Ink = 0xffffffff;
			gl.Stamp(cx - 8, y2 - 15, sandbox.GetResourceImage("ArrowDown"), false);
			gl.DepthLink(thisId, 2);
			gl.GhostRectangle(x1, y2 - 15, x2, y2);

			// The thumb's y position is the offset of top from min, converted to pixels and
			// measured from y1.
			int thumbTop = y1 + (int)Math.Round((top - min) * units2Pixels);
			int thumbBottom = thumbTop + size + 15;

			gl.Ink = aThumbColor.CastToColor();
			gl.DepthLink(thisId, 3);
			gl.RectangleFill(x1, thumbTop, x2, thumbBottom);
		}

		protected override void shutdown()
		{
			// free attribute
			sandbox.ObjectPool.Free(aThumbColor);
			// Cleared after freeing, so this control keeps no reference to the released attribute.
			aThumbColor = null;

			// now free object
			base.shutdown();
		}
	}
}
