/*
 * Exposes the GUI element classes to the script sandbox by registering native methods on classes
 * found in sandbox.ClassPool. Each bind method looks up its class, records its base class with
 * Extends, and then adds delegates with addMethod. In each delegate, args[0] holds the receiver
 * element and the script arguments follow in signature order. Numbers and booleans arrive as
 * one-element arrays, while strings, colours, fonts and images arrive as plain objects. Most
 * delegates only change element properties. The Form and View methods also attach new child
 * elements through sandbox.VM.AddElement.
 */
using System;
using System.Media;
using System.Drawing;
using LiquidCompiler;
using BrivoZo.Exec;
using System.Collections.Generic;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary
	{
		#region "ELEMENT"

		/// <summary>
		/// Binds the Control class. Every delegate here casts the receiver in args[0] to
		/// GraphicElement and reads or writes its properties.
		/// </summary>
		private void bindControl()
		{
			// Find looks the class up by its script name. Extends then records GraphicElement as
			// its base before any method is added.
			LiquidClass control = sandbox.ClassPool.Find("Control");
			sandbox.ClassPool.Extends(control, LiquidClass.GraphicElement);
			// Each addMethod call passes the class, the script-visible name, a parameter signature
			// string and the return class. The return class is LiquidClass.None for methods that
			// give nothing back, and the second LiquidClass argument is None in every call in this
			// file. A signature of "(int,int)" means the two values arrive in args[1] and args[2].
			addMethod(control, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				// Script ints arrive as one-element Int64 arrays, so [0] is the value. Floats come
				// as Single[], bools as Boolean[] and doubles as Double[].
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				g.Width = w;
				g.Height = h;

				// Returning null marks a method with no result. Value-returning methods instead
				// build a new Variable tagged with their LiquidClass.
				return null;
			});
			
			// Stores the two floats as given. No range check is made, so negative or large anchors
			// are kept unchanged.
			addMethod(control, "AnchorPoint", "(float,float)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Single x = ((Single[])args[1].Value)[0];
				Single y = ((Single[])args[2].Value)[0];

				g.AnchorPointX = x;
				g.AnchorPointY = y;

				return null;
			});
			addMethod(control, "ClearRegions", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				// Regions is nulled and RegionCount zeroed together, so the count never claims
				// entries the nulled array no longer holds.
				GraphicElement g = (GraphicElement)args[0].Value;

				g.Regions = null;
				g.RegionCount = 0;

				return null;
			});
			addMethod(control, "GetAnchorX", "()", LiquidClass.Float, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Single f = g.AnchorPointX;

				// The float goes back out in a one-element Single array, the same shape used for
				// incoming float arguments. GetAnchorY below does the same for Y.
				return new Variable(LiquidClass.Float, new Single[] { f });
			});
			addMethod(control, "GetAnchorY", "()", LiquidClass.Float, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Single f = g.AnchorPointY;

				return new Variable(LiquidClass.Float, new Single[] { f });
			});
			addMethod(control, "GetBitmap", "()", LiquidClass.Bitmap, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				LiquidBitmap bmp = g.Bitmap;

				// Both branches wrap the field in a Bitmap-typed Variable. An element without a
				// bitmap therefore reaches the script as a Variable whose value is null, not as a
				// null return. GetFont follows the same pattern.
				if (bmp == null)
					return new Variable(LiquidClass.Bitmap, null);

				return new Variable(LiquidClass.Bitmap, bmp);
			});
			addMethod(control, "GetFont", "()", LiquidClass.Font, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				LiquidFont f = g.Font;

				if (f == null)
					return new Variable(LiquidClass.Font, null);

				return new Variable(LiquidClass.Font, f);
			});
			addMethod(control, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 height = g.Height;

				// Height goes out unchanged as a one-element Int64 array. GetWidth does the same
				// for Width.
				return new Variable(LiquidClass.Int, new Int64[] { height });
			});
			addMethod(control, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 width = g.Width;

				return new Variable(LiquidClass.Int, new Int64[] { width });
			});
			// Horizontal alignment is written through SetFlag with mask 0b110 (bits 1 and 2).
			// VAlign uses 0b110000, and the Label text alignments use 0b11000000 and 0b1100000000,
			// so the four settings occupy separate bit pairs.
			addMethod(control, "HAlign", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 a = ((Int64[])args[1].Value)[0];

				// The script value is cast to Byte, which in the default unchecked context keeps
				// only its low eight bits. For example, 257 becomes 1 and -1 becomes 255.
				g.SetFlag(0b110, (Byte)a);

				return null;
			});
			addMethod(control, "HideBackground", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;

				// Dropping BackgroundBuffer alone would not redraw anything, so ReBuffer is raised
				// on the next line to have the element rebuild its buffers. HideBorder below does
				// the same for BorderBuffer.
				g.BackgroundBuffer = null;
				g.ReBuffer = true;

				return null;
			});
			addMethod(control, "HideBorder", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;

				g.BorderBuffer = null;
				g.ReBuffer = true;

				return null;
			});
			addMethod(control, "Region", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				Int64 w = ((Int64[])args[3].Value)[0];
				Int64 h = ((Int64[])args[4].Value)[0];

				// Each call hands one x, y, width, height rectangle to AddRegion. ClearRegions is
				// the counterpart that nulls Regions and zeroes RegionCount.
				g.AddRegion(x, y, w, h);

				return null;
			});
			addMethod(control, "Resize", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				// Resize goes through ResizeEvent rather than assigning Width and Height as the
				// constructor does, so the element's own size-change handling runs.
				g.ResizeEvent(w, h);

				return null;
			});
			addMethod(control, "SetBackgroundColor", "(color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				// Colours are unboxed straight from Value, not taken from an array as numbers are.
				System.Drawing.Color c = (Color)args[1].Value;

				g.SetBackgroundColor(c);
				
				return null;
			});
			// The one-colour and three-colour overloads share the script name and differ only in
			// their signature string. The three colours reach GraphicElement.SetBackgroundColor in
			// the order given. SetBorderColor and SetForegroundColor follow the same pair of
			// overloads.
			addMethod(control, "SetBackgroundColor", "(color,color,color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Color c = (Color)args[1].Value;
				Color s = (Color)args[2].Value;
				Color f = (Color)args[3].Value;

				g.SetBackgroundColor(c, s, f);

				return null;
			});
			addMethod(control, "SetBorderColor", "(color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Color c = (Color)args[1].Value;

				g.SetBorderColor(c);

				return null;
			});
			addMethod(control, "SetBorderColor", "(color,color,color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Color c = (Color)args[1].Value;
				Color s = (Color)args[2].Value;
				Color f = (Color)args[3].Value;

				g.SetBorderColor(c, s, f);

				return null;
			});
			addMethod(control, "SetFont", "(Font)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				LiquidFont f = (LiquidFont)args[1].Value;

				// Only Font is replaced. No buffer is rebuilt and ReBuffer is not raised here.
				g.Font = f;

				return null;
			});
			addMethod(control, "SetForegroundColor", "(color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Color c = (Color)args[1].Value;

				g.SetForegroundColor(c);

				return null;
			});
			addMethod(control, "SetForegroundColor", "(color,color,color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Color c = (Color)args[1].Value;
				Color s = (Color)args[2].Value;
				Color f = (Color)args[3].Value;

				g.SetForegroundColor(c, s, f);

				return null;
			});
			// Builds the four texture corners from one rectangle, in the order (x,y), (x+w,y),
			// (x+w,y+h), (x,y+h). For x=0.25, y=0.5, w=0.5 and h=0.25 the corners are (0.25,0.5),
			// (0.75,0.5), (0.75,0.75) and (0.25,0.75).
			addMethod(control, "SetTextureCoordinates", "(float,float,float,float)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Single x = ((Single[])args[1].Value)[0];
				Single y = ((Single[])args[2].Value)[0];
				Single w = ((Single[])args[3].Value)[0];
				Single h = ((Single[])args[4].Value)[0];

				g.TextureCoordinates[0, 0] = (Double)x;
				g.TextureCoordinates[0, 1] = (Double)y;
				// The sums x+w and y+h are computed in Single and only then widened to Double, so
				// they carry float rounding.
				g.TextureCoordinates[1, 0] = (Double)(x + w);
				g.TextureCoordinates[1, 1] = (Double)y;
				g.TextureCoordinates[2, 0] = (Double)(x + w);
				g.TextureCoordinates[2, 1] = (Double)(y + h);
				g.TextureCoordinates[3, 0] = (Double)x;
				g.TextureCoordinates[3, 1] = (Double)(y + h);

				return null;
			});
			addMethod(control, "ShowBackground", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;

				// Color equality compares name and state as well as ARGB, so only slots never set
				// (still Color.Empty) count as empty; an explicitly set transparent colour does
				// not. Only when all three slots are empty is the default scheme of three greys,
				// lightest first, applied.
				if (g.BackgroundColors[0] == Color.Empty && g.BackgroundColors[1] == Color.Empty && g.BackgroundColors[2] == Color.Empty)
					g.SetBackgroundColor(Color.FromArgb(0xC9, 0xC9, 0xC9), Color.FromArgb(0xBE, 0xBE, 0xBE), Color.FromArgb(0xB4, 0xB4, 0xB4));
				
				// ReBuffer is raised in either case, so the buffers are rebuilt even when the
				// existing colours are kept.
				g.ReBuffer = true;

				return null;
			});
			addMethod(control, "ShowBorder", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;

				// Runs the same emptiness test on BorderColors. The default border ramp runs from
				// a light grey to a much darker third colour.
				if (g.BorderColors[0] == Color.Empty && g.BorderColors[1] == Color.Empty && g.BorderColors[2] == Color.Empty)
					g.SetBorderColor(Color.FromArgb(0xDC, 0xDC, 0xDC), Color.FromArgb(0xBE, 0xBE, 0xBE), Color.FromArgb(0x50, 0x50, 0x50));

				g.ReBuffer = true;

				return null;
			});
			addMethod(control, "VAlign", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 a = ((Int64[])args[1].Value)[0];

				// VAlign uses mask 0b110000, bits 4 and 5, with the same Byte truncation as
				// HAlign.
				g.SetFlag(0b110000, (Byte)a);

				return null;
			});
		}
		/// <summary>
		/// Binds Label on top of Control. Its constructors set Text, render it into TextBuffer with
		/// DEFAULT_FORECOLOR, and store the colour and Font. SetCaption later re-renders with
		/// lab.Font, so the stored font decides how new captions look.
		/// </summary>
		private void bindLabel()
		{
			LiquidClass label = sandbox.ClassPool.Find("Label");
			sandbox.ClassPool.Extends(label, LiquidClass.Control);
			addMethod(label, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				LabelElement lab = (LabelElement)args[0].Value;
				String cap = (String)args[1].Value;

				lab.Text = cap;
				// TextImageBuffer renders the caption and ToArray gives a two-dimensional array.
				// Dimension 0 becomes Height and dimension 1 becomes Width below, so the label is
				// sized exactly to its rendered text.
				lab.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, Constants.DEFAULT_FONT)).ToArray();
				lab.ForegroundColors[0] = Constants.DEFAULT_FORECOLOR;
				lab.Font = Constants.DEFAULT_FONT;
				lab.Height = lab.TextBuffer.GetLength(0);
				lab.Width = lab.TextBuffer.GetLength(1);

				return null;
			});
			addMethod(label, "Constructor", "(string,Font)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				LabelElement lab = (LabelElement)args[0].Value;
				String cap = (String)args[1].Value;
				LiquidFont font = (LiquidFont)args[2].Value;

				lab.Text = cap;
				// Same steps as the one-argument constructor, except that the given font is used
				// both for rendering and as the stored Font.
				lab.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, font)).ToArray();
				lab.ForegroundColors[0] = Constants.DEFAULT_FORECOLOR;
				lab.Font = font;
				lab.Height = lab.TextBuffer.GetLength(0);
				lab.Width = lab.TextBuffer.GetLength(1);

				return null;
			});
			// This overload still renders the text but takes Width and Height from the two ints
			// instead of from TextBuffer, so the box can differ from the text size.
			addMethod(label, "Constructor", "(int,int,string,Font)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				LabelElement lab = (LabelElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;
				LiquidFont font = (LiquidFont)args[4].Value;

				lab.Text = cap;
				lab.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, font)).ToArray();
				lab.Width = x;
				lab.Height = y;
				lab.ForegroundColors[0] = Constants.DEFAULT_FORECOLOR;
				lab.Font = font;

				return null;
			});
			addMethod(label, "GetCaption", "()", LiquidClass.String, LiquidClass.None, delegate (List<Variable> args)
			{
				LabelElement lab = (LabelElement)args[0].Value;

				// Returns the stored Text directly as the Variable value; strings are not wrapped
				// in an array.
				return new Variable(LiquidClass.String, lab.Text);
			});
			addMethod(label, "HAlignText", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 a = ((Int64[])args[1].Value)[0];

				// Label text horizontal alignment uses mask 0b11000000, bits 6 and 7, separate
				// from the Control alignment bits.
				g.SetFlag(0b11000000, (Byte)a);

				return null;
			});
			addMethod(label, "SetCaption", "(string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				LabelElement lab = (LabelElement)args[0].Value;
				String cap = (String)args[1].Value;

				lab.Text = cap;
				// The caption is re-rendered with the label's own font, lab.Font.
				// Height and width are recomputed from the new bitmap, and ReBuffer is raised so
				// the change is drawn.
				lab.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, lab.Font)).ToArray();
				lab.Height = lab.TextBuffer.GetLength(0);
				lab.Width = lab.TextBuffer.GetLength(1);

				lab.ReBuffer = true;

				return null;
			});
			addMethod(label, "VAlignText", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				GraphicElement g = (GraphicElement)args[0].Value;
				Int64 a = ((Int64[])args[1].Value)[0];

				// Label text vertical alignment uses mask 0b1100000000, bits 8 and 9.
				g.SetFlag(0b1100000000, (Byte)a);

				return null;
			});
		}
		private void bindCheckbox()
		{
			LiquidClass checkbox = sandbox.ClassPool.Find("Checkbox");
			sandbox.ClassPool.Extends(checkbox, LiquidClass.Control);
			// The first two ints become Width and Height. The caption is stored only as Text;
			// unlike Label, no text buffer is rendered here.
			addMethod(checkbox, "Constructor", "(int,int,string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;

				cb.Width = x;
				cb.Height = y;
				cb.Text = cap;

				return null;
			});
			addMethod(checkbox, "Check", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;

				cb.Check();

				return null;
			});
			addMethod(checkbox, "GetCaption", "()", LiquidClass.String, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;

				return new Variable(LiquidClass.String, cb.Text);
			});
			addMethod(checkbox, "GetState", "()", LiquidClass.Bool, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;
				Boolean state = cb.IsChecked;

				// The checked state goes out as a one-element Boolean array.
				return new Variable(LiquidClass.Bool, new Boolean[] { state });
			});
			addMethod(checkbox, "SetCaption", "(string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;
				String cap = (String)args[1].Value;

				cb.Text = cap;

				return null;
			});
			addMethod(checkbox, "Toggle", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;

				// Toggle writes IsChecked directly instead of calling Check or UnCheck.
				cb.IsChecked = !cb.IsChecked;

				return null;
			});
			addMethod(checkbox, "Uncheck", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				CheckboxElement cb = (CheckboxElement)args[0].Value;

				cb.UnCheck();

				return null;
			});
		}
		private void bindRadioButton()
		{
			LiquidClass radiobutton = sandbox.ClassPool.Find("RadioButton");
			sandbox.ClassPool.Extends(radiobutton, LiquidClass.Control);
			// The two ints become Width and Height; no items are added here.
			addMethod(radiobutton, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];

				rb.Width = x;
				rb.Height = y;

				return null;
			});
			addMethod(radiobutton, "AddItem", "(string)", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				String text = (String)args[1].Value;

				// Returns whatever value RadioButtonElement.AddItem reports, widened to Int64 for
				// the script.
				return new Variable(LiquidClass.Int, new Int64[] { rb.AddItem(text) });
			});
			addMethod(radiobutton, "DeleteItem", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				Int64 n = ((Int64[])args[1].Value)[0];

				// Script Int64 indices are cast to Int32. In the default unchecked context, values
				// outside the Int32 range wrap here rather than fail; for example, 4294967296
				// becomes 0. GetItem, SetItem, SetLineGap and SetOption cast the same way.
				rb.DeleteItem((Int32)n);

				return null;
			});
			addMethod(radiobutton, "GetItem", "(int)", LiquidClass.String, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				Int64 idx = ((Int64[])args[1].Value)[0];

				return new Variable(LiquidClass.String, rb.GetItem((Int32)idx));
			});
			addMethod(radiobutton, "GetLineGap", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				// The "line gap" seen by scripts is the element's VerticalMargin, widened from
				// Int32 on the way out.
				Int32 gap = rb.VerticalMargin;

				return new Variable(LiquidClass.Int, new Int64[] { gap });
			});
			addMethod(radiobutton, "GetOption", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				// SelectedOption is read as Int32 and returned widened to Int64.
				Int32 opt = rb.SelectedOption;

				return new Variable(LiquidClass.Int, new Int64[] { opt });
			});
			addMethod(radiobutton, "SetItem", "(int,string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				Int64 idx = ((Int64[])args[1].Value)[0];
				String text = (String)args[2].Value;

				rb.SetItem((Int32)idx, text);

				return null;
			});
			addMethod(radiobutton, "SetLineGap", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				Int64 gap = ((Int64[])args[1].Value)[0];

				rb.VerticalMargin = (Int32)gap;

				return null;
			});
			addMethod(radiobutton, "SetOption", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				RadioButtonElement rb = (RadioButtonElement)args[0].Value;
				Int64 opt = ((Int64[])args[1].Value)[0];

				rb.SetOption((Int32)opt);

				return null;
			});
		}
		private void bindButton()
		{
			LiquidClass button = sandbox.ClassPool.Find("Button");
			sandbox.ClassPool.Extends(button, LiquidClass.Control);
			// The first two ints become Width and Height, and the string becomes Text. The caption
			// methods below touch only Text.
			addMethod(button, "Constructor", "(int,int,string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ButtonElement btn = (ButtonElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;

				btn.Width = x;
				btn.Height = y;
				btn.Text = cap;

				return null;
			});
			addMethod(button, "GetCaption", "()", LiquidClass.String, LiquidClass.None, delegate (List<Variable> args)
			{
				ButtonElement btn = (ButtonElement)args[0].Value;

				return new Variable(LiquidClass.String, btn.Text);
			});
			addMethod(button, "SetCaption", "(string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ButtonElement btn = (ButtonElement)args[0].Value;
				String cap = (String)args[1].Value;

				btn.Text = cap;

				return null;
			});
		}
		private void bindIcon()
		{
			LiquidClass icon = sandbox.ClassPool.Find("Icon");
			sandbox.ClassPool.Extends(icon, LiquidClass.Control);
			addMethod(icon, "Constructor", "(Image,string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				IconElement ico = (IconElement)args[0].Value;
				LiquidImage img = (LiquidImage)args[1].Value;
				String cap = (String)args[2].Value;

				// UpdateTexture is called on the image right after it is assigned, before its
				// Width and Height are used to size the icon.
				ico.Image = img;
				ico.Image.UpdateTexture();
				ico.Width = img.Width;
				ico.Height = img.Height;
				ico.Text = cap;
				// Each icon gets its own context menu, created disabled and holding the single
				// item "Remove".
				ico.ContextMenu = new ContextMenu();
				ico.ContextMenu.IsEnabled = false;
				ico.ContextMenu.AddItem("Remove");

				// Only the right-hand x values and bottom y values are set, in pixels taken from
				// the image size. Corner 0 and the remaining components keep whatever
				// TextureCoordinates already held. For a 32 by 24 image, corner 1 gets x=32,
				// corner 2 gets (32,24) and corner 3 gets y=24.
				ico.TextureCoordinates[1, 0] = (Double)img.Width;
				ico.TextureCoordinates[2, 0] = (Double)img.Width;
				ico.TextureCoordinates[2, 1] = (Double)img.Height;
				ico.TextureCoordinates[3, 1] = (Double)img.Height;

				return null;
			});
			addMethod(icon, "Draggable", "(bool)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				IconElement ico = (IconElement)args[0].Value;
				Boolean drg = ((Boolean[])args[1].Value)[0];

				// Draggable and Selectable each only store the given flag on the icon.
				ico.IsDraggable = drg;

				return null;
			});
			addMethod(icon, "GetCaption", "()", LiquidClass.String, LiquidClass.None, delegate (List<Variable> args)
			{
				IconElement ico = (IconElement)args[0].Value;

				return new Variable(LiquidClass.String, ico.Text);
			});
			addMethod(icon, "Selectable", "(bool)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				IconElement ico = (IconElement)args[0].Value;
				Boolean sel = ((Boolean[])args[1].Value)[0];

				ico.IsSelectable = sel;

				return null;
			});
			addMethod(icon, "SetCaption", "(string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				IconElement ico = (IconElement)args[0].Value;
				String cap = (String)args[1].Value;

				ico.Text = cap;

				return null;
			});
		}
		private void bindHSB()
		{
			LiquidClass hsb = sandbox.ClassPool.Find("HSB");
			sandbox.ClassPool.Extends(hsb, LiquidClass.Control);
			// Six ints are read, of which the script supplies position, increment, begin, end and
			// level in args[1] to args[5]. Each is cast to Int32. Unlike the VSB constructor, this
			// one leaves Left and Top as they were.
			addMethod(hsb, "Constructor", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Int64 pos = ((Int64[])args[1].Value)[0];
				Int64 inc = ((Int64[])args[2].Value)[0];
				Int64 beg = ((Int64[])args[3].Value)[0];
				Int64 end = ((Int64[])args[4].Value)[0];
				Int64 lvl = ((Int64[])args[5].Value)[0];

				hs.SbPosition = (Int32)pos;
				hs.SbIncrement = (Int32)inc;
				hs.SbBegin = (Int32)beg;
				hs.SbEnd = (Int32)end;
				hs.Level = (Int32)lvl;

				return null;
			});
			// Change updates increment, range and level but not SbPosition, so the current
			// position is kept across a range change.
			addMethod(hsb, "Change", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Int64 inc = ((Int64[])args[1].Value)[0];
				Int64 beg = ((Int64[])args[2].Value)[0];
				Int64 end = ((Int64[])args[3].Value)[0];
				Int64 lvl = ((Int64[])args[4].Value)[0];

				hs.SbIncrement = (Int32)inc;
				hs.SbBegin = (Int32)beg;
				hs.SbEnd = (Int32)end;
				hs.Level = (Int32)lvl;

				return null;
			});
			addMethod(hsb, "GetIncrement", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { hs.SbIncrement });
			});
			addMethod(hsb, "GetPosition", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { hs.SbPosition });
			});
			// Resize ignores its w and h arguments. It docks the bar along the bottom of the last
			// entry in sandbox.VM.WindowList, 16 pixels tall and as wide as that window. For a 640
			// by 480 window the result is Left 0, Top 464, Width 640, Height 16.
			addMethod(hsb, "Resize", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				// Without a VM there is no window to measure, and the call changes nothing.
				if (sandbox.VM != null)
				{
					// The lock serializes this read with other code that locks the same list. The
					// list needs at least one window; otherwise the index is -1 and the array
					// access throws.
					lock (sandbox.VM.WindowList) {
						LiquidWindow win = (LiquidWindow)sandbox.VM.WindowList[sandbox.VM.WindowList.GetLength(0) - 1].Value;
						hs.Height = 16;
						hs.Width = win.Width;
						hs.Left = 0;
						hs.Top = win.Height - 16;
					}
				}

				return null;
			});
			addMethod(hsb, "SetIncrement", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Int64 inc = ((Int64[])args[1].Value)[0];

				hs.SbIncrement = (Int32)inc;

				return null;
			});
			addMethod(hsb, "SetPosition", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Int64 pos = ((Int64[])args[1].Value)[0];

				hs.SbPosition = (Int32)pos;

				return null;
			});
			addMethod(hsb, "SetThumbColor", "(color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Color c = (Color)args[1].Value;

				// The one-colour overload replaces only ThumbColors[0], and slots 1 and 2 keep
				// their values.
				hs.ThumbColors[0] = c;

				return null;
			});
			addMethod(hsb, "SetThumbColor", "(color,color,color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				HSBElement hs = (HSBElement)args[0].Value;
				Color c = (Color)args[1].Value;
				Color s = (Color)args[2].Value;
				Color f = (Color)args[3].Value;

				// The three-colour overload fills all three thumb slots in the order given.
				hs.ThumbColors[0] = c;
				hs.ThumbColors[1] = s;
				hs.ThumbColors[2] = f;

				return null;
			});
		}
		private void bindVSB()
		{
			LiquidClass vsb = sandbox.ClassPool.Find("VSB");
			sandbox.ClassPool.Extends(vsb, LiquidClass.Control);
			// Reads the same five script values as the HSB constructor, but also places the bar at
			// Left 0, Top 0.
			addMethod(vsb, "Constructor", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Int64 pos = ((Int64[])args[1].Value)[0];
				Int64 inc = ((Int64[])args[2].Value)[0];
				Int64 beg = ((Int64[])args[3].Value)[0];
				Int64 end = ((Int64[])args[4].Value)[0];
				Int64 lvl = ((Int64[])args[5].Value)[0];

				vs.SbPosition = (Int32)pos;
				vs.SbIncrement = (Int32)inc;
				vs.SbBegin = (Int32)beg;
				vs.SbEnd = (Int32)end;
				vs.Level = (Int32)lvl;
				vs.Left = 0;
				vs.Top = 0;

				return null;
			});
			addMethod(vsb, "Change", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Int64 inc = ((Int64[])args[1].Value)[0];
				Int64 beg = ((Int64[])args[2].Value)[0];
				Int64 end = ((Int64[])args[3].Value)[0];
				Int64 lvl = ((Int64[])args[4].Value)[0];

				// As with HSB, Change leaves SbPosition untouched.
				vs.SbIncrement = (Int32)inc;
				vs.SbBegin = (Int32)beg;
				vs.SbEnd = (Int32)end;
				vs.Level = (Int32)lvl;

				return null;
			});
			addMethod(vsb, "GetIncrement", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { vs.SbIncrement });
			});
			addMethod(vsb, "GetPosition", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { vs.SbPosition });
			});
			// Resize ignores w and h and docks the bar to the right edge of the last window, 16
			// pixels wide and full height. For a 640 by 480 window the result is Left 624, Top 0,
			// Width 16, Height 480. It has the same null-VM and non-empty-list rules as
			// HSB.Resize.
			addMethod(vsb, "Resize", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				if (sandbox.VM != null)
				{
					lock (sandbox.VM.WindowList)
					{
						LiquidWindow win = (LiquidWindow)sandbox.VM.WindowList[sandbox.VM.WindowList.GetLength(0) - 1].Value;
						vs.Height = win.Height;
						vs.Width = 16;
						vs.Left = win.Width - 16;
						vs.Top = 0;
					}
				}

				return null;
			});
			addMethod(vsb, "SetIncrement", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Int64 inc = ((Int64[])args[1].Value)[0];

				vs.SbIncrement = (Int32)inc;

				return null;
			});
			addMethod(vsb, "SetPosition", "(int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Int64 pos = ((Int64[])args[1].Value)[0];

				vs.SbPosition = (Int32)pos;

				return null;
			});
			addMethod(vsb, "SetThumbColor", "(color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Color c = (Color)args[1].Value;

				// Only slot 0 changes; the other two thumb colours stay as they were.
				vs.ThumbColors[0] = c;

				return null;
			});
			addMethod(vsb, "SetThumbColor", "(color,color,color)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				VSBElement vs = (VSBElement)args[0].Value;
				Color c = (Color)args[1].Value;
				Color s = (Color)args[2].Value;
				Color f = (Color)args[3].Value;

				vs.ThumbColors[0] = c;
				vs.ThumbColors[1] = s;
				vs.ThumbColors[2] = f;

				return null;
			});
		}
		/// <summary>
		/// Binds View on top of Control. A view has its own size (Width, Height) and a document
		/// size (DocWidth, DocHeight), and the scrollbars built by ShowHSB and ShowVSB take their
		/// range from the document size.
		/// </summary>
		private void bindView()
		{
			LiquidClass view = sandbox.ClassPool.Find("View");
			sandbox.ClassPool.Extends(view, LiquidClass.Control);
			// The two-int constructor leaves DocWidth and DocHeight unassigned. The four-int
			// overload sets them as well.
			addMethod(view, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				v.Width = w;
				v.Height = h;

				return null;
			});
			addMethod(view, "Constructor", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];
				Int64 dw = ((Int64[])args[3].Value)[0];
				Int64 dh = ((Int64[])args[4].Value)[0];

				v.Width = w;
				v.Height = h;
				v.DocWidth = dw;
				v.DocHeight = dh;

				return null;
			});
			addMethod(view, "GetDocumentHeight", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { v.DocHeight });
			});
			addMethod(view, "GetDocumentWidth", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { v.DocWidth });
			});
			addMethod(view, "GetViewHeight", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				// The view size scripts see is the element's Height; GetViewWidth returns Width.
				return new Variable(LiquidClass.Int, new Int64[] { v.Height });
			});
			addMethod(view, "GetViewWidth", "()", LiquidClass.Int, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				return new Variable(LiquidClass.Int, new Int64[] { v.Width });
			});
			addMethod(view, "HideHSB", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				if (sandbox.VM != null)
				{
					HSBElement hsb = new HSBElement();
					hsb.Height = 16;
					hsb.Width = v.Width;
					hsb.Top = v.Height - 16;
					hsb.Left = 0;
					hsb.SbBegin = 0;
					hsb.SbEnd = v.DocWidth;
					hsb.SbIncrement = v.DocWidth / 8;
					hsb.RootElement = v;
					sandbox.VM.AddElement(v, hsb);
				}

				return null;
			});
			addMethod(view, "HideStatusBar", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				return null;
			});
			addMethod(view, "HideVSB", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				if (sandbox.VM != null)
				{
					VSBElement vsb = new VSBElement();
					vsb.Height = v.Height;
					vsb.Width = 16;
					vsb.Top = 0;
					vsb.Left = v.Width - 16;
					vsb.SbBegin = 0;
					vsb.SbEnd = v.DocHeight;
					vsb.SbIncrement = v.DocHeight / 8;
					vsb.RootElement = v;
					sandbox.VM.AddElement(v, vsb);
				}

				return null;
			});
			addMethod(view, "Offset", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];

				// x and y are forwarded unchanged to AddOffset.
				v.AddOffset(x, y);

				return null;
			});
			addMethod(view, "ResizeDocument", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;
				Int64 dw = ((Int64[])args[1].Value)[0];
				Int64 dh = ((Int64[])args[2].Value)[0];

				// Only the stored size changes. Scrollbars already built keep the SbEnd and
				// SbIncrement values copied into them when they were created.
				v.DocWidth = dw;
				v.DocHeight = dh;

				return null;
			});
			// Builds a new HSBElement docked along the bottom of the view: 16 tall, full view
			// width, Top = Height - 16. Its range runs from 0 to DocWidth with increment DocWidth
			// / 8 in integer division, so 1000 gives 125 and 7 gives 0. RootElement links it back
			// to the view, and AddElement attaches it as the view's child. Every call creates and
			// adds a further bar.
			addMethod(view, "ShowHSB", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				// With no VM, nothing is built or attached.
				if (sandbox.VM != null)
				{
					HSBElement hsb = new HSBElement();
					hsb.Height = 16;
					hsb.Width = v.Width;
					hsb.Top = v.Height - 16;
					hsb.Left = 0;
					hsb.SbBegin = 0;
					hsb.SbEnd = v.DocWidth;
					hsb.SbIncrement = v.DocWidth / 8;
					hsb.RootElement = v;
					sandbox.VM.AddElement(v, hsb);
				}

				return null;
			});
			addMethod(view, "ShowStatusBar", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				return null;
			});
			// Builds a VSBElement docked to the right edge: 16 wide, full view height, Left =
			// Width - 16, range 0 to DocHeight, increment DocHeight / 8. For a 400 by 300 view
			// with DocHeight 1200, this gives Left 384, Height 300, SbEnd 1200 and increment 150.
			addMethod(view, "ShowVSB", "()", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ViewElement v = (ViewElement)args[0].Value;

				if (sandbox.VM != null)
				{
					VSBElement vsb = new VSBElement();
					vsb.Height = v.Height;
					vsb.Width = 16;
					vsb.Top = 0;
					vsb.Left = v.Width - 16;
					vsb.SbBegin = 0;
					vsb.SbEnd = v.DocHeight;
					vsb.SbIncrement = v.DocHeight / 8;
					vsb.RootElement = v;
					sandbox.VM.AddElement(v, vsb);

				}

				return null;
			});
		}
		/// <summary>
		/// Binds Form on top of View, with WindowElement receivers. Each working Add method creates
		/// a child element, sizes it, attaches it to the window with sandbox.VM.AddElement, and
		/// returns it in a Variable so the script keeps a handle to it.
		/// </summary>
		private void bindForm()
		{
			LiquidClass form = sandbox.ClassPool.Find("Form");
			sandbox.ClassPool.Extends(form, LiquidClass.View);
			addMethod(form, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				win.Width = w;
				win.Height = h;

				return null;
			});
			// As with View, only this overload sets the document size.
			addMethod(form, "Constructor", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];
				Int64 dw = ((Int64[])args[3].Value)[0];
				Int64 dh = ((Int64[])args[4].Value)[0];

				win.Width = w;
				win.Height = h;
				win.DocWidth = dw;
				win.DocHeight = dh;

				return null;
			});
			addMethod(form, "AddButton", "(int,int,string)", LiquidClass.Button, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;

				ButtonElement btn = new ButtonElement();
				// The two ints become the button's Width and Height, not a position.
				btn.Width = x;
				btn.Height = y;
				btn.Text = cap;
				// Unlike the View scrollbar methods, nothing checks sandbox.VM for null here, so
				// these Add methods need a running VM.
				sandbox.VM.AddElement(win, btn);

				return new Variable(LiquidClass.Button, btn);
			});
			addMethod(form, "AddCheckbox", "(int,int,string)", LiquidClass.Checkbox, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;

				CheckboxElement cb = new CheckboxElement();
				cb.Width = x;
				cb.Height = y;
				cb.Text = cap;
				sandbox.VM.AddElement(win, cb);

				return new Variable(LiquidClass.Checkbox, cb);
			});
			addMethod(form, "AddHSB", "(int,int,int,int,int,int)", LiquidClass.HSB, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.Icon);
			});
			addMethod(form, "AddIcon", "(Image,string)", LiquidClass.Icon, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.Icon);
			});
			addMethod(form, "AddImageView", "(Image)", LiquidClass.ImageView, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.ImageView);
			});
			addMethod(form, "AddImageView", "(int,int,Image)", LiquidClass.ImageView, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.ImageView);
			});
			addMethod(form, "AddLabel", "(string)", LiquidClass.Label, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				String cap = (String)args[1].Value;

				LabelElement label = new LabelElement();
				// Sized from the rendered buffer, as in the Label constructor. This overload does
				// not assign Font or ForegroundColors on the new label.
				label.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, Constants.DEFAULT_FONT)).ToArray();
				label.Width = label.TextBuffer.GetLength(1);
				label.Height = label.TextBuffer.GetLength(0);
				label.Text = cap;
				sandbox.VM.AddElement(win, label);

				return new Variable(LiquidClass.Label, label);
			});
			addMethod(form, "AddLabel", "(string,Font)", LiquidClass.Label, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				String cap = (String)args[1].Value;
				LiquidFont font = (LiquidFont)args[2].Value;

				LabelElement label = new LabelElement();
				// Renders with the given font and also stores it as Font, so a later SetCaption on
				// this label uses the same font.
				label.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, font)).ToArray();
				label.Width = label.TextBuffer.GetLength(1);
				label.Height = label.TextBuffer.GetLength(0);
				label.Text = cap;
				label.Font = font;
				sandbox.VM.AddElement(win, label);

				return new Variable(LiquidClass.Label, label);
			});
			addMethod(form, "AddLabel", "(int,int,string,Font)", LiquidClass.Label, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 x = ((Int64[])args[1].Value)[0];
				Int64 y = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;
				LiquidFont font = (LiquidFont)args[4].Value;

				LabelElement label = new LabelElement();
				// The text is rendered, but Width and Height come from the two ints rather than
				// from the buffer.
				label.TextBuffer = (new TextImageBuffer(cap, Constants.DEFAULT_FORECOLOR, font)).ToArray();
				label.Text = cap;
				label.Width = x;
				label.Height = y;
				label.Font = font;
				sandbox.VM.AddElement(win, label);

				return new Variable(LiquidClass.Label, label);
			});
			addMethod(form, "AddListView", "(int,int)", LiquidClass.RadioButton, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				RadioButtonElement rb = new RadioButtonElement();
				rb.Width = w;
				rb.Height = h;
				sandbox.VM.AddElement(win, rb);
				
				return new Variable(LiquidClass.RadioButton, rb);
			});
			addMethod(form, "AddRadioButton", "(int,int)", LiquidClass.RadioButton, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];

				RadioButtonElement rb = new RadioButtonElement();
				rb.Width = w;
				rb.Height = h;
				sandbox.VM.AddElement(win, rb);
				
				return new Variable(LiquidClass.RadioButton, rb);
			});
			addMethod(form, "AddSprite", "(Image)", LiquidClass.Sprite, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.Sprite);
			});
			addMethod(form, "AddTextField", "(int,int,string)", LiquidClass.TextField, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];
				String cap = (String)args[3].Value;

				TextFieldElement tf = new TextFieldElement();
				tf.Width = w;
				tf.Height = h;
				tf.Text = cap;
				// The new text field starts with IsEnabled set to false.
				tf.IsEnabled = false;
				sandbox.VM.AddElement(win, tf);
				
				return new Variable(LiquidClass.TextField, tf);
			});
			addMethod(form, "AddVSB", "(int,int,int,int,int,int)", LiquidClass.VSB, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.Icon);
			});
			addMethod(form, "Get", "(string)", LiquidClass.Control, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				String id = (String)args[1].Value;
				
				// Whatever GetElementById returns becomes the method's result directly, with no
				// extra wrapping.
				return win.GetElementById(id);
			});
			addMethod(form, "Load", "(string)", LiquidClass.Bool, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.Bool, new Boolean[] { false });
			});
			addMethod(form, "Remove", "(string)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				String id = (String)args[1].Value;

				// The string overload removes by id, and the GraphicElement overload below removes
				// by reference; both go to DestroyElement.
				win.DestroyElement(id);
				
				return null;
			});
			addMethod(form, "Remove", "(GraphicElement)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				WindowElement win = (WindowElement)args[0].Value;
				GraphicElement element = (GraphicElement)args[1].Value;

				win.DestroyElement(element);
				
				return null;
			});
			addMethod(form, "Save", "(string)", LiquidClass.Bool, LiquidClass.None, delegate (List<Variable> args)
			{
				return new Variable(LiquidClass.Bool, new Boolean[] { false });
			});

		}

		/// <summary>
		/// The two divider classes only register their base class; no native methods are added to
		/// them.
		/// </summary>
		private void bindHorizontalDivider()
		{
			LiquidClass hdiv = sandbox.ClassPool.Find("HorizontalDivider");
			sandbox.ClassPool.Extends(hdiv, LiquidClass.GraphicElement);
		}
		private void bindVerticalDivider()
		{
			LiquidClass vdiv = sandbox.ClassPool.Find("VerticalDivider");
			sandbox.ClassPool.Extends(vdiv, LiquidClass.GraphicElement);
		}

		#endregion

		#region "IMAGE VIEWER"

		private void bindImageView()
		{
			LiquidClass element = sandbox.ClassPool.Find("ImageView");
			sandbox.ClassPool.Extends(element, LiquidClass.View);
			// The (Image) constructor sizes the view to the image, while the (int,int,Image)
			// overload keeps the explicit size.
			addMethod(element, "Constructor", "(Image)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				LiquidImage img = (LiquidImage)args[1].Value;

				// UpdateTexture runs before the image is stored or measured.
				img.UpdateTexture();

				imgView.Image = img;
				// The view takes the image's size; an 800 by 600 image gives an 800 by 600 view.
				// SetImage below resizes the same way each time the image changes.
				imgView.Width = imgView.Image.Width;
				imgView.Height = imgView.Image.Height;

				return null;
			});
			addMethod(element, "Constructor", "(int,int,Image)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				Int64 w = ((Int64[])args[1].Value)[0];
				Int64 h = ((Int64[])args[2].Value)[0];
				LiquidImage img = (LiquidImage)args[3].Value;

				img.UpdateTexture();

				imgView.Width = w;
				imgView.Height = h;
				imgView.Image = img;

				return null;
			});
			addMethod(element, "CanZoom", "(bool)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				Boolean zm = ((Boolean[])args[1].Value)[0];

				// CanZoom only stores the flag in Zoom; the zoom methods below set ZoomValue and
				// ZoomStatus separately.
				imgView.Zoom = zm;

				return null;
			});
			addMethod(element, "GetImage", "()", LiquidClass.Image, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;

				return new Variable(LiquidClass.Image, imgView.Image);
			});
			addMethod(element, "GetShader", "()", LiquidClass.Shader, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;

				// The shader lives on the image, not on the view. GetShader and SetShader read and
				// write imgView.Image.Shader, so an image must have been set first.
				return new Variable(LiquidClass.Shader, imgView.Image.Shader);
			});
			addMethod(element, "SetImage", "(Image)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				LiquidImage img = (LiquidImage)args[1].Value;

				img.UpdateTexture();

				imgView.Image = img;
				imgView.Width = imgView.Image.Width;
				imgView.Height = imgView.Image.Height;

				return null;
			});
			addMethod(element, "SetShader", "(Shader)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				LiquidShader shader = (LiquidShader)args[1].Value;

				imgView.Image.Shader = shader;

				return null;
			});
			// ZoomIn and ZoomOut store their value in the same ZoomValue field. Only ZoomStatus
			// tells the direction: 1 for in, -1 for out.
			addMethod(element, "ZoomIn", "(double)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				Double val = ((Double[])args[1].Value)[0];

				imgView.ZoomValue = val;
				imgView.ZoomStatus = 1;

				return null;
			});
			addMethod(element, "ZoomOut", "(double)", LiquidClass.None, LiquidClass.None, delegate (List<Variable> args)
			{
				ImageViewElement imgView = (ImageViewElement)args[0].Value;
				Double val = ((Double[])args[1].Value)[0];

				imgView.ZoomValue = val;
				imgView.ZoomStatus = -1;
				
				return null;
			});
		}

		#endregion
	}
}
