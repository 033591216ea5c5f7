/*
 * Runs a project editing window with a tab control for open documents on the left, a project
 * explorer on the right and a draggable vertical divider between them. Opening a project sets the
 * current directory, creates the Project, builds tab pages and hands the project to the explorer.
 * Messages addressed to the explorer are routed to item commands. The delete and rename prompts
 * carry the chosen item to their callbacks in a *passThru property. Divider events resize both
 * panes, keep minimum widths and restore the layout saved on collapse.
 */
using System;
using System.IO;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using Document = BrivoZo.Liquid.Document;


namespace BrivoZo.Liquid
{
    public class ProjectApp : ProjectKit
    {
        /// <summary>
        /// Starting and minimum explorer width in pixels; the clamp in eventHandler keeps an
        /// expanded explorer from going narrower.
        /// </summary>
        public const int EXPLORER_WIDTH = 320;

        protected ProjectExplorer projectExplorer;
        protected VerticalDivider verticalDivider;
        /// <summary>
        /// Divider x position and tab control width saved on collapse and restored on expand;
        /// leftPaneWidth and rightPaneWidth are the pane widths captured when a drag starts.
        /// </summary>
        protected int dividerX;
        protected int leftPaneWidth;
        protected int leftPaneWidthCollapsed;
        protected int rightPaneWidth;
        

        public ProjectApp(Sandbox sandbox, int id) : base(sandbox, id) { }


        public override string Inspect()
        {
            return "ProjectApp";
        }

        public void Constructor(string arguments)
        {
            base.Constructor(arguments);
        }

        public void Constructor(string path, string arguments)
        {
            base.Constructor(path, arguments);
        }


        protected override void setLiquidClass()
        {
            name = "ProjectApp";
        }

        protected override void init()
        {
            base.init();

        }

        /// <summary>
        /// Lays out three controls from the screen size with an 8-pixel margin. On a 1920-wide
        /// screen the tab control is 1920 - 320 - 24 = 1576 wide at x = 8. The explorer is
        /// right-aligned 8 pixels from the screen's right edge. The divider goes at 8 + 1576 + 1 =
        /// 1585 in the gap between them, one pixel higher and two pixels taller than the explorer.
        /// </summary>
        protected override void initControls()
        {
            var screenWidth = screen.BackingStore.Width;
            var screenHeight = screen.BackingStore.Height;
            const int EdgeMargin = 8;
            //Tab Control
            var width = screenWidth - EXPLORER_WIDTH - EdgeMargin - EdgeMargin - EdgeMargin;
            var height = screenHeight - EdgeMargin - EdgeMargin - MenuBar.HEIGHT - Program.ToolBarHeight;
            tabControl = sandbox.ObjectFactory.NewTabControl(width, height, thisId);
            tabControl.Show();
            tabControl.HAlign(HorizontalAlignment.Left);
            tabControl.VAlign(VerticalAlignment.Top);
            tabControl.Move(EdgeMargin, MenuBar.HEIGHT + Program.ToolBarHeight + EdgeMargin);
            tabControl.SetBorderColor(TAB_INACTIVE);
            tabControl.SetBackgroundColor(0x400080FF);
            //Project Explorer
            projectExplorer = sandbox.ObjectFactory.NewProjectExplorer(EXPLORER_WIDTH, screenHeight - EdgeMargin - EdgeMargin - MenuBar.HEIGHT - Program.ToolBarHeight, projectTerm, thisId);
            projectExplorer.Show();
            projectExplorer.HAlign(HorizontalAlignment.Right);
            projectExplorer.VAlign(VerticalAlignment.Top);
            projectExplorer.Move(screenWidth - EdgeMargin, MenuBar.HEIGHT + Program.ToolBarHeight + EdgeMargin);
            projectExplorer.SetBorderColor(TAB_INACTIVE);
            projectExplorer.SetBackgroundColor(0xFF303030);
            //Vertical divider
            verticalDivider = sandbox.ObjectFactory.NewVerticalDivider(projectExplorer.Height + 2, 6, thisId);
            verticalDivider.Show();
            verticalDivider.Move(EdgeMargin + width + 1, MenuBar.HEIGHT + Program.ToolBarHeight + 7);

            var treeView = projectExplorer.TreeView;
            // eventHandler passes every event to the base handler first, then acts on tree
            // double-clicks and divider events itself.
            SubscribeEvent(treeView, "treeViewSelected");
            SubscribeEvent(treeView, "treeViewClicked");
            SubscribeEvent(treeView, "treeViewDoubleClicked");

            SubscribeEvent(tabControl, "tabActive");
            SubscribeEvent(tabControl, "tabInactive");
            SubscribeEvent(tabControl, "tabAdd");
            SubscribeEvent(tabControl, "tabRemove");

            SubscribeEvent(verticalDivider, "dividerMove");
            SubscribeEvent(verticalDivider, "dividerMoved");
            SubscribeEvent(verticalDivider, "dividerCollapsed");
            SubscribeEvent(verticalDivider, "dividerExpanded");
        }

