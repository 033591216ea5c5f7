/*
 * Provides rich text editing on top of RichTextView. Keyboard shortcuts change style, colour, font
 * family and size on the rich text object. An Insert menu and a formatting toolbar send messages
 * that messageHandler turns into the same calls. The status bar gains the font name, size and
 * style flags. Attach and detach follow a fixed lifecycle: the Insert menu is built once and
 * reused, toolbar items are recreated on each attach, and their ids are kept so DetachMenus can
 * remove them in reverse order.
 */
using System;
using System.Linq;

using Liquid = BrivoZo.Liquid;
using Exec = BrivoZo.Exec;
using Sprockets = BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class RichTextEditor : RichTextView
    {
        /// <summary>
        /// Bar from the latest attach. Only shutdown clears it.
        /// </summary>
        protected MenuBar menuBar;
        /// <summary>
        /// Created on the first attach that has a menu bar, re-added on later attaches, taken off
        /// the bar by DetachMenus and returned to the object pool by shutdown.
        /// </summary>
        protected Menu insertMenu;

        protected ToolBar toolBar;
        /// <summary>
        /// Toolbar item ids returned when the buttons and separators were added. DetachMenus
        /// removes them and then sets them back to 0.
        /// </summary>
        protected Int32 toolBarBoldButton;
        protected Int32 toolBarItalicsButton;
        protected Int32 toolBarUnderlineButton;
        protected Int32 toolBarSeparator1;
        protected Int32 toolBarTextIncreaseButton;
        protected Int32 toolBarTextDecreaseButton;
        protected Int32 toolBarSeparator2;
        protected Int32 toolBarTextInsertPictureButton;
        protected Int32 toolBarSeparator3;

        public RichTextEditor(Exec.Sandbox sandbox, Int32 id) : base(sandbox, id)
        {
        }

        public override String Inspect()
        {
            return String.Format("RichTextEditor (Size: {0}x{1})", documentWidth, documentHeight);
        }

        /// <summary>
        /// A null rich text object raises NullObject and returns before base setup. The cursor and
        /// status bar are only enabled after the base constructor has run.
        /// </summary>
        public void Constructor(Int32 width, Int32 height, RichText richText)
        {
            if (richText == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            base.Constructor(width, height, richText);

            showCursor = true;

            ShowStatusBar();
        }

        /// <summary>
        /// The base attach runs first. Each button's last string is the message type that
        /// messageHandler handles, and the image button sends the same "insertImage" message as the
        /// Insert menu item. The three separators split the buttons into style, size and image
        /// groups.
        /// </summary>
        public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.AttachMenus(menuBar, toolBar);

            this.menuBar = menuBar;
            if (menuBar != null)
            {
                // insert menu
                if (insertMenu == null)
                {
                    insertMenu = menuBar.NewMenu("Insert");
                    insertMenu.AddMenuItem(MenuState.Enabled, 0, "Image", this, "insertImage");
                }

                menuBar.AddMenu(insertMenu);
            }

            this.toolBar = toolBar;
            if (toolBar != null)
            {
                toolBarBoldButton = toolBar.AddButton("Bold", 200, "Bold", this, "bold");
                toolBarItalicsButton = toolBar.AddButton("Italic", 201, "Italic", this, "italic");
                toolBarUnderlineButton = toolBar.AddButton("Underline", 202, "Underline", this, "underline");

                toolBarSeparator1 = toolBar.AddSeparator();
                toolBarTextIncreaseButton = toolBar.AddButton("TextIncrease", 203, "Text Increase", this, "textIncrease");
                toolBarTextDecreaseButton = toolBar.AddButton("TextDecrease", 204, "Text Decrease", this, "textDecrease");

                toolBarSeparator2 = toolBar.AddSeparator();
                toolBarTextInsertPictureButton = toolBar.AddButton("InsertPicture", 205, "Insert Image", this, "insertImage");

                toolBarSeparator3 = toolBar.AddSeparator();
            }
        }

        /// <summary>
        /// Removes the toolbar items in the exact reverse of the order they were added, then calls
        /// the base detach last. The Insert menu is only removed from the bar, not freed, so the
        /// next attach can reuse it.
        /// </summary>
        public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            if (menuBar != null)
            {
                menuBar.RemoveMenu(insertMenu);
            }

            if (toolBar != null)
            {
                toolBar.RemoveItem(toolBarSeparator3);
                toolBar.RemoveItem(toolBarTextInsertPictureButton);

                toolBar.RemoveItem(toolBarSeparator2);
                toolBar.RemoveItem(toolBarTextDecreaseButton);
                toolBar.RemoveItem(toolBarTextIncreaseButton);

                toolBar.RemoveItem(toolBarSeparator1);
                toolBar.RemoveItem(toolBarUnderlineButton);
                toolBar.RemoveItem(toolBarItalicsButton);
                toolBar.RemoveItem(toolBarBoldButton);

                this.toolBar = null;
                toolBarBoldButton = 0;
                toolBarItalicsButton = 0;
                toolBarUnderlineButton = 0;
                toolBarSeparator1 = 0;
                toolBarTextIncreaseButton = 0;
                toolBarTextDecreaseButton = 0;
                toolBarSeparator2 = 0;
                toolBarTextInsertPictureButton = 0;
                toolBarSeparator3 = 0;
            }

            base.DetachMenus(menuBar, toolBar);
        }

        /// <summary>
        /// The base status text is updated first. secondaryStatusBar is then reassigned, not
        /// appended to, with the font name, the font size and one slot each for bold, italic and
        /// underline. A dash marks a style that is off, so a 12-point font with only bold on ends
        /// in "12  B  -  -  ".
        /// </summary>
        protected override void updateStatusBar()
        {
            base.updateStatusBar();
            
            // font
            secondaryStatusBar = String.Format("{0}  {1}  ", richText.Font.FontName, richText.Font.FontSize);

            // formatting
            secondaryStatusBar += richText.IsBold ? "B  " : "-  ";
            secondaryStatusBar += richText.IsItalic ? "I  " : "-  ";
            secondaryStatusBar += richText.IsUnderline ? "U  " : "-  ";
        }

        #region menu events
        /// <summary>
        /// Builds the dialog filter from the file manager's image filter followed by an all-files
        /// entry. It passes default filter index 1 and the "*.png" pattern to the dialog.
        /// </summary>
        protected void menuInsertImage()
        {
            // set the filter
            string imageFilter = "*.png";
            string filter = process.FileManager.GetFilter(DataType.Image) + "|All files (*.*)|*.*";

            // show the open file dialog
            int defaultFilter = 1;
            String path = Program.OpenFileDialog(filter, true, imageFilter, defaultFilter, "");
            process.LastTime = Program.AtomicClock;        // file dialogs pause the thread
            // An empty path means no file was chosen, so nothing is inserted.
            if (path == "") return;

            // The image is created with this object as owner, printed at the cursor, and freed
            // straight away, so this method keeps no reference to it.
            Image image = sandbox.ObjectFactory.NewImage(path, thisId);
            richText.Print(image);
            sandbox.ObjectPool.Free(image);
        }
        #endregion

        #region events
        /// <summary>
        /// Acts only when this editor is the key's target. Control combinations cover editing,
        /// style toggles, ten colours, four font families and size steps. Without Control, Enter
        /// only prints a newline: no indentation is carried over. Printable ASCII from 32 to 126 is
        /// typed, and everything else falls to the base handler.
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
                            richText.Undo();
                            return;

                        case 'y':
                            richText.Redo();
                            return;

                        case 'x':
                            richText.Cut();
                            return;

                        case 'v':
                            richText.Paste();
                            return;

                        case 'b':
                            richText.ChangeBold();
                            return;

                        case 'i':
                            richText.ChangeItalic();
                            return;

                        case 'u':
                            richText.ChangeUnderline();
                            return;

                        case '1':
                            // The digit keys 1 to 9 and then 0 pick named colours from the colour
                            // lookup table, running from black through gray, silver and white to
                            // red, orange, yellow, green, blue and purple.
                            richText.ChangeColor(Sprockets.Color.CLUT["black"]);
                            return;

                        case '2':
                            richText.ChangeColor(Sprockets.Color.CLUT["gray"]);
                            return;

                        case '3':
                            richText.ChangeColor(Sprockets.Color.CLUT["silver"]);
                            return;

                        case '4':
                            richText.ChangeColor(Sprockets.Color.CLUT["white"]);
                            return;

                        case '5':
                            richText.ChangeColor(Sprockets.Color.CLUT["red"]);
                            return;

                        case '6':
                            richText.ChangeColor(Sprockets.Color.CLUT["orange"]);
                            return;

                        case '7':
                            richText.ChangeColor(Sprockets.Color.CLUT["yellow"]);
                            return;

                        case '8':
                            richText.ChangeColor(Sprockets.Color.CLUT["green"]);
                            return;

                        case '9':
                            richText.ChangeColor(Sprockets.Color.CLUT["blue"]);
                            return;

                        case '0':
                            richText.ChangeColor(Sprockets.Color.CLUT["purple"]);
                            return;

                        case '!':
                            {
                                // Each of the key codes !, @, # and $ selects a font family
                                // resource by name from the sandbox.
                                FontFamily fontFamily = sandbox.GetResourceFontFamily("Sans");
                                richText.ChangeFontFamily(fontFamily);
                            }
                            return;

                        case '@':
                            {
                                FontFamily fontFamily = sandbox.GetResourceFontFamily("Code");
                                richText.ChangeFontFamily(fontFamily);
                            }
                            return;

                        case '#':
                            {
                                FontFamily fontFamily = sandbox.GetResourceFontFamily("Barlow");
                                richText.ChangeFontFamily(fontFamily);
                            }
                            return;

                        case '$':
                            {
                                FontFamily fontFamily = sandbox.GetResourceFontFamily("Metropolis");
                                richText.ChangeFontFamily(fontFamily);
                            }
                            return;

                        case '[':
                            // Font size changes in steps of 4, the same step the toolbar size
                            // buttons use.
                            richText.DecreaseFontSize(4);
                            return;

                        case ']':
                            richText.IncreaseFontSize(4);
                            return;
                    }
                }

                else
                {
                    switch ((LiquidKey)key)
                    {
                        case LiquidKey.Insert:
                            richText.ToggleInsertMode();
                            return;

                        case LiquidKey.Delete:
                            {
                                // Shift+Delete removes the whole line, and plain Delete removes
                                // the character to the right.
                                if (!shiftKey) richText.DeleteToRight(true);
                                else richText.DeleteLine();
                            }
                            return;
                            
                        case LiquidKey.Backspace:
                            richText.DeleteToLeft();
                            return;

                        case LiquidKey.Enter:
                            richText.Print('\n');
                            return;

                        case LiquidKey.Tab:
                            richText.Indent();
                            return;

                        case LiquidKey.ShiftTab:
                            richText.Unindent();
                            return;

                        default:
                            if (key >= 32 && key <= 126)
                            {
                                richText.Print((Char)key);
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
        /// Each recognised type addressed to this editor returns after acting. Other types, and
        /// messages addressed elsewhere, reach the base handler.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "bold":
                        richText.ChangeBold();
                        return;

                    case "italic":
                        richText.ChangeItalic();
                        return;

                    case "underline":
                        richText.ChangeUnderline();
                        return;

                    case "textIncrease":
                        richText.IncreaseFontSize(4);
                        return;

                    case "textDecrease":
                        richText.DecreaseFontSize(4);
                        return;

                    case "insertImage":
                        menuInsertImage();
                        return;
                }
            }

            base.messageHandler(message);
        }
        #endregion

        /// <summary>
        /// The Insert menu is returned to the pool before base shutdown. The bar references are
        /// cleared afterwards.
        /// </summary>
        protected override void shutdown()
        {
            // free the menu
            sandbox.ObjectPool.Free(insertMenu);
            insertMenu = null;

            // shutdown object
            base.shutdown();

            // release references
            menuBar = null;
            toolBar = null;
        }
    }
}
