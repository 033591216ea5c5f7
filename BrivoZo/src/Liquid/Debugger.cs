/*
 * A debugger applet and its view, which show and steer one target process. Debugger stores the
 * target, builds a DebuggerView for it, opens a window around that view, and listens to the root
 * so it stops or exits when the target is removed. DebuggerView disassembles the target's code
 * space once when it is constructed. On each render it draws the process name, a run-state label,
 * four icon buttons and a window of disassembled lines around the current program counter. Button
 * presses set the process's SingleStep, TakeNextStep and TakeNextBabyStep flags and suspend or
 * resume it, and holding the step button makes interrupt repeat steps.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Input;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using LiquidCompiler;
using LiquidCompiler.Echoes;
using BrivoZo.Sprockets;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
    /// <summary>
    /// Applet bound to a single target process. Closing its window sends forceProcessExit, and the
    /// target's removal from the root stops or exits the applet.
    /// </summary>
    public class Debugger : AppletKit {
        /// <summary>
        /// The process being debugged. It is null until Constructor(Process) runs and is set to
        /// null again at the end of shutdown.
        /// </summary>
        protected Process debugProcess = null;

        /// <summary>
        /// The view created in initView. The window is built around it, Next gives it keyboard
        /// focus, and shutdown frees it through the object pool.
        /// </summary>
        protected DebuggerView debuggerView = null;

        // Accessors:
        public Process DebugProcess {
            get {
                return debugProcess;
            }
        }

        // Constructors:
        public Debugger(Sandbox sandbox, int id) : base(sandbox, id) {}

        // Methods:
        public override string Inspect() {
            return "Debugger";
        }

        /// <summary>
        /// Stores the target before the base setup runs, so later steps that read debugProcess,
        /// such as initView, see it. The empty string goes to the inherited string constructor, and
        /// the root subscriptions are added last.
        /// </summary>
        public void Constructor(Process debugProcess) {
            this.debugProcess = debugProcess;
            Constructor("");

            // Continue...
            init();
        }

        // Sub-Routines:
        protected override void setLiquidClass() {
            name = "Debugger";
        }

        /// <summary>
        /// Both root events carry an id that eventHandler looks up in the object pool to decide
        /// whether the removed process is the target.
        /// </summary>
        private void init() {
            Root root = sandbox.Root;
            SubscribeEvent(root, "processRemove");       // S, int
            SubscribeEvent(root, "processRemoving");     // S, int
        }

        protected override void initView() {
            // The view is 360 by 480 and receives the target process. debuggerView keeps the
            // created object, while the base view field gets what ObjectPool.Copy returns for it.
            debuggerView = sandbox.ObjectFactory.NewDebuggerView(360, 480, debugProcess, thisId);
            view = sandbox.ObjectPool.Copy(debuggerView) as View;
        }

        protected override void initWindow() {
            WindowKitBitFlag kitFlags = WindowKitBitFlag.Default;
            WindowBitFlag windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption | WindowBitFlag.MinMax;
			window = sandbox.ObjectFactory.NewWindow(name, debuggerView, kitFlags, windowFlags, thisId);
            open();

            // The subscription follows open(), so eventHandler learns of later state changes such
            // as the window closing.
            SubscribeEvent(window, "windowStateChanged");   // int
        }

        public override void Next() {
            // While the applet has focus, keyboard focus is handed to the view on every step,
            // before the base step runs.
            if(hasFocus()) {
                sandbox.Focus = debuggerView; // Yield the Focus to the keyboard.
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

            // The parameter is a process id. An id that does not resolve to a Process gives null
            // from the as-cast. processRemove stops the applet at once with StopNow, while
            // processRemoving goes through Exit.
            if(evt.From == sandbox.Root) {
                int id = Util.Int(evt.Parameters);

                if(evt.Type == "processRemove") {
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
        /// The view is freed before the base shutdown runs, and the target reference is dropped
        /// only after it.
        /// </summary>
        protected override void shutdown() {
            sandbox.ObjectPool.Free(debuggerView);
            debuggerView = null;

            base.shutdown();

            debugProcess = null;
        }
    }

    // DebuggerView Subclass:
    public class DebuggerView : View {
        private enum IconStyle {
            None=0,
            Rectangle=1,
            RoundedRectangle=2,
            Circle=3
        }

        /// <summary>
        /// Target process whose state drives rendering and which the button handlers control.
        /// </summary>
        protected Process debugProcess = null;

        protected Disassembler disassembler = null;

        /// <summary>
        /// Disassembly of the whole code space as address and text pairs, built once in
        /// Constructor. Lookups match the address exactly.
        /// </summary>
        protected List<Tuple<int, string>> tuples = null;
        /// <summary>
        /// True while the step button is held after a press on a running or waiting process.
        /// interrupt uses it to repeat steps.
        /// </summary>
        protected bool isButtonDown;
        /// <summary>
        /// Clock reading used to time the held step button. A value of 0 means timing has not
        /// started yet.
        /// </summary>
        protected int lastTime;
        /// <summary>
        /// Becomes true once the step button has been held for more than a second. After that,
        /// steps repeat.
        /// </summary>
        protected bool sloMo;

        // Constructors:
        public DebuggerView(Sandbox sandbox, int id) : base(sandbox, id) {}

        // Methods:
        public override string Inspect() {
            return string.Format("DebuggerView (Size: {0}x{1})", documentWidth, documentHeight);
        }

        /// <summary>
        /// A null target raises NullObject and returns before the base view is built or anything is
        /// disassembled.
        /// </summary>
        public void Constructor(int width, int height, Process debugProcess) {
            if(debugProcess == null) {
                RaiseError(ErrorCode.NullObject);

                return;
            }

            this.debugProcess = debugProcess;

            // Continue ...
            Constructor(width, height);
            SetBorderColor(0xFF000000);
            SetBackgroundColor(0xFF101010);

            // Disassemble the running process:
            Microcode microcode = new Microcode();
            disassembler = new Disassembler(microcode);

            // Covers addresses 0 through the last index of the code space and resolves strings
            // through the process's string table.
            tuples = disassembler.Disassemble(0, debugProcess.CodeSpace.Length-1, debugProcess.CodeSpace,
                                              debugProcess.StringTable);

            isButtonDown = false;
            lastTime = 0;
            sloMo = false;
        }

        // Sub-Routines:
        protected override void calcScrollBars() {
            // The document always equals the visible area, so nothing scrolls. Each scroll bar
            // takes 17 pixels and the status bar takes STATUSBAR. For example, a width of 360 with
            // a vertical bar gives a 343-wide document and an hsb range of xOffset to xOffset+342.
            viewWidth = width;
            viewHeight = height;

            if(hasHSB) {
                viewHeight -= 17;
            }
            if(hasVSB) {
                viewWidth -= 17;
            }
            if(hasStatusBar) {
                viewHeight -= STATUSBAR;
            }

            documentWidth = viewWidth;
            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth -1;

            documentHeight = viewHeight;
            vsbTop = yOffset;
            vsbBottom = yOffset + viewHeight -1;

            updateScrollBars();
        }

        /// <summary>
        /// Linear search for the line whose address equals pc. It returns -1 when pc is not the
        /// start of any disassembled line.
        /// </summary>
        protected int findTupleIndex(int pc) {
            for(int i=0; i<tuples.Count; i++) {
                if(tuples[i].Item1 == pc) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns 2*padding+1 lines with the pc line in the middle, or null if pc is not found.
        /// Slots past either end become (-1, "") placeholders. With pc at index 3 and padding 10,
        /// you get 7 placeholders, indices 0 to 2, index 3, then indices 4 to 13 where they exist.
        /// </summary>
        protected List<Tuple<int, string>> retrieveSnapshot(int pc, int padding=10) {
            int tupleIndex = findTupleIndex(pc);
            if(tupleIndex == -1) {
                return null;
            }

            List<Tuple<int, string>> snapshot = new List<Tuple<int, string>>();
            snapshot.Add(tuples[tupleIndex]);
            int i;

            // Go backwards:
            i = tupleIndex;
            for(int k=0; k<padding; k++) {
                --i;
                if(i >= 0) {
                    snapshot.Insert(0, tuples[i]);
                } else {
                    snapshot.Insert(0, new Tuple<int, string>(-1, ""));
                }
            }

            // Go forewards:
            i = tupleIndex;
            for(int k=0; k<padding; k++) {
                ++i;
                if(i < tuples.Count) {
                    snapshot.Add(tuples[i]);
                } else {
                    snapshot.Add(new Tuple<int, string>(-1, ""));
                }
            }

            return snapshot;
        }

        // Events:
        public override void onMouseDown(Object from, Object to, int region) {
            // Region numbers come from centerIcon's depth links in render. Presses aimed at other
            // objects go to the base handler. Play clears every stepping flag and resumes the
            // process only if it is suspended.
            if(to == this) {
                switch(region) {
                    case 1: // Play
                        debugProcess.SingleStep = false;
                        debugProcess.TakeNextStep = false;
                        debugProcess.TakeNextBabyStep = false;
                        if(debugProcess.IsSuspended) {
                            debugProcess.Resume();
                        }
                        break;
                    // On a running or waiting process this turns on single stepping and requests
                    // one step: a full step normally, or a baby step with Control held. It also
                    // arms the hold timer for repeats. A suspended process gets the same flags and
                    // is resumed instead, without the hold timer.
                    case 2: // Continuous Single Step, SLOMO
                        if(debugProcess.IsRunning || debugProcess.IsWaiting) {
                            debugProcess.SingleStep = true;
                            if(!Input.ControlKey)
                            {
                                debugProcess.TakeNextStep = true;
                                debugProcess.TakeNextBabyStep = false;
                            } else {
                                debugProcess.TakeNextStep = false;
                                debugProcess.TakeNextBabyStep = true;
                            } 
                            isButtonDown = true;
                            lastTime = 0;
                            sloMo = false;
                        } else
                        if(debugProcess.IsSuspended) {
                            debugProcess.SingleStep = true;
                            if(!Input.ControlKey)
                            {
                                debugProcess.TakeNextStep = true;
                                debugProcess.TakeNextBabyStep = false;
                            } else {
                                debugProcess.TakeNextStep = false;
                                debugProcess.TakeNextBabyStep = true;
                            }
                            debugProcess.Resume();
                        }
                        break;
                    // Clears stepping, then suspends only a process that is running or waiting.
                    case 3: // Pause
                        debugProcess.SingleStep = false;
                        debugProcess.TakeNextStep = false;
                        debugProcess.TakeNextBabyStep = false;
                        if(debugProcess.IsRunning || debugProcess.IsWaiting) {
                            debugProcess.Suspend();
                        }
                        break;
                    default:
                        break;
                }
            } else {
                base.onMouseDown(from, to, region);
            }
        }

        /// <summary>
        /// Releasing the step region ends the hold and resets the timer. The base handler runs in
        /// every case.
        /// </summary>
        public override void onMouseUp(Object from, Object to, int region) {
            if(to == this) {
                switch(region) {
                    case 2:
                        isButtonDown = false;
                        lastTime = 0;
                        sloMo = false;
                        break;
                }
            }

            base.onMouseUp(from, to, region);
        }

        /// <summary>
        /// Stop clears single stepping, resumes a suspended process, then calls Exit on it. Clicks
        /// on this view return without reaching the base handler.
        /// </summary>
        public override void onClicked(Object from, Object to, int region) {
            if(to == this) {
                // The following is placed here instead of in onMouseUp:
                switch(region) {
                    case 4: // Stop/Abort
                        debugProcess.SingleStep = false;
                        debugProcess.TakeNextStep = false;
                        if(debugProcess.IsSuspended) {
                            debugProcess.Resume();
                        }
                        debugProcess.Exit();
                        break;
                    default:
                        break;
                }

                return;
            }

            base.onClicked(from, to, region);
        }

        /// <summary>
        /// Repeats steps while the step button is held. The first pass records the clock. Once more
        /// than 1000 ms have passed, sloMo starts, and after that a step is requested whenever more
        /// than 50 ms have passed. For example, lastTime 5000 and clock 6001 turn on sloMo, the
        /// next pass steps at once since 6001-5000&gt;50, then the next step comes after 6051.
        /// </summary>
        protected override void interrupt(int deltaTime) {
            base.interrupt(deltaTime);

            if(isButtonDown) {
                int currentTime = Program.SystemClock;
                if(lastTime == 0) {
                    lastTime = currentTime;
                }

                if(!sloMo) {
                    if(currentTime - lastTime > 1000) { // 1.0 seconds
                        sloMo = true;
                    }
                } else {
                    if(currentTime - lastTime > 50) { // 0.05 seconds
                            if(!Input.ControlKey)
                            {
                                debugProcess.TakeNextStep = true;
                                debugProcess.TakeNextBabyStep = false;
                            } else {
                                debugProcess.TakeNextStep = false;
                                debugProcess.TakeNextBabyStep = true;
                            }
                        lastTime = currentTime;
                    }
                }
            }
        }

        /// <summary>
        /// Prints text aligned to its top-left corner at the given point.
        /// </summary>
        private void print(Ortho gl, int x, int y, string text) {
            gl.Print(x, y, text, HorizontalAlignment.Left, VerticalAlignment.Top);
        }

        /// <summary>
        /// Stamps the image centered at (x,y) with the depth linked to region, so presses there
        /// report that region. Ink is set to white, or to the negated Plasma colour while hovering
        /// over this region, which replaces the caller's ink. A 32x32 icon at (180,100) gets a
        /// ghost rectangle from (164,84) to (195,115), and the depth link then returns to region 0.
        /// </summary>
        private void centerIcon(Ortho gl, int x, int y, Image button, int region=0) {
            gl.DepthLink(thisId, region);

            uint clutEntry = 0xFFFFFFFF;
            int iconWidth = button.Width;
            int iconHeight = button.Height;
            int halfWidth = iconWidth/2;
            int halfHeight = iconHeight/2;
            int x0 = x - halfWidth;
            int y0 = y - halfHeight;
            int x1 = x + halfWidth;
            int y1 = y + halfHeight;

            if(IsHoverOnly && GetHoverRegion == region) {
                clutEntry = Color.Negative(Color.Plasma);
            }

            gl.Ink = clutEntry;
            gl.Stamp(x, y, button, true);

            gl.DepthLink(thisId, region);
            gl.GhostRectangle(x0, y0, x1-1, y1-1);
            gl.DepthLink(thisId, 0);
        }

        /// <summary>
        /// pc is read once so the source line and the listing both describe the same instruction.
        /// </summary>
        protected override void render(Ortho gl) {
            Process debuggee = debugProcess;
            int pc = debuggee.PCB.PC;
        
            base.render(gl);

            int x = 8;
            int y = 8;

            gl.SetFont(sandbox.GetResourceFont("Metropolis", 30, FontFamily.Style.Bold));
            gl.Ink = 0xFF000000;
            // Each text is drawn in black one pixel down and right, then in colour on top, to give
            // a shadow.
            gl.Print(x+1, y+1, debuggee.Name ?? "", HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Ink = 0xFFFFFFFF;
            gl.Print(x, y, debuggee.Name ?? "", HorizontalAlignment.Left, VerticalAlignment.Top);
            y  = y + 36;

            gl.Ink = 0xFF0080FF;
            gl.Line(1, y, width-1, y);
            y  = y + 8;
            y += 2;

            gl.SetFont(sandbox.GetResourceFont("Code", 12, FontFamily.Style.Regular));
            uint statusColor = 0;
            string statusText = "";
            // States are checked in priority order. A crashed process shows as crashed even if it
            // is also stopped, and anything matching none of the checks shows as running.
            if(debuggee.IsCrashed) {
                statusColor = 0xFF0000FF;
                statusText = "(CRASHED!)";
            } else if(debuggee.IsStopped) {
                statusColor = 0xFF0000FF;
                statusText = "(STOPPED)";
            } else if(debuggee.IsSuspended) {
                statusColor = 0xFF00FFFF;
                statusText = "(SUSPENDED)";
            } else if(debuggee.IsWaiting) {
                statusColor = 0xFF00FFFF;
                statusText = "(WAITING)";
            } else if(debuggee.IsYielding) {
                statusColor = 0xFF00FFFF;
                statusText = "(YIELDING)";
            } else {
                statusColor = 0xFF00FF00;
                statusText = "(RUNNING)";
            }
            gl.Ink = 0xFF000000;
            gl.Print(x+1, y+1, statusText, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Ink = statusColor;
            gl.Print(x, y, statusText, HorizontalAlignment.Left, VerticalAlignment.Top);
            y += 16;
            y += 12;

            gl.SetTileSet(sandbox.GetResourceTileSet("Icons"));
            // Four buttons 50 pixels apart, centered on the view width. Their regions 1 to 4 match
            // the cases in onMouseDown and onClicked.
            int center = width/2;
            gl.Ink = 0xFF00FF00;
            centerIcon(gl, center - 75, y, sandbox.GetResourceImage("playcircle"), 1);
            gl.Ink = 0xFF0080FF;
            centerIcon(gl, center - 25, y, sandbox.GetResourceImage("slowmotioncircle"), 2);
            gl.Ink = 0xFF00FFFF;
            centerIcon(gl, center + 25, y, sandbox.GetResourceImage("pausecircle"), 3);
            gl.Ink = 0xFF0000FF;
            centerIcon(gl, center + 75, y, sandbox.GetResourceImage("stopcircle"), 4);

            // Default depth:
            gl.DepthLink(thisId, 0);

            y += 16;
            y += 10;
            gl.Ink = 0xFF0080FF;
            gl.Line(1, y, width-1, y);
            y  = y + 8;

            gl.Ink = 0xFF404040;
            gl.RectangleFill(0, y-7, width-1, y+15);
            // Shows the source text of the segment containing pc on a grey band. The band stays
            // empty when no segment is found.
            CodeSegment codeSegment = debuggee.GetCodeSegment(pc);
            if(codeSegment != null) {
                gl.Ink = 0xFFFFFFFF;
                gl.Print(x, y, codeSegment.SourceCode, HorizontalAlignment.Left, VerticalAlignment.Top);
            }
            y += 16;

            gl.Ink = 0xFF0080FF;
            gl.Line(1, y, width-1, y);
            y  = y + 8;

            y += 4;
            gl.Ink = 0xFFFFFFFF;
            // Lists 21 lines around pc. The pc line gets a grey band and cyan text, and the ink is
            // restored to white after it. Placeholders print as address -1 with empty text.
            // Nothing is listed when pc is not found.
            List<Tuple<int, string>> snapshot = retrieveSnapshot(pc, 10);
            if(snapshot != null) {
                foreach(Tuple<int, string> tuple in snapshot) {
                    int lineAddress = tuple.Item1;
                    string mnemonic = tuple.Item2;

                    if(lineAddress != pc) {
                        print(gl, x, y, string.Format("{0,5}: {1}", lineAddress, mnemonic));
                    } else {
                        gl.Ink = 0xFF404040;
                        gl.RectangleFill(x, y-3, width-x-1, y+15-3);
                        gl.Ink = 0xFF00FFFF;
                        print(gl, x, y, string.Format("{0,5}: {1}", lineAddress, mnemonic));
                        gl.Ink = 0xFFFFFFFF;
                    }
                    y += 16;
                }
            }
            y += 4;
        }

        /// <summary>
        /// References are dropped after the base shutdown so it can still use them.
        /// </summary>
        protected override void shutdown() {
            base.shutdown();

            debugProcess = null;
            disassembler = null;
            tuples = null;
        }
    }
}
