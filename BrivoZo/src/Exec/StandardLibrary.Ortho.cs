/*
 * Binds the script class Ortho, a 2D drawing surface whose methods forward to RenderHelper or to
 * s.context. Almost every method follows one pattern: unpack the receiver from data[0] and typed
 * arguments from later slots, call WaitUnlock on the shared context, do the work, then call
 * SignalUnlock(false). Some state lives on the Ortho object itself: Ink, Font and TileSet are set
 * by Ink, SetFont and SetTileSet and read back by the getters, and Print, Tile and Tiles pass Font
 * or TileSet to RenderHelper at call time. GetFont, GetInk and GetTileSet are the only methods
 * that skip the lock.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
	
		// Ortho
		private void bindOrtho() {
			LiquidClass lc;
		
			lc = sandbox.ClassPool.Find("Ortho");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
			// The eight ints arrive as four x,y pairs and are passed to RenderHelper.bezier_curve
			// in the same order.
			addMethod(lc, "BezierCurve", "(int,int,int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x0 = (int)data[1];
				var y0 = (int)data[2];
				var x1 = (int)data[3];
				var y1 = (int)data[4];
				var x2 = (int)data[5];
				var y2 = (int)data[6];
				var x3 = (int)data[7];
				var y3 = (int)data[8];
			
				s.context.WaitUnlock();
				RenderHelper.bezier_curve(s.context, 
					x0, y0, x1, y1, x2, y2, x3, y3);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Blend", "(bool)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var b = (bool)data[1];
				
				s.context.WaitUnlock();
				// The flag maps straight onto the context: true calls Enable(ContextCap.Blend) and
				// false calls Disable, and nothing else changes.
				if(b)
					s.context.Enable(ContextCap.Blend);
				else
					s.context.Disable(ContextCap.Blend);
				s.context.SignalUnlock(false);
			});
			
			addMethod(lc, "BlendFunc", "(int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				int sourceFactor, destinationFactor;
				// A null argument falls back to a default, source One and destination
				// OneMinusSrcAlpha, so BlendFunc(null, null) sets the One, OneMinusSrcAlpha pair
				// used for premultiplied alpha.
				if(data[1] == null) sourceFactor = (int)BlendingFactor.One;
				else sourceFactor = (int)data[1];
				if(data[2] == null) destinationFactor = (int)BlendingFactor.OneMinusSrcAlpha;
				else destinationFactor = (int)data[2];
				
				s.context.WaitUnlock();
				// The ints are cast to OpenTK's BlendingFactorSrc and BlendingFactorDest without
				// validation, so scripts must pass the numeric GL enum values.
				s.context.BlendFunc((OpenTK.Graphics.OpenGL.BlendingFactorSrc)sourceFactor, (OpenTK.Graphics.OpenGL.BlendingFactorDest)destinationFactor);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Circle", "(int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var r = (int)data[3];
				
				s.context.WaitUnlock();
				// c_x and c_y are the centre and r the single radius; CircleFill below takes the
				// same three values and calls circle_fill instead.
				RenderHelper.circle(s.context, c_x, c_y, r);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "CircleFill", "(int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var r = (int)data[3];
				
				s.context.WaitUnlock();
				RenderHelper.circle_fill(s.context, c_x, c_y, r);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Ellipse", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var xRadius = (int)data[3];
				var yRadius = (int)data[4];
				
				s.context.WaitUnlock();
				// Separate horizontal and vertical radii are passed; EllipseFill below has the
				// same argument layout.
				RenderHelper.ellipse(s.context, c_x, c_y, xRadius, yRadius);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "EllipseFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var xRadius = (int)data[3];
				var yRadius = (int)data[4];
				
				s.context.WaitUnlock();
				RenderHelper.ellipse_fill(s.context, c_x, c_y, xRadius, yRadius);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "GetFont", "()", LiquidClass.Font, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				// These getters read the Ortho's own fields without calling into the context, and
				// return the stored objects directly rather than wrapping them as GetHeight does
				// with LInt.
				return s.Font;
			});
		
			addMethod(lc, "GetInk", "()", LiquidClass.Color, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				return s.Ink;
			});
		
			addMethod(lc, "GetTileSet", "()", LiquidClass.TileSet, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				return s.TileSet;
			});
		
			addMethod(lc, "Ink", "(color)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				// The ink is stored on the Ortho before the lock is taken, and no call sits
				// between the WaitUnlock and SignalUnlock that follow.
				s.Ink = (LColor)data[1];
				
				s.context.WaitUnlock();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Line", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.context.WaitUnlock();
				RenderHelper.line(s.context, x1, y1, x2, y2);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "LineWidth", "(float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var w = (float)data[1];
				
				s.context.WaitUnlock();
				// The width goes straight to the context as a float; PointSize below does the same
				// for points.
				s.context.LineWidth(w);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "LoadIdentity", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				s.context.WaitUnlock();
				// LoadIdentity and Reset below make the same context call, so either resets the
				// current matrix.
				s.context.LoadIdentity();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Plot", "(int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				int x0 = (int)data[1];
				int y0 = (int)data[2];
			
				s.context.WaitUnlock();
				RenderHelper.plot(s.context, x0, y0);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "PointSize", "(float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var w = (float)data[1];
				
				s.context.WaitUnlock();
				s.context.PointSize(w);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "PopMatrix", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				s.context.WaitUnlock();
				// PopMatrix restores what PushMatrix saved, so a script should pair each
				// PushMatrix with a PopMatrix around its Translate, Rotate or Scale calls.
				s.context.PopMatrix();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Print", "(int,int,string)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var text = (string)data[3];
			
				s.context.WaitUnlock();
				// Uses the font last set through SetFont; the text is drawn with s.Font as it is
				// at the moment of the call.
				RenderHelper.print(s.context, s.Font, x, y, text);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Print", "(int,int,string,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var text = (string)data[3];
				var hAlign = (int)data[4];
				var vAlign = (int)data[5];
			
				s.context.WaitUnlock();
				// hAlign and vAlign are passed as raw ints to the seven-argument
				// RenderHelper.print; the three-argument Print calls the overload without them.
				RenderHelper.print(s.context, s.Font, x, y, text, hAlign, vAlign);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "PushMatrix", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				s.context.WaitUnlock();
				s.context.PushMatrix();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Rectangle", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.context.WaitUnlock();
				// The four ints are forwarded in script order; RectangleFill below takes the same
				// layout and calls rect_fill.
				RenderHelper.rect(s.context, x1, y1, x2, y2);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "RectangleFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.context.WaitUnlock();
				RenderHelper.rect_fill(s.context, x1, y1, x2, y2);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Region", "(int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var region = (int)data[1];
			
				s.context.WaitUnlock();
				// The one-int form hands only the region number to RenderHelper.source; the
				// five-int overload below also passes four coordinates after it.
				RenderHelper.source(s.context, region);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Region", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var region = (int)data[1];
				var x1 = (int)data[2];
				var y1 = (int)data[3];
				var x2 = (int)data[4];
				var y2 = (int)data[5];
			
				s.context.WaitUnlock();
				RenderHelper.source(s.context, region, x1, y1, x2, y2);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Reset", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				s.context.WaitUnlock();
				s.context.LoadIdentity();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Rotate", "(double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var angle = (double)data[1];
				
				s.context.WaitUnlock();
				// The angle is narrowed to float and applied about the z axis (0,0,1), so drawing
				// turns within the 2D plane.
				s.context.Rotate((float)angle, 0, 0, 1);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "RoundedRectangle", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
				var radius = (int)data[5];
			
				s.context.WaitUnlock();
				// radius comes after the four coordinates; RoundedRectangleFill uses the same
				// order and calls rect_rounded_fill.
				RenderHelper.rect_rounded(s.context, x1, y1, x2, y2, radius);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "RoundedRectangleFill", "(int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
				var radius = (int)data[5];
			
				s.context.WaitUnlock();
				RenderHelper.rect_rounded_fill(s.context, x1, y1, x2, y2, radius);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Scale", "(double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var factor = (double)data[1];
				
				s.context.WaitUnlock();
				// One factor scales x, y and z alike, so Scale(2) doubles all three axes.
				s.context.Scale((float)factor, (float)factor, (float)factor);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Scale", "(double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (double)data[1];
				var y = (double)data[2];
				
				s.context.WaitUnlock();
				// The two-value overload scales x and y separately and keeps z at 1, so Scale(2,
				// 0.5) doubles width and halves height.
				s.context.Scale((float)x, (float)y, 1);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Scissor", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.context.WaitUnlock();
				// The four ints go to RenderHelper.scissor inside the lock, in the same order as
				// Rectangle.
				RenderHelper.scissor(s.context, x1, y1, x2, y2);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "SetFont", "(Font)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var f = (Font)data[1];
				// SetFont goes through s.SetFont rather than assigning a field as Ink does, and
				// like Ink it runs before the lock is taken.
				s.SetFont(f);
				
				s.context.WaitUnlock();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "SetTileSet", "(TileSet)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var t = (TileSet)data[1];
				// As with SetFont, the tile set is stored before the empty WaitUnlock/SignalUnlock
				// pair.
				s.SetTileSet(t);
				
				s.context.WaitUnlock();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Stamp", "(int,int,Image)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var image = (Image)data[3];
			
				s.context.WaitUnlock();
				// The Image object is passed as given to RenderHelper.stamp at (x, y).
				RenderHelper.stamp(s.context, x, y, image);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Tile", "(int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var tile = (int)data[3];
			
				s.context.WaitUnlock();
				// Tile and Tiles read s.TileSet when called, so SetTileSet must come first.
				RenderHelper.tile(s.context, s.TileSet, x, y, tile);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Tiles", "(int,int,string)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var text = (string)data[3];
			
				s.context.WaitUnlock();
				// Like Tile, this passes the current s.TileSet, here with the whole text string.
				RenderHelper.tiles(s.context, s.TileSet, x, y, text);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Translate", "(int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				
				s.context.WaitUnlock();
				// Translate takes ints and passes 0 for z, so it shifts drawing only within the
				// plane.
				s.context.Translate(x, y, 0);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Triangle", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
				var x3 = (int)data[5];
				var y3 = (int)data[6];
			
				s.context.WaitUnlock();
				// The three vertices are forwarded in script order; TriangleFill below takes the
				// same six values and calls tri_fill.
				RenderHelper.tri(s.context, x1, y1, x2, y2, x3, y3);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "TriangleFill", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Ortho)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
				var x3 = (int)data[5];
				var y3 = (int)data[6];
			
				s.context.WaitUnlock();
				RenderHelper.tri_fill(s.context, x1, y1, x2, y2, x3, y3);
				s.context.SignalUnlock(false);
			});
		
		} // finished binding Ortho
		
	}
}
