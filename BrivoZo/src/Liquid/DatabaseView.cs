/*
 * Splits one view into a code editor on top and a text output pane below, separated by a
 * horizontal divider the user can drag, collapse or expand. Constructor copies the database and
 * code into pooled objects, builds both panes and the divider, and only then runs the base
 * Constructor. AttachMenus and DetachMenus add and remove a Run menu and toolbar buttons, and
 * MarkAsBusy switches the Start entries through updateMenus. Start and stop messages sent to this
 * view are forwarded to the process. shutdown frees every pooled object the view holds.
 */
using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    public class DatabaseView : View
    {
        /// <summary>
        /// Smallest height the bottom pane may get when the divider is dragged; the "dividerMoved"
        /// handler pushes the divider back to keep it.
        /// </summary>
        public const int TEXTVIEW_HEIGHT = 160;

        // For the menus
        protected MenuBar menuBar;
        protected Menu runMenu;

        // And the toolbar
        protected ToolBar toolBar;
        /// <summary>
        /// Ids returned by the toolbar, kept so DetachMenus can remove the same items; they are
        /// reset to 0 after removal.
        /// </summary>
        protected int toolBarRunButton;
        protected int toolBarStopButton;
        protected int toolBarSeparator;

        // But be aware, the toolbar might not exist

        // business logic fields
        protected bool isBusy;

        protected Database database;
        protected Code code;
        protected CodeEditor codeEditor;

        protected Text text;
        protected TextView textView;

        // used to split the different editors
        protected HorizontalDivider horizontalDivider;
        /// <summary>
        /// Divider position and top pane height saved on "dividerCollapsed" and put back on
        /// "dividerExpanded".
        /// </summary>
        protected int dividerY;
        /// <summary>
        /// Pane heights captured at the start of a drag; "dividerMoved" applies its delta to these
        /// snapshots, not to the current heights.
        /// </summary>
        protected int topPaneHeight;
        protected int topPaneHeightCollapsed;
        protected int bottomPaneHeight;

        #region properties

        public bool IsBusy { get { return isBusy; } }

        public CodeView CodeEditor { get { return codeEditor; } }

        public TextView TextView { get { return textView; } }

        #endregion properties

        #region construction

        // Constructor
        public DatabaseView(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override String Inspect()
        {
            return "DatabaseView";
        }

        // Constructors
        public void Constructor(int width, int height, Database database, Code code)
        {
            // check parameters
            if (database == null)
            {
                // Returns before any copy, child or base construction, so every field stays unset.
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            // we want to split the screen into two (more or less)
            int pane1Height = (int)Math.Round(height * 0.65f) - 4;
            // For height 600: pane1 = round(390) - 4 = 386 and pane2 = round(210) - 4 = 206, which
            // leaves an 8 pixel gap for the divider.
            int pane2Height = (int)Math.Round(height * 0.35f) - 4;

            // copy the params we receive, let this object own them
            this.database = sandbox.ObjectPool.Copy(database) as Database;
            // Both objects are copied into the pool so this view owns them and frees them in
            // shutdown.
            this.code = sandbox.ObjectPool.Copy(code) as Code;

            // create the individual components
            codeEditor = sandbox.ObjectFactory.NewCodeEditor(width, pane1Height, code,
                true, false, false, thisId);
            codeEditor.Show();
            codeEditor.HAlign(HorizontalAlignment.Left);
            codeEditor.VAlign(VerticalAlignment.Top);
            codeEditor.Move(0, 0);
            codeEditor.SetBorderColor(0xff808080);      // grey
            codeEditor.SetBackgroundColor(0xff101010);  // dark

            Font font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);

            text = sandbox.ObjectFactory.NewText(thisId);
            text.SetFont(font);
            textView = sandbox.ObjectFactory.NewTextView(width, pane2Height, text, thisId);
            textView.Show();
            textView.HAlign(HorizontalAlignment.Left);
            textView.VAlign(VerticalAlignment.Top);
            // The same 8 pixel offset below the top pane is used in Resize and in the divider
            // handlers.
            textView.Move(0, pane1Height + 8);
            textView.SetBorderColor(0xff808080);      // grey
            textView.SetBackgroundColor(0xff101010);  // dark

            // give the result to the parent
            Constructor(width, height, 0, 0);
            // The two panes fill the view, so its own scrollbars are hidden.
            HideHSB();
            HideVSB();
            SetBorderColor(0xff000000);  // standard black
            SetBackgroundColor(0x00000000);  // background is also the same as parent, and transparent

            isLocked = true;

            // put a separator
            horizontalDivider = sandbox.ObjectFactory.NewHorizontalDivider(codeEditor.Width + 2, 6, thisId);
            horizontalDivider.Show();
            // The divider sits below the menu bar and the editor's view height, plus 2 pixels.
            horizontalDivider.Move(0, Program.MenuBarHeight + codeEditor.ViewHeight + 1 + 1);
            // These four divider events are handled in eventHandler.
            SubscribeEvent(horizontalDivider, "dividerMove");
            SubscribeEvent(horizontalDivider, "dividerMoved");
            SubscribeEvent(horizontalDivider, "dividerCollapsed");
            SubscribeEvent(horizontalDivider, "dividerExpanded");
        }

        #endregion construction

        #region business logic

        public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.AttachMenus(menuBar, toolBar);

            this.menuBar = menuBar;
            // With no menu bar, the Run menu is neither built nor attached.
            if (menuBar != null)
            {
                // Build the Run menu, only the first time this method is called
                if (runMenu == null)
                {
                    // Item index 0 is "Start", which updateMenus enables or disables; "Stop" is
                    // never toggled.
                    runMenu = menuBar.NewMenu("Run");
                    runMenu.AddMenuItem(MenuState.Enabled, 0,
                        "Start", this, "start", "");
                    runMenu.AddMenuItem(MenuState.Enabled, 0,
                        "Stop", this, "stop", "");
                }

                // And attach to the menu bar
                menuBar.AddMenu(runMenu);
            }

            this.toolBar = toolBar;
            if (toolBar != null)
            {
                // Configure the toolbar, every time its called
                toolBarRunButton = toolBar.AddButton("Play", 200, "Start", this, "start");
                toolBarStopButton = toolBar.AddButton("Stop", 201, "Stop", this, "stop");
                toolBarSeparator = toolBar.AddSeparator();
            }
            // Toolbar buttons are added on every call, and their ids overwrite the earlier ones,
            // so each attach needs a matching detach.
            updateMenus();
        }

        private void updateMenus()
        {
            // Both runMenu and a toolbar are needed; without a toolbar the Start menu item is left
            // as it is.
            if (runMenu != null && toolBar != null)
            {
                if (isBusy)
                {
                    runMenu.GetMenuItem(0).Deactivate();
                    toolBar.DisableItem(toolBarRunButton);
                }
                else
                {
                    runMenu.GetMenuItem(0).Activate();
                    toolBar.EnableItem(toolBarRunButton);
                }
            }
        }

        public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            if (menuBar != null)
            {
                // runMenu is only removed here, not freed, so a later AttachMenus reuses it;
                // shutdown frees it.
                menuBar.RemoveMenu(runMenu);
            }

            if (toolBar != null)
            {
                // Items are removed in the reverse order to how AttachMenus added them.
                toolBar.RemoveItem(toolBarSeparator);
                toolBar.RemoveItem(toolBarStopButton);
                toolBar.RemoveItem(toolBarRunButton);
                // Clearing toolBar makes later updateMenus calls skip until the next attach.
                this.toolBar = null;
                this.toolBarRunButton = 0;
                this.toolBarStopButton = 0;
                this.toolBarSeparator = 0;
            }
            base.DetachMenus(menuBar, toolBar);
        }

        /// <summary>
        /// Called from outside to block a second Start while a run is in progress.
        /// </summary>
        public void MarkAsBusy(bool isBusy)
        {
            this.isBusy = isBusy;
            updateMenus();
        }

        #endregion business logic

        #region overrides

        /// <summary>
        /// Only widths follow the new size; each pane keeps its current height.
        /// </summary>
        public override void Resize(int width, int height)
        {
            base.Resize(width, height);

            // keep the pane heights, adapt the widths
            int pane1Height = codeEditor.Height;
            int pane2Height = textView.Height;

            codeEditor.Resize(width, pane1Height);
            codeEditor.Move(0, 0);

            textView.Resize(width, pane2Height);
            textView.Move(0, pane1Height + 8);
        }

        #endregion overrides

        #region events
        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            // Events from any other source are left to the base handler.
            if (horizontalDivider != null && evt.From == horizontalDivider)
            {
                switch (evt.Type)
                {
                    case "dividerMove":
                        topPaneHeight = codeEditor.Height;
                        bottomPaneHeight = textView.Height;
                        break;

                    case "dividerMoved":
                        // Example with this.height 600, topPaneHeight 386, bottomPaneHeight 206:
                        // delta -250 gives pane1 136, below minTop 200, so delta becomes -186,
                        // pane1 200, pane2 392.
                        int delta = Util.Int(evt.Parameters);
                        int pane1Height = topPaneHeight + delta;
                        int pane2Height = bottomPaneHeight - delta;

                        // check some constraints
                        int minTop = this.height / 3;
                        // Example: delta +100 gives pane1 486 and pane2 106, below 160, so delta
                        // drops by 54 to 46, pane1 432, pane2 160.
                        if (pane1Height < minTop || pane2Height < TEXTVIEW_HEIGHT)
                        {
                            if (pane1Height < minTop)
                            {
                                // would only show the top pane
                                // so we will show a minimum top pane
                                // and a minimum TextView
                                delta += (minTop - pane1Height);

                                // recalculate
                                pane1Height = minTop;
                                pane2Height = bottomPaneHeight - delta;
                            }
                            else
                            {
                                // would show all the top pane
                                // we need to bring back the divider
                                delta -= (TEXTVIEW_HEIGHT - pane2Height);

                                // recalculate
                                pane1Height = topPaneHeight + delta;
                                pane2Height = TEXTVIEW_HEIGHT;
                            }
                        }

                        // move the divider back to its new location
                        horizontalDivider.ReturnMove(delta);

                        // resize pane1
                        codeEditor.Resize(codeEditor.Width, pane1Height);
                        // The text view moves first, then takes its new height, again 8 pixels
                        // under the editor.
                        textView.Move(0, pane1Height + 8);
                        textView.Resize(textView.Width, pane2Height); // will resize the view
                        break;

                    case "dividerCollapsed":
                        // it will be hidden to the bottom of the window, but put one pixel
                        // back on the screen so it'll show up
                        this.dividerY = horizontalDivider.GetAttribute("y-position").CastToInt();
                        // Saved before the divider moves so "dividerExpanded" can restore both.
                        this.topPaneHeightCollapsed = codeEditor.Height;
                        // Pushes the divider to the bottom edge, leaving one pixel of it inside
                        // the view so it can still be clicked.
                        horizontalDivider.ForceMove(this.height - horizontalDivider.Thickness + 1);

                        // our pane1 will be given all the space
                        pane1Height = horizontalDivider.GetAttribute("y-position").CastToInt() - 1;
                        // The editor grows to just above the divider, and the text view is hidden
                        // instead of resized.
                        codeEditor.Resize(codeEditor.Width, pane1Height);
                        textView.Hide();
                        break;

                    case "dividerExpanded":
                        // Restores the position and editor height saved on collapse; if no
                        // collapse came first, both saved values are 0.
                        horizontalDivider.ForceMove(this.dividerY);
                        codeEditor.Resize(codeEditor.Width, this.topPaneHeightCollapsed);
                        textView.Show();
                        break;
                }
            }
        }

        protected override void messageHandler(Message message)
        {
            // Only "start" and "stop" addressed to this view are handled here, and they return
            // without reaching the base handler; all others go to the base.
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "start":
                        SendMessage(process, "start", message.Parameters);
                        return;

                    case "stop":
                        SendMessage(process, "stop", message.Parameters);
                        return;
                }
            }

            base.messageHandler(message);
        }

        #endregion events

        #region destruction

        protected override void shutdown()
        {
            // Freed here rather than in DetachMenus, since attach and detach may repeat over the
            // view's life.
            sandbox.ObjectPool.Free(runMenu);
            runMenu = null;

            sandbox.ObjectPool.Free(database);
            database = null;
            sandbox.ObjectPool.Free(code);
            code = null;
            sandbox.ObjectPool.Free(codeEditor);
            codeEditor = null;
            sandbox.ObjectPool.Free(text);
            text = null;
            sandbox.ObjectPool.Free(textView);
            textView = null;
            sandbox.ObjectPool.Free(horizontalDivider);
            horizontalDivider = null;

            // The menu bar and toolbar are passed in, not created here, so they are dropped
            // without being freed.
            base.shutdown();

            this.menuBar = null;
            this.toolBar = null;
        }

        public void SetSQLContents(String sql)
        {
            // Writes into this view's own Code copy; it fails once shutdown has set code to null.
            code.SetContents(sql);
        }

        #endregion destruction
    }
}
