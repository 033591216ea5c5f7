/*
 * Draws one caption string inside the control's bounds, aligned on each axis by its own setting.
 * The shorter Constructor overloads pass their values to the four-argument one. That one picks a
 * default font, measures the caption for any size given as -1 and then calls the base Constructor.
 * render draws the base control first and then prints the caption over it in the foreground
 * colour. The alignment setters clear inSync after changing a setting.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class Label : Control
	{
		protected string caption;

		protected HorizontalAlignment textHorizontalAlignment;

		protected VerticalAlignment textVerticalAlignment;

		public string Caption
		{
			get { return caption; }
		}

		public Label(Sandbox sandbox, int id)
			: base(sandbox, id)
		{

		}

		public override string Inspect()
		{
			return "Label";
		}

		/// <summary>
		/// Passing -1 for both sizes makes the label fit its caption.
		/// </summary>
		public void Constructor(string caption, Font font = null)
		{
			Constructor(-1, -1, caption, font);
		}

		/// <summary>
		/// Uses an empty caption and the default font.
		/// </summary>
		public void Constructor(int width, int height)
		{
			Constructor(width, height, "", null);
		}

		/// <summary>
		/// A size of -1 is measured from the font: the caption's width, or the font's full height,
		/// each raised to 1 if it comes out 0. For example, an empty caption gives width 1.
		/// </summary>
		public void Constructor(int width, int height, string caption, Font font = null)
		{
			if (font == null)
			{
				font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			}

			if (width == -1)
			{
				width = font.GetWidth(caption);
				if (width == 0) width = 1;
			}

			if (height == -1)
			{
				height = font.GetFullHeight();
				if (height == 0) height = 1;
			}

			base.Constructor(width, height);

			SetFont(font);
			this.caption = caption;
			// A new caption starts centred on both axes.
			textHorizontalAlignment = HorizontalAlignment.Center;
			textVerticalAlignment = VerticalAlignment.Center;
		}

		public virtual void HAlignText(HorizontalAlignment horizontalAlignment)
		{
			textHorizontalAlignment = horizontalAlignment;
			inSync = false;
		}

		public void SetCaption(string caption)
		{
			this.caption = caption;
		}

		public virtual void VAlignText(VerticalAlignment verticalAlignment)
		{
			textVerticalAlignment = verticalAlignment;
			inSync = false;
		}

		protected override void render(Ortho gl)
		{
			base.render(gl);

			uint foreColor = aForegroundColor.CastToColor();
			gl.SetFont(fontCopy);

			int captionWidth = fontCopy.GetWidth(caption);
			int captionHeight = fontCopy.GetHeight();

			// y is the top of the text; when centred vertically it is placed so the text centres
			// on cy. For example, height 16 and cy 100 give y 92.
			int y = cy - captionHeight / 2;
			// Top puts the text one pixel below y1. Any value other than Top or Center puts its
			// bottom one pixel above y2, so y2 200 and height 16 give y 183.
			if (textVerticalAlignment == VerticalAlignment.Top)
				y = y1 + 1;
			else if (textVerticalAlignment != VerticalAlignment.Center)
				y = y2 - 1 - captionHeight;
			// Each case prints anchored Left/Top and works out the left edge itself: one pixel in
			// from x1, half the caption width left of cx, or the width plus one pixel in from x2.
			// For example, cx 100 and width 40 give 80. An alignment outside these three prints
			// nothing.
			switch (textHorizontalAlignment)
			{
				case HorizontalAlignment.Left:
					gl.Ink = foreColor;
					gl.Print(x1 + 1, y, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
					break;

				case HorizontalAlignment.Center:
					gl.Ink = foreColor;
					gl.Print(cx - captionWidth / 2, y, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
					break;

				case HorizontalAlignment.Right:
					gl.Ink = foreColor;
					gl.Print(x2 - 1 - captionWidth, y, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
					break;
			}
		}
		protected override void shutdown()
		{
			base.shutdown();
		}

	}
}
