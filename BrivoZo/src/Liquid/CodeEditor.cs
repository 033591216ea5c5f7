/*
 * Adds editing and compile, run and debug commands on top of CodeView. Constructor checks the code
 * object, runs the base setup, turns the cursor on and stores two flags. AttachMenus uses those
 * flags to decide which Run menu items and toolbar buttons to create. Menu and toolbar commands
 * come back as messages addressed to this editor. messageHandler forwards them to the owning
 * process, except "arguments", which opens an input box whose result onRunArguments stores in
 * codeArguments. Key presses aimed at the editor become edits on the code object, and keys it does
 * not handle fall through to the base handler.
 */
using System;

using Liquid = BrivoZo.Liquid;
using Sprockets = BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class CodeEditor : CodeView
    {
        /// <summary>
        /// Set only in Constructor. It decides whether a Compile item and button are created, and
        /// DetachMenus checks it again to know whether a compile button id exists to remove.
        /// </summary>
        protected Boolean canCompile;
        protected Boolean canDebug;

        /// <summary>
        /// Bar passed to the latest AttachMenus call. DetachMenus leaves it set and shutdown clears
        /// it.
        /// </summary>
        protected MenuBar menuBar;
        /// <summary>
        /// Built once, on the first AttachMenus call that has a menu bar, and re-added on later
        /// attaches. DetachMenus only takes it off the bar; shutdown returns it to the object pool.
        /// </summary>
        protected Menu runMenu;

        protected ToolBar toolBar;
        /// <summary>
        /// Item ids returned by AddButton and AddSeparator, kept so DetachMenus can remove exactly
        /// these items. They are reset to 0 after detaching.
        /// </summary>
        protected Int32 toolBarCompileButton;
        protected Int32 toolBarRunButton;
        protected Int32 toolBarDebugButton;
        protected Int32 toolBarSeparator;

        public Boolean CanCompile
        {
            get { return canCompile; }
        }

        public Boolean CanDebug
        {
            get { return canDebug; }
        }

        public CodeEditor(Exec.Sandbox sandbox, Int32 id) : base(sandbox, id)
        {
        }

        public override String Inspect()
        {
            return String.Format("CodeEditor (Size: {0}x{1})", documentWidth, documentHeight);
        }

        /// <summary>
        /// A null code object raises NullObject and returns before any base setup, leaving the
        /// flags false. The base four-argument Constructor must run before showCursor and the flags
        /// are set. ShowStatusBar comes last, once the view exists.
        /// </summary>
        public void Constructor(Int32 width, Int32 height, Code code, Boolean lineNumbers, Boolean canCompile, Boolean canDebug)
        {
            if (code == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor(width, height, code, lineNumbers);

            showCursor = true;

            this.canCompile = canCompile;
            this.canDebug = canDebug;

            ShowStatusBar();
        }

        /// <summary>
        /// The base attach runs first. The last string of each menu item and button is the message
        /// type that messageHandler switches on. The Compile item and its separator exist only when
        /// canCompile is set, and Debug only when canDebug is set. Toolbar buttons are created anew
        /// on every attach, unlike the menu.
        /// </summary>
        public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.AttachMenus(menuBar, toolBar);

            this.menuBar = menuBar;
            if (menuBar != null)
            {
                // run menu
                if (runMenu == null)
                {
                    runMenu = menuBar.NewMenu("Run");
                    if (canCompile)
                    {
                        runMenu.AddMenuItem(MenuState.Enabled, 0, "Compile", this, "compile");
                        runMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
                    }
                    runMenu.AddMenuItem(MenuState.Enabled, 0, "Run", this, "run");
                    if (canDebug)
                        runMenu.AddMenuItem(MenuState.Enabled, 0, "Debug", this, "debug");
                    runMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
                    runMenu.AddMenuItem(MenuState.Enabled, 0, "Arguments", this, "arguments");
                }
                menuBar.AddMenu(runMenu);
            }

            this.toolBar = toolBar;
            if (toolBar != null)
            {
                if (canCompile)
                {
                    toolBarCompileButton = toolBar.AddButton("Compile", 200, "Compile", this, "compile");
                }
                toolBarRunButton = toolBar.AddButton("Play", 201, "Run", this, "run");
                if (canDebug)
                {
                    toolBarDebugButton = toolBar.AddButton("Bug", 202, "Debug", this, "debug");
                }
                toolBarSeparator = toolBar.AddSeparator();
            }
        }

        /// <summary>
        /// Removes toolbar items in the reverse order AttachMenus added them, using the same flags
        /// to skip ids that were never created. The base detach runs last, mirroring AttachMenus,
        /// which calls the base first.
        /// </summary>
        public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            if (menuBar != null)
            {
                menuBar.RemoveMenu(runMenu);
            }

            if (toolBar != null)
            {
                toolBar.RemoveItem(toolBarSeparator);
                if (canDebug)
                {
                    toolBar.RemoveItem(toolBarDebugButton);
                }
                toolBar.RemoveItem(toolBarRunButton);
                if (canCompile)
                {
                    toolBar.RemoveItem(toolBarCompileButton);
                }

                this.toolBar = null;
                toolBarCompileButton = 0;
                toolBarRunButton = 0;
                toolBarDebugButton = 0;
                toolBarSeparator = 0;
            }

            base.DetachMenus(menuBar, toolBar);
        }

        #region menu events
        /// <summary>
        /// Callback for the input box opened by the "arguments" message. Only a ReturnValue of 1
        /// copies the typed text into codeArguments; any other result keeps the previous arguments.
        /// </summary>
        protected virtual void onRunArguments(Window window)
        {
            var inputBox = window as InputBox;
            if (window.ReturnValue == 1)
            {
                codeArguments = inputBox.GetInput();
            }
        }
        #endregion

        #region events
        /// <summary>
        /// Acts only when this editor is the key's target. Control with z, y, x or v maps to undo,
        /// redo, cut and paste. Any other Control combination, and any unhandled key, reaches the
        /// base handler.
        /// </summary>
        public override void onKeyDown(Object from, Object to, Int32 key)
        {
            if (to == this)
            {
                Boolean shiftKey = Sprockets.Input.ShiftKey;
                
                if (Sprockets.Input.ControlKey)
                {
                    switch (key)
                    {
                        case 'z':
                            code.Undo();
                            return;

                        case 'y':
                            code.Redo();
                            return;

                        case 'x':
                            code.Cut();
                            return;

                        case 'v':
                            code.Paste();
                            return;
                    }
                }

                else
                {
                    LiquidKey liquidKey = (LiquidKey)key;
                    switch (liquidKey)
                    {
                        case LiquidKey.Insert:
                            code.ToggleInsertMode();
                            return;

                        // Shift+Delete removes the whole line, and plain Delete removes the
                        // character to the right.
                        case LiquidKey.Delete:
                            {
                                if (!shiftKey) code.DeleteToRight(true);
                                else code.DeleteLine();
                            }
                            return;

                        case LiquidKey.Backspace:
                            code.DeleteToLeft();
                            return;

                        case LiquidKey.Enter:
                            {
                                // inherit indentation
                                int cursorIndex = code.CursorIndex;
                                // The two start indexes are taken with false and true; their
                                // difference is treated as the width of the current line's leading
                                // whitespace.
                                int startIndex = code.GetStartIndex(cursorIndex, false);
                                int endIndex = code.GetStartIndex(cursorIndex, true);
                                int indentation = endIndex - startIndex;
                                // The indent is capped at the cursor column. With 4 columns of
                                // indentation and the cursor at column 2, Enter prints a newline
                                // and then 2 spaces.
                                int indent = Math.Min(code.GetCursorX(), indentation);

                                code.Print('\n');

                                for (int i = 0; i < indent; i++) code.Print(' ', true);
                            }
                            return;

                        case LiquidKey.Tab:
                            code.Indent();
                            return;

                        case LiquidKey.ShiftTab:
                            code.Unindent();
                            return;

                        default:
                            // Only printable ASCII from 32 (space) to 126 (~) is typed. Other
                            // codes break out to the base handler.
                            if (key >= 32 && key <= 126)
                            {
                                code.Print((Char)key);
                                return;
                            }
                            break;
                    }
                }
            }

            base.onKeyDown(from, to, key);
        }
        #endregion

        #region message handling
        /// <summary>
        /// Only messages addressed to this editor are handled here. Run and debug pass the message
        /// parameters on to the process, while compile sends none. Unknown types, and messages
        /// meant for other objects, go to the base handler.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "compile":
                        SendMessage(process, "compile");
                        break;

                    case "run":
                        SendMessage(process, "run", message.Parameters);
                        break;

                    case "debug":
                        SendMessage(process, "debug", message.Parameters);
                        break;

                    case "arguments":
                        {
                            // only display if no other modal window showing
                            var appKit = process as AppKit;
                            // The request is also dropped when the process is not an AppKit. The
                            // box is titled with the app name and prefilled with the current
                            // codeArguments.
                            if (appKit != null && appKit.ModalWindow == null)
                                appKit.InputBox("Enter the arguments to pass.", appKit.Name, codeArguments, new WindowHandler(onRunArguments));
                        }
                        break;

                    default:
                        base.messageHandler(message);
                        break;
                }

                return;
            }

            base.messageHandler(message);
        }
        #endregion

        /// <summary>
        /// The run menu goes back to the pool before base shutdown. The bar references are cleared
        /// only after it.
        /// </summary>
        protected override void shutdown()
        {
            // free the menu
            sandbox.ObjectPool.Free(runMenu);
            runMenu = null;

            // shutdown object
            base.shutdown();

            // release references
            menuBar = null;
            toolBar = null;
        }
    }
}
