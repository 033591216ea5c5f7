/*
 * Registers the script-facing Perspective class, whose methods drive 3D immediate-mode drawing on
 * the render context. Each method unpacks its arguments from data, with the receiver at data[0].
 * It then takes the context lock with WaitUnlock, makes its context call and releases the lock
 * with SignalUnlock(false). The lock covers one call at a time, not a whole Begin to End sequence
 * or a PushMatrix to PopMatrix pair. State set here, such as blending, depth testing, colour and
 * the current matrix, stays on the context, so the order of script calls decides what later calls
 * see.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
		// Perspective
		private void bindPerspective() {
			LiquidClass lc;
		
			// Binds Perspective, the 3D drawing class; each call locks, issues one immediate-mode
			// GL call, then unlocks.
			lc = sandbox.ClassPool.Find("Perspective");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
			addMethod(lc, "Begin", "(int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var mode = (int)data[1];
			
				s.context.WaitUnlock();
				// The int is cast straight to BeginMode, so it must be a valid GL primitive value,
				// and every Begin must be matched by End.
				s.context.Begin((BeginMode)mode);
				s.context.SignalUnlock(false);
			});
		
			// Both branches run inside one lock, so the bind or unbind is finished before another
			// locked call can start.
			addMethod(lc, "BindTexture", "(Image)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var image = (Image)data[1];
				
				s.context.WaitUnlock();
				// A null image unbinds the current texture instead of binding one.
				if(image != null) {
					s.BindTexture(image);
				}
				else {
					s.UnbindTexture();
				}
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Blend", "(bool)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var b = (bool)data[1];
				
				s.context.WaitUnlock();
				if(b)
					s.context.Enable(ContextCap.Blend);
				else
					s.context.Disable(ContextCap.Blend);
				s.context.SignalUnlock(false);
			});
			
			// The nulls are tested on the boxed values before unboxing, because casting a null
			// object to int would throw. BlendFunc(null, null) therefore sets One and
			// OneMinusSrcAlpha, the usual blend for premultiplied-alpha colour.
			addMethod(lc, "BlendFunc", "(int,int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				int sourceFactor, destinationFactor;
				// Same null defaults as Ortho.BlendFunc.
				if(data[1] == null) sourceFactor = (int)BlendingFactor.One;
				else sourceFactor = (int)data[1];
				if(data[2] == null) destinationFactor = (int)BlendingFactor.OneMinusSrcAlpha;
				else destinationFactor = (int)data[2];
				
				s.context.WaitUnlock();
				s.context.BlendFunc((OpenTK.Graphics.OpenGL.BlendingFactorSrc)sourceFactor, (OpenTK.Graphics.OpenGL.BlendingFactorDest)destinationFactor);
				s.context.SignalUnlock(false);
			});
		
			// The LColor is passed whole to s.context.Color, whereas the overloads below take
			// separate float components.
			addMethod(lc, "Color", "(color)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var color = (LColor)data[1];
				
				s.context.WaitUnlock();
				s.context.Color(color);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Color", "(float,float,float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				// Colour components are floats, normally in the 0 to 1 range that GL expects.
				var r = (float)data[1];
				var g = (float)data[2];
				var b = (float)data[3];
				
				s.context.WaitUnlock();
				s.context.Color(r, g, b);
				s.context.SignalUnlock(false);
			});
		
			// The fourth component is alpha. It changes the output only while blending is on,
			// through the factors set by BlendFunc.
			addMethod(lc, "Color", "(float,float,float,float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var r = (float)data[1];
				var g = (float)data[2];
				var b = (float)data[3];
				var a = (float)data[4];
				
				s.context.WaitUnlock();
				s.context.Color(r, g, b, a);
				s.context.SignalUnlock(false);
			});
		
			// The depth comparison set here is used only while DepthTest(true) has depth testing
			// enabled.
			addMethod(lc, "DepthFunc", "(int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var f = (int)data[1];
				
				s.context.WaitUnlock();
				// The int is cast straight to DepthFunction without a range check.
				s.context.DepthFunc((DepthFunction)f);
				s.context.SignalUnlock(false);
			});
		
			// Like Blend, this switches a context capability that stays set for every later draw
			// until it is changed again.
			addMethod(lc, "DepthTest", "(bool)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var b = (bool)data[1];
				
				s.context.WaitUnlock();
				if(b)
					s.context.Enable(ContextCap.DepthTest);
				else
					s.context.Disable(ContextCap.DepthTest);
				s.context.SignalUnlock(false);
			});
		
			// End closes the primitive opened by Begin. Between the two, GL accepts only
			// per-vertex calls such as Vertex, TexCoord, Color and Normal.
			addMethod(lc, "End", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
			
				s.context.WaitUnlock();
				s.context.End();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "LineWidth", "(float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var w = (float)data[1];
				
				s.context.WaitUnlock();
				s.context.LineWidth(w);
				s.context.SignalUnlock(false);
			});
		
			// Replaces the current matrix with the identity, undoing the earlier Translate, Rotate
			// and Scale calls applied to it.
			addMethod(lc, "LoadIdentity", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				s.context.WaitUnlock();
				s.context.LoadIdentity();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Normal", "(double,double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var x = (double)data[1];
				var y = (double)data[2];
				var z = (double)data[3];
				
				s.context.WaitUnlock();
				// Normal takes doubles and passes them on unconverted, unlike Vertex, which
				// narrows to float.
				s.context.Normal(x, y, z);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "PointSize", "(float)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var w = (float)data[1];
				
				s.context.WaitUnlock();
				s.context.PointSize(w);
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "PopMatrix", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				s.context.WaitUnlock();
				s.context.PopMatrix();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "PushMatrix", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				s.context.WaitUnlock();
				s.context.PushMatrix();
				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Rotate", "(double,double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var x = (double)data[1];
				var y = (double)data[2];
				var z = (double)data[3];
				
				s.context.WaitUnlock();
				// Degrees about the x, then the y, then the z axis.
				s.context.Rotate((float)x, (float)y, (float)z);
				s.context.SignalUnlock(false);
			});
		
			// Each axis is narrowed to float on its own, so Scale(2, 2, 1) doubles x and y and
			// leaves z unchanged.
			addMethod(lc, "Scale", "(double,double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var x = (double)data[1];
				var y = (double)data[2];
				var z = (double)data[3];
				
				s.context.WaitUnlock();
				s.context.Scale((float)x, (float)y, (float)z);
				s.context.SignalUnlock(false);
			});
		
			// The coordinates are narrowed to float. In immediate mode they apply to the Vertex
			// calls that follow, until TexCoord is called again.
			addMethod(lc, "TexCoord", "(double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var u1 = (double)data[1];
				var v1 = (double)data[2];
				
				s.context.WaitUnlock();
				s.context.TexCoord((float)u1, (float)v1);
				s.context.SignalUnlock(false);
			});
		
			// Unlike the int Translate of the 2D class, the offsets here are doubles narrowed to
			// float, so fractional moves such as 0.5 are kept.
			addMethod(lc, "Translate", "(double,double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var x = (double)data[1];
				var y = (double)data[2];
				var z = (double)data[3];
				
				s.context.WaitUnlock();
				s.context.Translate((float)x, (float)y, (float)z);
				s.context.SignalUnlock(false);
			});
		
			// Same effect as BindTexture(null).
			addMethod(lc, "UnbindTexture", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				s.context.WaitUnlock();
				s.UnbindTexture();
				s.context.SignalUnlock(false);
			});
		
			// Narrowing to float keeps about seven significant digits: 16777217.0 becomes
			// 16777216f, so very large or very precise coordinates lose detail.
			addMethod(lc, "Vertex", "(double,double,double)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Perspective)data[0];
				var x1 = (double)data[1];
				var y1 = (double)data[2];
				var z1 = (double)data[3];
				
				s.context.WaitUnlock();
				s.context.Vertex((float)x1, (float)y1, (float)z1);
				s.context.SignalUnlock(false);
			});
		
		} // finished binding Perspective
	}
}
