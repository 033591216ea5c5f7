/*
 * Binds the script class Entity, running Constructor, Start, Stop and the virtual Update between
 * s.context.WaitUnlock and SignalUnlock(false), while IsRunning reads state without that pair.
 * Update is registered with addVirtualMethod and dispatches through Evaluate with s.vt and the
 * full argument array.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary {
	
		// Entity
		private void bindEntity() {
			LiquidClass lc;

			lc = sandbox.ClassPool.Find("Entity");
			sandbox.ClassPool.Extends(lc, LiquidClass.Object);
		
			addMethod(lc, "Constructor", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Entity)data[0];
				// Construction waits for any draw in progress to finish.
				s.context.WaitUnlock();
				s.Constructor();
				s.context.SignalUnlock(false);
			});

			addMethod(lc, "IsRunning", "()", LiquidClass.Bool, LiquidClass.None, data => {
				var s = (Entity)data[0];
				return LBool.From(s.IsRunning);
			});
		
			addMethod(lc, "Start", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Entity)data[0];
			
				s.context.WaitUnlock();

				// Start runs only when the entity is not already running, so a repeated Start is a
				// no-op; Stop below guards the opposite way.
				if (!s.IsRunning)
					s.Start();

				s.context.SignalUnlock(false);
			});
		
			addMethod(lc, "Stop", "()", LiquidClass.None, LiquidClass.None, data => {
				var s = (Entity)data[0];
			
				s.context.WaitUnlock();

				if (s.IsRunning) {
					s.Stop();
				}

				s.context.SignalUnlock(false);
			});
		
			addVirtualMethod(lc, "Update", "(int)", LiquidClass.None, LiquidClass.None, data => {
				var s = (Entity)data[0];
			
				s.context.WaitUnlock();

				Evaluate(s.vt, data);

				s.context.SignalUnlock(false);
			});
		}

		// finished binding Entity
	}
}
