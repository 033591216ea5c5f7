/*
 * An inspector applet that shows the process and object details of whatever was last clicked in
 * the sandbox. Inspector wraps an InspectorView in a window and sends forceProcessExit when that
 * window closes. On each render the view checks the sandbox's last mouse click, and a click on
 * anything but the view or its window moves the focus to that object id and region. It reads the
 * focused object's process counters and object fields and prints them as aligned key and value
 * rows. For elements it also lists every attribute, drawing colour attributes as swatches.
 */
using System;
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
    public class Inspector : AppletKit {
        /// <summary>
        /// The view created in initView. The window is built around it, Next gives it focus, and
        /// shutdown frees it through the object pool.
        /// </summary>
        protected InspectorView inspectorView = null;

        // Constructors:
        public Inspector(Sandbox sandbox, int id) : base(sandbox, id) {}

        // Methods:
        public override string Inspect() {
            return "Inspector";
        }

        /// <summary>
        /// The base setup runs with the given arguments before init, which currently subscribes to
        /// nothing.
        /// </summary>
        public void Constructor(string arguments) {
            base.Constructor(arguments);

            // Continue...
            init();
        }

        // Sub-Routines:
        protected override void setLiquidClass() {
            name = "Inspector";
        }

        private void init() {
        }

        protected override void initView() {
            // The view is 420 by 720. debuggerView-style split: inspectorView keeps the created
            // object, and the base view field gets the result of ObjectPool.Copy.
            inspectorView = sandbox.ObjectFactory.NewInspectorView(420, 720, thisId);
            view = sandbox.ObjectPool.Copy(inspectorView) as View;
        }

        protected override void initWindow() {
            WindowKitBitFlag kitFlags = WindowKitBitFlag.Default;
            WindowBitFlag windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption | WindowBitFlag.MinMax;
            window = sandbox.ObjectFactory.NewWindow(name, inspectorView, kitFlags, windowFlags, thisId);
            open();

            // Lets eventHandler see the window close and send forceProcessExit.
            SubscribeEvent(window, "windowStateChanged");   // int
        }

        /// <summary>
        /// While the applet has focus, keyboard focus is handed to the view before the base step.
        /// </summary>
        public override void Next() {
            if(hasFocus()) {
                sandbox.Focus = inspectorView; // Yield the Focus to the keyboard.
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
        }

        /// <summary>
        /// The view is freed before the base shutdown runs.
        /// </summary>
        protected override void shutdown() {
            sandbox.ObjectPool.Free(inspectorView);
            inspectorView = null;

            base.shutdown();
        }
    }

    // InspectorView Subclass:
    public class InspectorView : View {
        /// <summary>
        /// Pool id of the inspected object. It is 0 until a qualifying click, and at 0 every field
        /// shows its default.
        /// </summary>
        protected int focusId;
        /// <summary>
        /// Region reported by the click that set focusId, shown as Region.
        /// </summary>
        protected int focusRegion;

        // Constructors:
        public InspectorView(Sandbox sandbox, int id) : base(sandbox, id) {}

        // Methods:
        public override string Inspect() {
            return string.Format("InspectorView (Size: {0}x{1})", width, height);
        }

        /// <summary>
        /// Builds either a plain view or a scroll view whose document is 17 pixels larger in each
        /// direction. The focus starts at 0, so nothing is inspected until something is clicked.
        /// </summary>
        public void Constructor(int width, int height, bool isScrollView=false) {
            if(!isScrollView) {
                base.Constructor(width, height);
            } else {
                Constructor(width, height, width+17, height+17);
            }
            SetBorderColor(0xFF000000);
            SetBackgroundColor(0xFF101010);

            // Inspector specific bits:
            focusId = 0;
            focusRegion = 0;
        }

        // Sub-Routines:
        protected override void calcScrollBars() {
            // The document always equals the visible area. Each scroll bar takes 17 pixels and the
            // status bar takes STATUSBAR, so nothing scrolls.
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
        /// Prints a green title, moves y down 24 pixels and leaves the ink white.
        /// </summary>
        private void header(Ortho gl, int x, ref int y, string text) {
            gl.Ink = 0xFF00FF00;
            gl.Print(x, y, text, HorizontalAlignment.Left, VerticalAlignment.Top);
            y  = y + 16;
            y  = y + 8;
            gl.Ink = 0xFFFFFFFF;
        }

        /// <summary>
        /// Draws the text on a dark band between two orange lines. It moves y down 32 pixels in
        /// total and leaves the ink white.
        /// </summary>
        private void highlight(Ortho gl, int x, ref int y, string text) {
            uint clutColor = Color.CLUT["orange"];
            gl.Ink = clutColor;
            gl.Line(1, y, width-1, y);
            y  = y + 8;

            gl.Ink = 0xFA202020;
            gl.RectangleFill(0, y-7, width-1, y+15);

            gl.Ink = 0xFFFFFFFF;
            gl.Print(x, y, text, HorizontalAlignment.Left, VerticalAlignment.Top);
            y  = y + 16;

            gl.Ink = clutColor;
            gl.Line(1, y, width-1, y);
            y  = y + 8;

            gl.Ink = 0xFFFFFFFF;
        }

        /// <summary>
        /// Shows a bool as True or False through the string overload.
        /// </summary>
        private void print(Ortho gl, int x, ref int y, string key, bool value) {
            string theValue = (value == true) ? "True" : "False";

            print(gl, x, ref y, key, theValue);
        }

        /// <summary>
        /// The value column starts near the middle, and the key is trimmed to fit before it. With
        /// width 420 and x 2, x1 is 204, the key is trimmed to 202 and ": value" starts at 206.
        /// </summary>
        private void print(Ortho gl, int x, ref int y, string key, string value) {
            int x1 = x + width/2 - 8;

            string trimmedKey = gl.Font.TrimEnd(key, x1-2);
            gl.Print(x, y, trimmedKey, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Print(x1+2, y, ": " + value, HorizontalAlignment.Left, VerticalAlignment.Top);
            y  = y + 16;
        }

        /// <summary>
        /// Shows a colour as a 64 by 12 swatch with a grey frame after the colon, instead of as
        /// text. The ink is reset to white afterwards.
        /// </summary>
        private void print(Ortho gl, int x, ref int y, string key, uint value) {
            int x1 = x + width/2 - 8;

            Font font = gl.Font;
            string trimmedKey = font.TrimEnd(key, x1-2);
            gl.Print(x, y, trimmedKey, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Print(x1+2, y, ": ", HorizontalAlignment.Left, VerticalAlignment.Top);

            int x2 = x1 + 2 + font.GetWidth(": ");
            int y0 = y;
            int x3 = x2 + 64;
            int y1 = y0 + 12;
            gl.Ink = value;
            gl.RectangleFill(x2+1, y0+1, x3-1, y1-1);
            gl.Ink = 0xFF808080;
            gl.Rectangle(x2, y0, x3, y1);
            y  = y + 16;

            gl.Ink = 0xFFFFFFFF;
        }

        /// <summary>
        /// Leaves a blank 16 pixel row. x and gl are not used.
        /// </summary>
        private void lineBreak(Ortho gl, int x, ref int y) {
            y = y + 16;
        }

        /// <summary>
        /// Focus is updated inside render from the sandbox's last click. Clicks on nothing (id 0),
        /// on this view or on its window are ignored, so the inspector can be used without losing
        /// its target.
        /// </summary>
        protected override void render(Ortho gl) {
            base.render(gl);

            gl.SetFont(sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular));

            int x = 2;
            int y = 4; // Start Y Position.

            int clickedId = sandbox.MouseClicked;
            if(clickedId != 0 && clickedId != thisId && clickedId != window.ThisId) {
                focusId = clickedId;
                focusRegion = sandbox.MouseClickedRegion;
            }
            Object theObject = sandbox.ObjectPool[focusId];
            Element theElement = theObject as Element;
            
            // Defaults shown when the focused id resolves to no object.
            string processName = "";
            long clock = 0;
            int pc = 0;
            int stack = 0;
            int callStack = 0;
            int messages = 0;
            int updateUnits = 0;
            long stdInput = 0;
            long stdOutput = 0;

            string objectName = "";
            int objectId = 0;
            int region = 0;
            long born = 0;
            int dataSpace = 0;
            bool isEnabled = false;
            int events = 0;
            int subscriptions = 0;  // Not yet supported.
            
            if(theObject != null) {
                Process objectProcess = theObject.Process;
                
                processName = objectProcess.ToString();
                clock = objectProcess.Clock;
                pc = objectProcess.PCB.PC;
                stack = objectProcess.PCB.SP;
                callStack = objectProcess.CallStack.Count;
                messages = objectProcess.MessageQueue.Count;
                updateUnits = objectProcess.UpdateUnits.Count;
                stdInput = objectProcess.StandardInput.GetLength();
                stdOutput = objectProcess.StandardOutput.GetLength();

                objectName = theObject.ToString();
                objectId = theObject.ThisId;
                region = focusRegion;
                born = theObject.Born;
                // A null DataSpace or Events collection is shown as 0.
                dataSpace = (theObject.DataSpace != null) ? theObject.DataSpace.Length : 0;
                isEnabled = theObject.InterruptsEnabled;
                events = (theObject.Events != null) ? theObject.Events.Count : 0;
                subscriptions = 0;
            }

            header(gl, x, ref y, "Process");
            highlight(gl, x, ref y, processName);
            print(gl, x, ref y, "Clock", clock.ToString());
            print(gl, x, ref y, "PC", pc.ToString());
            print(gl, x, ref y, "Stack", stack.ToString());
            print(gl, x, ref y, "CallStack", callStack.ToString());
            print(gl, x, ref y, "MessageQueue", messages.ToString());
            print(gl, x, ref y, "UpdateUnits", updateUnits.ToString());
            print(gl, x, ref y, "StandardInput", stdInput.ToString());
            print(gl, x, ref y, "StandardOutput", stdOutput.ToString());
            lineBreak(gl, x, ref y);

            header(gl, x, ref y, "Object");
            highlight(gl, x, ref y, objectName);
            print(gl, x, ref y, "ThisId", objectId.ToString());
            print(gl, x, ref y, "Region", region.ToString());
            print(gl, x, ref y, "Born", born.ToString());
            print(gl, x, ref y, "DataSpace", dataSpace.ToString());
            print(gl, x, ref y, "IsEnabled", isEnabled);
            print(gl, x, ref y, "Events", events.ToString());
            print(gl, x, ref y, "Subscriptions", subscriptions.ToString());
            lineBreak(gl, x, ref y);

            // Attributes appear only for elements. Color attributes become swatches, Bool
            // attributes become True or False, and every other type is cast to a string.
            if(theElement != null) {
                header(gl, x, ref y, "Attributes");
                foreach(KeyValuePair<string, Attribute> pair in theElement.Attributes) {
                    var key = pair.Key;
                    var attribute = pair.Value;

                    switch(attribute.Type) {
                        case LiquidClass.Color:
                            print(gl, x, ref y, key, attribute.CastToColor());
                            break;
                        case LiquidClass.Bool:
                            print(gl, x, ref y, key, attribute.CastToBool());
                            break;
                        default:
                            print(gl, x, ref y, key, attribute.CastToString());
                            break;
                    }
                }
            }
        }
    }
}