        /// <summary>
        /// The startup arguments are taken as the project path; an empty string opens no project.
        /// </summary>
        protected override void openFirstDocument(string arguments)
        {
            if (arguments == "")
            {
                return;
            }

            loadProject(arguments);
        }


        /// <summary>
        /// Frees the explorer and divider after the base reset; nulling both makes eventHandler's
        /// null checks skip them.
        /// </summary>
        protected override void reset()
        {
            base.reset();

            sandbox.ObjectPool.Free(projectExplorer);
            projectExplorer = null;
            sandbox.ObjectPool.Free(verticalDivider);
            verticalDivider = null;
        }

        protected override void resetForm()
        {
            base.resetForm();
        }

        /// <summary>
        /// The current directory is set to the project's folder before the Project is created,
        /// because Project.load lists the current directory to build its item list. Tab pages are
        /// built before the explorer is given the project.
        /// </summary>
        protected override void loadProject(string path)
        {
            var fullPath = fileManager.GetFullPath(path);

            var directory = Path.GetDirectoryName(fullPath);
            SetCurrentDirectory(directory);

            project = sandbox.ObjectFactory.NewProject(fullPath, thisId);

            createTabPages();

            projectExplorer.SetProject(project);
        }

        /// <summary>
        /// Acts only when the selected caption is in Contents, so an empty selection is ignored.
        /// The caption is stored on the message box as *passThru because onDeleteItem receives only
        /// the window.
        /// </summary>
        protected override void deleteProjectItem()
        {
            string caption = projectExplorer.GetSelected();
            var contents = project.Contents;
            if (contents != null && contents.Contains(caption))
            {
                this.MessageBox("Are you sure you want to permanently delete " + caption + "?", name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, onDeleteItem);
                modalWindow?.SetProperty("*passThru", caption);
            }
        }

        /// <summary>
        /// Same guard as deleteProjectItem. The input box is pre-filled with the current name, and
        /// onRenameItem and onPostRenameItem are passed as its callbacks.
        /// </summary>
        protected override void renameProjectItem()
        {
            string caption = projectExplorer.GetSelected();
            var contents = project.Contents;
            if (contents != null && contents.Contains(caption))
            {
                this.InputBox("What do you want to rename " + caption + " to?", name, caption, onRenameItem, onPostRenameItem);
                modalWindow?.SetProperty("*passThru", caption);
            }
        }

        /// <summary>
        /// On Yes, an open tab for the item is closed with its edits discarded before
        /// project.Delete removes the file and the list entry. Any other answer changes nothing.
        /// </summary>
        protected virtual void onDeleteItem(Window window)
        {
            if (window.ReturnValue == (int)MessageBoxSelection.Yes)
            {
                var caption = window.GetProperty("*passThru");

                var tabPage = tabControl.LookupTabPage(caption);
                if (tabPage != null)
                {
                    tabPage.Document.DiscardChanges();
                    removeTab(tabPage);
                }
                
                project.Delete(caption);
            }
        }

