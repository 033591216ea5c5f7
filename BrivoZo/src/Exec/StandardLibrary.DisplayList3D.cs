/*
 * Binds the script class DisplayList3D to the DisplayList3D object; each method takes the receiver
 * from data[0] and its arguments from the slots after it. Begin, Color, TexCoord, Vertex and End
 * do not draw during the script call: they capture their arguments in closures queued with
 * AddCommand, and those closures call s.context later. BindTexture, Clear, Compile, DrawList and
 * UnbindTexture act on the list object directly at the time of the call. Clear, Compile and
 * DrawList take no arguments beyond the receiver.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
		// DisplayList3D
		private void bindDisplayList3D() {
			LiquidClass lc;
		
			lc = sandbox.ClassPool.Find("DisplayList3D");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
		
			addMethod(lc, "Constructor", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				// The first command is a mipmap generation, as in DisplayList.
				s.Constructor();
				// Unlike every other queued command, this closure calls GL directly instead of
				// going through s.context.
				s.AddCommand(() => {
					GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
				});
			});
		
			addMethod(lc, "Begin", "(int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				// The script int is cast straight to BeginMode with no range check, so the caller
				// must pass the numeric value of a valid primitive mode.
				var mode = (int)data[1];
			
				s.AddCommand(() => {
					s.context.Begin((BeginMode)mode);
				});
			});
		
			addMethod(lc, "BindTexture", "(Image)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				var image = (Image)data[1];
				s.BindTexture(image);
			});
		
			addMethod(lc, "Clear", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				
				s.Clear();
			});
		
			addMethod(lc, "Color", "(color)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				var color = (LColor)data[1];
				
				// The color is captured by the closure when the command is queued and handed to
				// s.context.Color only when the command runs.
				s.AddCommand(() => {
					s.context.Color(color);
				});
			});
		
			addMethod(lc, "Color", "(float,float,float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				var r = (float)data[1];
				var g = (float)data[2];
				var b = (float)data[3];
				
				// The three-float overload passes no alpha, while the four-float overload below
				// also forwards a.
				s.AddCommand(() => {
					s.context.Color(r, g, b);
				});
			});
		
			addMethod(lc, "Color", "(float,float,float,float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				var r = (float)data[1];
				var g = (float)data[2];
				var b = (float)data[3];
				var a = (float)data[4];
				
				s.AddCommand(() => {
					s.context.Color(r, g, b, a);
				});
			});
		
			addMethod(lc, "Compile", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				
				s.Compile();
			});
		
			addMethod(lc, "DrawList", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				
				s.DrawList();
			});
		
			addMethod(lc, "End", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
			
				s.AddCommand(() => {
					s.context.End();
				});
			});
		
			addMethod(lc, "TexCoord", "(double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				var u1 = (double)data[1];
				var v1 = (double)data[2];
				
				s.AddCommand(() => {
					// Script doubles are narrowed to float only inside the closure; for example
					// 0.1 reaches the context as the nearest float, 0.100000001.
					s.context.TexCoord((float)u1, (float)v1);
				});
			});
		
			addMethod(lc, "UnbindTexture", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				s.UnbindTexture();
			});
		
			addMethod(lc, "Vertex", "(double,double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (DisplayList3D)data[0];
				var x1 = (double)data[1];
				var y1 = (double)data[2];
				var z1 = (double)data[3];
				
				s.AddCommand(() => {
					// Like TexCoord, the coordinates stay doubles in the closure and are narrowed
					// to float when the command runs.
					s.context.Vertex((float)x1, (float)y1, (float)z1);
				});
			});
		
		} // finished binding DisplayList3D
	}
}
