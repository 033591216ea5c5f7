/*
 * Binds the script class Shader: two constructors call the Shader's own Constructor between
 * WaitUnlock and SignalUnlock(false), and a static Get asks the object factory for a shader built
 * from two files sharing one base name. Two getters return the stored source text as LString
 * without locking.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
		// Shader
		private void bindShader() {
			LiquidClass lc;
		
			lc = sandbox.ClassPool.Find("Shader");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
		
			addMethod(lc, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Shader)data[0];
				var fc = (string)data[1];
				
				s.context.WaitUnlock();
				// The one-argument form loads only a fragment shader.
				s.Constructor(fc);
				s.context.SignalUnlock(false);
			});
			
			addMethod(lc, "Constructor", "(string,string)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Shader)data[0];
				var fc = (string)data[1];
				var vc = (string)data[2];
				
				s.context.WaitUnlock();
				// The script's first string is the fragment code and the second the vertex code;
				// they are handed to Constructor as (vc, fc).
				s.Constructor(vc, fc);
				s.context.SignalUnlock(false);
			});
		
			addFunction(lc, "Get", "(string)", LiquidClass.Shader, LiquidClass.None, data => {
				var name = (string)data[0];
				// Get("water") asks the factory for "water.vert" and "water.frag", passes
				// caller.ThisId, and returns the new shader's ThisId.
				return sandbox.ObjectFactory.NewShader(name + ".vert", name + ".frag", caller.ThisId).ThisId;
			});
		
			addMethod(lc, "GetFragmentCode", "()", LiquidClass.String, LiquidClass.None, data => {
				var s = (Shader)data[0];
				return new LString(s.FragmentCode);
			});
			
			addMethod(lc, "GetVertexCode", "()", LiquidClass.String, LiquidClass.None, data => {
				var s = (Shader)data[0];
				return new LString(s.VertexCode);
			});
		
		} // finished binding "Shader"
	
	}
}