        /// <summary>
        /// passThruError is cleared on each call and set only when the new name already exists in
        /// the current directory. In that case nothing is renamed, and onPostRenameItem reads the
        /// flag. Otherwise the open document is renamed first, and then project.Rename moves the
        /// file and updates the lists.
        /// </summary>
        protected virtual void onRenameItem(Window window)
        {
            passThruError = false;
            var inputBox = window as InputBox;
            if (window.ReturnValue == (int)MessageBoxSelection.Ok)
            {
                var caption = window.GetProperty("*passThru");
                var newCaption = inputBox.GetInput();
                var newPath = currentDirectory + "\\" + newCaption;
                if (File.Exists(newPath))
                {
                    passThruError = true;
                    return;
                }

                var tabPage = tabControl.LookupTabPage(caption);
                if (tabPage != null)
                {
                    tabPage.Document.RenameFile(newCaption);
                }

                project.Rename(caption, newCaption);
            }
        }

        /// <summary>
        /// Shows the error only for an OK answer whose new name was rejected; its callback starts
        /// the rename again.
        /// </summary>
        protected virtual void onPostRenameItem(int returnValue)
        {
            if (returnValue == (int)MessageBoxSelection.Ok && passThruError)
            {
                this.MessageBox("That file already exists.", name, MessageBoxButtons.Ok, MessageBoxIcon.Error, 1, null, onPostRenameItemError);
            }
        }

        /// <summary>
        /// Sends renameProjectItem to the explorer, and messageHandler routes it back to
        /// renameProjectItem, so the prompt reopens for the still-selected item.
        /// </summary>
        protected virtual void onPostRenameItemError(int returnValue)
        {
            SendMessage(projectExplorer, "renameProjectItem", "");
        }


        /// <summary>
        /// An item already open in a tab is brought forward; otherwise it is loaded from the
        /// project folder.
        /// </summary>
        protected void projectExplorerDoubleClicked(string caption)
        {
            TabPage tabPage;
            if (tabControl.Contains(caption))
            {
                tabPage = tabControl.LookupTabPage(caption);
                tabControl.Activate(tabPage);
            }
            else
            {
                var path = project.DirectoryName + "\\" + caption;
                loadDocument(path);
            }
        }

        /// <summary>
        /// tabClose carries the tab page's object id in its parameters. A modified document keeps
        /// its tab and asks whether to save, but only when no modal window is already open;
        /// onTabClose handles the answer. An unmodified tab is removed unless it is busy.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            var type = message.Type;

            if (message.To == this && type == "tabClose")
            {
                var id = Util.Int(message.Parameters);
                var tabPage = sandbox.ObjectPool[id] as TabPage;
                var document = tabPage.Document;
                if (document != null && document.IsModified)
                {
                    if (modalWindow == null)
                    {
                        tabControl.Activate(tabPage);
                        this.MessageBox("Do you want to save changes?", name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, 1, onTabClose);
                    }
                    return;
                }

                if (!tabPage.IsBusy)
                {
                    removeTab(tabPage);
                }

                return;
            }

            // Messages addressed to the explorer with these four names are handled here and not
            // passed to the base handler. Other messages fall through.
            if (message.To == projectExplorer)
            {
                switch (type)
                {
                    case "createProjectItem":
                        createProjectItem();
                        return;
                    case "addProjectItem":
                        addProjectItem();
                        return;
                    case "renameProjectItem":
                        renameProjectItem();
                        return;
                    case "deleteProjectItem":
                        deleteProjectItem();
                        return;
                    default:
                        break;
                }
            }

            base.messageHandler(message);
        }

