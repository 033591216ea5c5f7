/*
 * Registers Framebuffer with two integer getters that wrap the object's Width and Height in LInt,
 * and registers DefaultFramebuffer and SandboxFramebuffer as subclasses of Framebuffer.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
		// Framebuffer
		private void bindFramebuffer() {
			LiquidClass lc;
		
			lc = sandbox.ClassPool.Find("Framebuffer");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
			addMethod(lc, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, data => {
				var s = (Framebuffer)data[0];
				// Height and width read the framebuffer's size; neither takes the context lock.
				return new LInt(s.Height);
			});
			addMethod(lc, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, data => {
				var s = (Framebuffer)data[0];
				return new LInt(s.Width);
			});
		
		}
		
		private void bindDefaultFramebuffer() {
			LiquidClass lc;
		
			lc = sandbox.ClassPool.Find("DefaultFramebuffer");
			// No methods are added here or for SandboxFramebuffer below, so both expose only
			// GetHeight and GetWidth inherited from Framebuffer.
			sandbox.ClassPool.Extends(lc, LiquidClass.Framebuffer);
		}
		
		private void bindSandboxFramebuffer() {
			LiquidClass lc;
		
			lc = sandbox.ClassPool.Find("SandboxFramebuffer");
			sandbox.ClassPool.Extends(lc, LiquidClass.Framebuffer);
		}
	}
}
