/*
 * A monitor applet bound to one target process. It opens a 360 by 360 MonitorView for that process
 * in a window. It subscribes to the root's process removal events: when the removed id resolves to
 * its target, it stops at once on processRemove or exits on processRemoving. Closing its window
 * sends forceProcessExit.
 */
using System;
using OpenTK;
using OpenTK.Input;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using LiquidCompiler;
using LiquidCompiler.Echoes;
using BrivoZo.Sprockets;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
    public class Monitor : AppletKit {
        protected Process debugProcess = null;

        /// <summary>
        /// The view created in initView. The window is built around it, and shutdown frees it
        /// through the object pool.
        /// </summary>
        protected MonitorView monitorView = null;

        // Constructors:
        public Monitor(Sandbox sandbox, int id) : base(sandbox, id) {}

        // Methods:
        public override string Inspect() {
            return "Monitor";
        }

        /// <summary>
        /// Stores the target before running the base setup with the inherited arguments value, so
        /// initView can hand the target to the view. The root subscriptions are added last.
        /// </summary>
        public void Constructor(Process debugProcess) {
            this.debugProcess = debugProcess;
            Constructor(arguments);

            // Continue...
            init();
        }

        // Sub-Routines:
        protected override void setLiquidClass() {
            name = "Monitor";
        }

        private void init() {
            Root root = sandbox.Root;
            SubscribeEvent(root, "processRemove");       // S, int
            SubscribeEvent(root, "processRemoving");     // S, int
        }

        protected override void initView() {
            monitorView = sandbox.ObjectFactory.NewMonitorView(360, 360, debugProcess, thisId);
            view = sandbox.ObjectPool.Copy(monitorView) as View;
        }

        protected override void initWindow() {
            WindowKitBitFlag kitFlags = WindowKitBitFlag.Default;
            WindowBitFlag windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption | WindowBitFlag.MinMax;
			window = sandbox.ObjectFactory.NewWindow(name, monitorView, kitFlags, windowFlags, thisId);
            open();

            SubscribeEvent(window, "windowStateChanged");   // int
        }

        public override void Next() {
            if(hasFocus()) {
                sandbox.Focus = monitorView; // Yield the Focus to the keyboard.
            }

            base.Next();
        }

        // IO:
        public override void Wait() {}

        protected override void eventHandler(Event evt) {
            base.eventHandler(evt);

            if(evt.From == window && evt.Type == "windowStateChanged") {
                int state = Util.Int(evt.Parameters);

                if(state == (int)WindowState.Closed) {
                    // Inform the compiled program that is running us that there was an
                    // exceptional exit:
                    SendMessage(this, "forceProcessExit", "");
                }
            }

            if(evt.From == sandbox.Root) {
                int id = Util.Int(evt.Parameters);

                if(evt.Type == "processRemove") {
                    // An id that is not a Process gives null from the as-cast, so only the
                    // target's removal ends the applet.
                    if(sandbox.ObjectPool[id] as Process == debugProcess) {
                        StopNow();
                    }
                } else
                if(evt.Type == "processRemoving") {
                    if(sandbox.ObjectPool[id] as Process == debugProcess) {
                        Exit();
                    }
                }
            }
        }

        /// <summary>
        /// The view is freed before the base shutdown, and the target is dropped only after it.
        /// </summary>
        protected override void shutdown() {
            sandbox.ObjectPool.Free(monitorView);
            monitorView = null;

            base.shutdown();

            debugProcess = null;
        }
    }
}