        /// <summary>
        /// A double-click opens only items present in Contents, and it returns before the divider
        /// checks.
        /// </summary>
        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);
            if (projectExplorer != null && evt.From == projectExplorer.TreeView && evt.Type == "treeViewDoubleClicked")
            {
                var caption = projectExplorer.GetSelected();
                var contents = project?.Contents;

                if (contents != null && contents.Contains(caption))
                {
                    projectExplorerDoubleClicked(caption);
                    return;
                }
            }

            if (verticalDivider != null && evt.From == verticalDivider)
            {
                switch (evt.Type)
                {
                    // The drag start records both widths, so dividerMoved applies its offset to
                    // these widths rather than to the current ones.
                    case "dividerMove":
                        leftPaneWidth = tabControl.Width;
                        rightPaneWidth = projectExplorer.Width;
                        break;
                    case "dividerMoved":
                        {
                            var offset = Util.Int(evt.Parameters);

                            var leftWidth = leftPaneWidth + offset;
                            var rightWidth = rightPaneWidth - offset;
                            // The left pane keeps at least half the screen, and the explorer at
                            // least EXPLORER_WIDTH unless collapsed. On a 1920 screen (min 960),
                            // with start widths 1576 and 320 and offset = -700: leftWidth = 876,
                            // so offset becomes -616, leftWidth = 960 and rightWidth = 936. The
                            // left limit wins when both are broken.
                            var minLeftWidth = Program.ScreenWidth / 2;

                            if (leftWidth < minLeftWidth || rightWidth < EXPLORER_WIDTH)
                            {
                                if (leftWidth < minLeftWidth)
                                {
                                    offset += minLeftWidth - leftWidth;
                                    leftWidth = minLeftWidth;
                                    rightWidth = rightPaneWidth - offset;
                                }
                                else if (!verticalDivider.IsCollapsed)
                                {
                                    // The offset is pulled back until the explorer is exactly
                                    // EXPLORER_WIDTH. With start widths 1576 and 320 and offset
                                    // 100, rightWidth is 220, so offset becomes 0 and the widths
                                    // stay 1576 and 320.
                                    offset -= EXPLORER_WIDTH - rightWidth;
                                    leftWidth = leftPaneWidth + offset;
                                    rightWidth = EXPLORER_WIDTH;
                                }
                            }

                            // The clamped offset is returned to the divider, and both panes are
                            // then resized to the clamped widths with their heights unchanged.
                            verticalDivider.ReturnMove(offset);

                            tabControl.Resize(leftWidth, tabControl.Height);
                            projectExplorer.Resize(rightWidth, projectExplorer.Height);
                        }
                        break;
                    case "dividerCollapsed":
                        // The divider position and tab width are saved for dividerExpanded before
                        // the divider is pushed against the right margin and the explorer is
                        // hidden.
                        dividerX = verticalDivider.GetAttribute("x-position").CastToInt();
                        leftPaneWidthCollapsed = tabControl.Width;
                        verticalDivider.ForceMove(screen.BackingStore.Width - 8 - verticalDivider.Thickness);
                        {
                            // The tab control reaches from its 8-pixel left margin to one pixel
                            // short of the divider. With width 1920 and thickness 6 the divider
                            // sits at 1906 and leftWidth = 1897.
                            int leftWidth = verticalDivider.GetAttribute("x-position").CastToInt() - 8 - 1;
                            tabControl.Resize(leftWidth, tabControl.Height);
                        }
                        projectExplorer.Hide();
                        break;
                    case "dividerExpanded":
                        // Restores the position and width saved by the last collapse; before any
                        // collapse, both stored values are still 0.
                        verticalDivider.ForceMove(dividerX);
                        tabControl.Resize(leftPaneWidthCollapsed, tabControl.Height);
                        projectExplorer.Show();
                        break;
                    default:
                        break;
                }
            }
        }


        protected override void shutdown()
        {
            // Frees the explorer and divider before the base shutdown.
            sandbox.ObjectPool.Free(projectExplorer);
            projectExplorer = null;
            sandbox.ObjectPool.Free(verticalDivider);
            verticalDivider = null;

            base.shutdown();
        }
    }
}
