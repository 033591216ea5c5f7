/*
 * Registers the script-facing DisplayList class and its methods in the sandbox class pool. Each
 * drawing method unpacks its arguments from data, where data[0] is the receiver. Instead of
 * drawing, it hands the list a closure through AddCommand, and that closure calls the matching
 * RenderHelper routine when the list runs. The closures keep the argument values but read
 * s.context, s.Font and s.TileSet only when they run. Only SetFont and SetTileSet take the context
 * lock; the constructor and the queueing methods do not.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
		// DisplayList
		private void bindDisplayList() {
			LiquidClass lc;
		
			// Binds DisplayList. Drawing calls go through AddCommand, which records them, and draw
			// nothing now; the list draws from DrawList.
			lc = sandbox.ClassPool.Find("DisplayList");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
		
			// s.Constructor runs before the first AddCommand call, and neither step takes the
			// context lock.
			addMethod(lc, "Constructor", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				// Every list starts with a mipmap generation on the bound 2D texture, run as its
				// first command.
				s.Constructor();
				s.AddCommand(() => {
					GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
				});
			});
		
			// The eight script ints map to data[1] through data[8]. For example,
			// BezierCurve(0,0,10,20,30,20,40,0) gives x0=0, y0=0, x1=10, y1=20, x2=30, y2=20,
			// x3=40, y3=0, in that order, to RenderHelper.bezier_curve.
			addMethod(lc, "BezierCurve", "(int,int,int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x0 = (int)data[1];
				var y0 = (int)data[2];
				var x1 = (int)data[3];
				var y1 = (int)data[4];
				var x2 = (int)data[5];
				var y2 = (int)data[6];
				var x3 = (int)data[7];
				// Coordinates are captured into locals, so later changes in the script do not
				// alter the queued command.
				var y3 = (int)data[8];
			
				// Nothing is drawn by this call. RenderHelper.bezier_curve runs only when the list
				// runs the closure, and any exception it throws surfaces then.
				s.AddCommand(() => {
					// s.context is looked up when the command runs, so the closure uses whatever
					// context the list holds at that time.
					RenderHelper.bezier_curve(s.context, 
						x0, y0, x1, y1, x2, y2, x3, y3);
				});
			});
		
			// Circle reads the centre (c_x, c_y) from data[1] and data[2] and the radius r from
			// data[3]. CircleFill below takes the same three values.
			addMethod(lc, "Circle", "(int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var r = (int)data[3];
				
				s.AddCommand(() => {
					RenderHelper.circle(s.context, c_x, c_y, r);
				});
			});
		
			addMethod(lc, "CircleFill", "(int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var r = (int)data[3];
				
				s.AddCommand(() => {
					RenderHelper.circle_fill(s.context, c_x, c_y, r);
				});
			});
		
			addMethod(lc, "Clear", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				
				// Clear, Compile and Draw act on the list right away, not through the queue.
				s.Clear();
			});
		
			addMethod(lc, "Compile", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				
				s.Compile();
			});
		
			addMethod(lc, "DrawList", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				
				s.DrawList();
			});
		
			addMethod(lc, "Ellipse", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var xRadius = (int)data[3];
				var yRadius = (int)data[4];
				
				s.AddCommand(() => {
					RenderHelper.ellipse(s.context, c_x, c_y, xRadius, yRadius);
				});
			});
		
			addMethod(lc, "EllipseFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var c_x = (int)data[1];
				var c_y = (int)data[2];
				var xRadius = (int)data[3];
				var yRadius = (int)data[4];
				
				s.AddCommand(() => {
					RenderHelper.ellipse_fill(s.context, c_x, c_y, xRadius, yRadius);
				});
			});
		
			addMethod(lc, "Ink", "(color)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var c = (LColor)data[1];
				s.AddCommand(() => {
					// Unlike Ortho.Ink, this queues a colour change on the context, so it takes
					// effect in order with the other commands.
					s.context.Color(c);
				});
			});
		
			// Line passes both endpoints, (x1, y1) and (x2, y2), unchanged to RenderHelper.line
			// when the command runs.
			addMethod(lc, "Line", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.AddCommand(() => {
					RenderHelper.line(s.context, x1, y1, x2, y2);
				});
			});
		
			addMethod(lc, "Plot", "(int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				int x0 = (int)data[1];
				int y0 = (int)data[2];
			
				s.AddCommand(() => {
					RenderHelper.plot(s.context, x0, y0);
				});
			});
		
			// The captured text is a .NET string and so is immutable, so the queued Print draws
			// the text exactly as passed, even if the script later builds a new string.
			addMethod(lc, "Print", "(int,int,string)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var text = (string)data[3];
			
				s.AddCommand(() => {
					// s.Font is read when the command runs.
					RenderHelper.print(s.context, s.Font, x, y, text);
				});
			});
		
			// hAlign and vAlign are captured as plain ints with no range check here; their meaning
			// is left to RenderHelper.print.
			addMethod(lc, "Print", "(int,int,string,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var text = (string)data[3];
				var hAlign = (int)data[4];
				var vAlign = (int)data[5];
			
				s.AddCommand(() => {
					RenderHelper.print(s.context, s.Font, x, y, text, hAlign, vAlign);
				});
			});
		
			addMethod(lc, "Rectangle", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.AddCommand(() => {
					RenderHelper.rect(s.context, x1, y1, x2, y2);
				});
			});
		
			addMethod(lc, "RectangleFill", "(int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
			
				s.AddCommand(() => {
					RenderHelper.rect_fill(s.context, x1, y1, x2, y2);
				});
			});
		
			// Example: Print, Print, SetFont(b), DrawList draws both Print texts with font b,
			// because neither closure holds a font of its own.
			addMethod(lc, "SetFont", "(Font)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var f = (Font)data[1];
				// Font and tileset changes are not queued; they are set at once under the lock, so
				// they affect queued commands that run after them.
				s.context.WaitUnlock();
				s.SetFont(f);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "SetTileSet", "(TileSet)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var t = (TileSet)data[1];
				s.context.WaitUnlock();
				s.SetTileSet(t);
				s.context.SignalUnlock(false);
			});
		
			// The image is not drawn or checked here; it is only used when the closure calls
			// RenderHelper.stamp.
			addMethod(lc, "Stamp", "(int,int,Image)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var image = (Image)data[3];
			
				s.AddCommand(() => {
					RenderHelper.stamp(s.context, x, y, image);
				});
			});
		
			// Tile reads x, y and the tile index from data[1] to data[3], and the index is passed
			// on unchecked.
			addMethod(lc, "Tile", "(int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var tile = (int)data[3];
			
				s.AddCommand(() => {
					// s.TileSet is read when the command runs, like s.Font in Print.
					RenderHelper.tile(s.context, s.TileSet, x, y, tile);
				});
			});
		
			addMethod(lc, "Tiles", "(int,int,string)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x = (int)data[1];
				var y = (int)data[2];
				var text = (string)data[3];
			
				s.AddCommand(() => {
					RenderHelper.tiles(s.context, s.TileSet, x, y, text);
				});
			});
		
			// Triangle takes three corner points from data[1] to data[6]. TriangleFill below reads
			// the same six ints and differs only in calling tri_fill.
			addMethod(lc, "Triangle", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
				var x3 = (int)data[5];
				var y3 = (int)data[6];
			
				s.AddCommand(() => {
					RenderHelper.tri(s.context, x1, y1, x2, y2, x3, y3);
				});
			});
		
			addMethod(lc, "TriangleFill", "(int,int,int,int,int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList)data[0];
				var x1 = (int)data[1];
				var y1 = (int)data[2];
				var x2 = (int)data[3];
				var y2 = (int)data[4];
				var x3 = (int)data[5];
				var y3 = (int)data[6];
			
				s.AddCommand(() => {
					RenderHelper.tri_fill(s.context, x1, y1, x2, y2, x3, y3);
				});
			});
		
		} // finished binding DisplayList
	}
}
