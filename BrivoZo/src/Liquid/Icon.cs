/*
 * Draws a selectable, optionally draggable icon: a pooled copy of an image with a caption beneath
 * it. Mouse-down on the icon starts a drag by recording the control position and the pointer, and
 * each interrupt tick then moves the control by the pointer's offset until mouse-up. Mouse events
 * are echoed as drag, drop, clicked and doubleClicked messages. Each render first runs prefresh,
 * which picks the border and a translucent background from the focus and hover state.
 * Constructor(Image, string) sets things up, and shutdown returns the image copy to the pool.
 */
using System;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {
public class Icon : Control {
	protected Image image;
	protected string caption;

	protected float imageScaleX;
	protected float imageScaleY;

	/// <summary>
	/// Value used for the red, green and blue channels of the highlight background; only the alpha
	/// changes between states.
	/// </summary>
	private byte ICON_HIGHLIGHT = 0xff;

	protected bool draggable;
	public bool Draggable { get { return draggable; } set { draggable = value; } }

	protected bool selectable;
	public bool Selectable { get { return selectable; } set { selectable = value; } }

	protected bool moving;
	protected int dragStartX;
	protected int dragStartY;
	protected int clickedX;
	protected int clickedY;

	public Icon(Exec.Sandbox sandbox, int id) : base(sandbox, id) {
	}

	public override string Inspect() {
		return "Icon";
	}

	public void Constructor(Image image, string caption) {
		// Keeps a pool copy, which shutdown frees; the size below is read from the passed image.
		this.image = sandbox.ObjectPool.Copy(image) as Image;

		int w = image.Width;
		int h = image.Height;

		imageScaleX = 1;
		imageScaleY = 1;

		draggable = false;
		selectable = true;

		// Adds 16 to the image width and 32 to its height, leaving room for the caption; a 48x48
		// image gives a 64x80 control.
		Constructor(w + 16, h + 16 + 16);

		acceptDoubleClick = true;

		Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
		SetFont(font);
		this.caption = caption;

		SetForegroundColor(uint.MaxValue);
	}

	public string Caption { get { return caption; } }

	public void SetCaption(string caption) {
		this.caption = caption;
	}

	public override void onMouseDown(Object from, Object to, int region) {
		if (to == this && draggable) {
			moving = true;
			// The drag start position and the pointer are saved together, so interrupt can add the
			// pointer's later offset to the start position.
			dragStartX = GetAttribute("x-position").CastToInt();
			dragStartY = GetAttribute("y-position").CastToInt();
			clickedX = Input.MouseXPosition;
			clickedY = Input.MouseYPosition;
			EchoMessage("drag", "");
		}
	}

	public override void onMouseUp(Object from, Object to, int region) {
		if (to == this && draggable) {
			moving = false;
			EchoMessage("drop", "");
		}
	}

	public override void onClicked(Object from, Object to, int region) {
		if (to == this) {
			EchoMessage("clicked", "");
		}
	}

	public override void onDoubleClicked(Object from, Object to, int region) {
		if (to == this) {
			EchoMessage("doubleClicked", "");
		}
	}
	
	protected override void prefresh() {
		// A non-selectable icon keeps whatever border and background colours were set on it.
		if (selectable) {
			if (HasFocus) {
				if (IsHoverOnly) {
					SetBorderColor(0xFF000000u);
					SetBackgroundColor(Color.Cast(ICON_HIGHLIGHT, ICON_HIGHLIGHT, ICON_HIGHLIGHT, 0.5f));	
				} else {
					SetBorderColor(0xFF000000u);
					SetBackgroundColor(Color.Cast(ICON_HIGHLIGHT, ICON_HIGHLIGHT, ICON_HIGHLIGHT, 0.333f));
				}
			} else if (IsHoverOnly) {
					SetBorderColor(0xFF000000u);
					SetBackgroundColor(Color.Cast(ICON_HIGHLIGHT, ICON_HIGHLIGHT, ICON_HIGHLIGHT, 0.15f));	
			} else {
				SetBorderColor(0u);
				SetBackgroundColor(0u);
			}
		}
		base.prefresh();
	}

	protected override void interrupt(int deltaTime) {
		base.interrupt(deltaTime);
		if (moving) {
			int dX = Input.MouseXPosition-clickedX;
			int dY = Input.MouseYPosition-clickedY;
			// Example: with the control starting at x 100 and clicked at x 40, a pointer at x 55
			// moves the control to x 115.
			Move(dragStartX+dX, dragStartY+dY);
		}
	}

	protected override void render(Ortho gl) {
		prefresh();

		uint BG = aBackgroundColor.CastToColor();
		uint BD = aBorderColor.CastToColor();
		uint FG = aForegroundColor.CastToColor();

		// Shifts drawing by the anchor; a width of 64 with anchorX 0.5 gives an ox of -32.
		int ox = -(int)(width * anchorX);
		int oy = -(int)(height * anchorY);

		gl.PushMatrix();
		gl.Translate(ox, oy);

		gl.Ink = BD;
		gl.Rectangle(x1 - 1, y1 - 1, x2 + 1, y2 + 1);	

		gl.ClipBegin(x1, y1, x2, y2, BG, thisId, 0);

		if (image != null) {
			gl.PushMatrix();
			// Places the image origin 12 pixels above the centre, leaving the lower area for the
			// caption.
			gl.Translate(cx, cy-12);
			gl.Scale(imageScaleX, imageScaleY);
			gl.Ink = uint.MaxValue;
			gl.Stamp(0, 0, image, true);
			gl.PopMatrix();
		}	

		int captionWidth = fontCopy.GetWidth(caption);
		int captionHeight = fontCopy.GetHeight();

		uint shadowColor = Color.Darken(FG, 0.8f);	
		gl.SetFont(fontCopy);

		gl.Ink = shadowColor;
		// The darkened copy is offset by one pixel down and right, so the caption drawn next
		// appears to have a shadow.
		gl.Print(cx - captionWidth / 2+1, y2 - 24 + captionHeight / 2 + 1, caption, HorizontalAlignment.Left, VerticalAlignment.Top);	
		gl.Ink = FG;
		gl.Print(cx - captionWidth / 2, y2 - 24 + captionHeight / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);	
	}

	protected override void shutdown() {
		sandbox.ObjectPool.Free(image);
		image = null;

		base.shutdown();
	}

}
}
