/*
 * Draws a popup menu of rows into an Ortho surface and turns a mouse release into the chosen row's
 * action. Render measures all items to size the box, paints each row by its MenuState, registers
 * each row as a numbered depth region, and on hover records that row in currOption and opens its
 * submenu by pool id. onMouseUp then reads currOption, so it acts on whatever row the latest
 * Render marked. Enabled rows broadcast menuHide and send their message, while Checked and
 * Unchecked rows toggle and echo. Submenus are other Menu objects moved next to the hovered row
 * and drawn after this menu's rows.
 */
using OpenTK;

using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class Menu : GraphicElement
    {
        protected string caption;

        /// <summary>
        /// 1-based index of the hovered clickable row from the last Render, 0 when there is none;
        /// onMouseUp indexes menuItems with currOption - 1.
        /// </summary>
        protected int currOption;
        /// <summary>
        /// Pool id of the submenu that is open, 0 when there is none; Render moves and draws that
        /// Menu after its own rows.
        /// </summary>
        protected int subMenu;

        /// <summary>
        /// Rows in display order; a row's position in this list is its region number minus one.
        /// </summary>
        protected System.Collections.Generic.List<MenuItem> menuItems;

        public string Caption
        {
            get
            {
                return caption;
            }

            set
            {
                caption = value;
            }
        }

        public Menu( Exec.Sandbox sandbox, int id ) : base( sandbox, id ) { }

        public override string Inspect()
        {
            return "Menu";
        }

        /// <summary>
        /// Must run before any member that touches menuItems, since the list is created here;
        /// registering menuHide lets onMouseUp broadcast it.
        /// </summary>
        public void Constructor( string caption )
        {
            Constructor();

            this.caption = caption;

            currOption = 0;
            subMenu = 0;

            menuItems = new System.Collections.Generic.List<MenuItem>();

            Priority = 0x7FFFFFFE;

            RegisterEvent( "menuHide" );
        }

        /// <summary>
        /// Uses the owning process as the item's first responder. An icon outside 0..255 raises
        /// IllegalQuantity and returns null without adding anything; icon 0 means Render draws no
        /// icon for the row.
        /// </summary>
        public MenuItem AddMenuItem( MenuState state, int icon, string text, string messageBody, string messageData = "" )
        {
            if ( ( icon < 0 ) || ( icon > 255 ) )
            {
                RaiseError( ErrorCode.IllegalQuantity, "" );
                return null;
            }

            MenuItem menuItem = new MenuItem( state, icon, text, process, messageBody, messageData );
            menuItems.Add( menuItem );

            return menuItem;
        }

        /// <summary>
        /// Same checks as the other overload but with an explicit first responder; if it is null,
        /// onMouseUp sends to the menu itself.
        /// </summary>
        public MenuItem AddMenuItem( MenuState state, int icon, string text, Object firstResponder, string messageBody, string messageData = "" )
        {
            if ( ( icon < 0 ) || ( icon > 255 ) )
            {
                RaiseError( ErrorCode.IllegalQuantity, "" );
                return null;
            }

            MenuItem menuItem = new MenuItem( state, icon, text, firstResponder, messageBody, messageData );
            menuItems.Add( menuItem );

            return menuItem;
        }

        public void Clear()
        {
            menuItems.Clear();
        }

        /// <summary>
        /// An index out of range, such as 3 in a three-item menu, raises IllegalQuantity and
        /// returns null.
        /// </summary>
        public MenuItem GetMenuItem( int index )
        {
            if ( ( index < 0 ) || ( index >= menuItems.Count ) )
            {
                RaiseError( ErrorCode.IllegalQuantity, "" );
                return null;
            }

            return menuItems[index];
        }

        public void RemoveMenuItem( MenuItem menuItem )
        {
            menuItems.Remove( menuItem );
        }

        /// <summary>
        /// An empty menu returns before any drawing, so it registers no regions and leaves
        /// currOption as it was.
        /// </summary>
        public void Render( Ortho gl )
        {
            if ( menuItems.Count == 0 )
                return;

            const int iconColumn = 31;

            int x1, y1, x2, y2;
            int fullWidth, fullHeight;
            int option;
            int optionY, optionHeight;
            int textX, textCenterY;
            bool isClickable;
            
            Font font = sandbox.GetResourceFont( "Sans", 15, FontFamily.Style.Regular );
            gl.SetFont( font );
            gl.SetTileSet( sandbox.GetResourceTileSet( "Icons" ) );

            const int submenuColumn = 16;
            const int textPadding = 16;

            const int optionPadding = 20;

            int textColumn = 128; // this is for menu with no submenus;

            fullHeight = 0;
            // The first pass sizes the box. textColumn grows by textPadding for each item that has
            // a submenu and is then raised to the widest text; each row adds 10 for a separator or
            // the font height plus optionPadding otherwise. With a font height of 18, two text
            // rows and one separator give 38 + 38 + 10 = 86.
            foreach ( MenuItem menuItem in menuItems )
            {
                int textWidth = font.GetWidth( menuItem.Text );
                if ( menuItem.Menu != 0 )
                    textColumn += textPadding;
                if ( textWidth > textColumn )
                    textColumn = textWidth;

                if ( menuItem.State == MenuState.Separator )
                    fullHeight += 10;
                else
                    fullHeight += font.GetHeight() + optionPadding;
            }

            x1 = 0;
            y1 = 0;
            // With textColumn still 128 the box is 128 + 31 + 16 + 16 = 191 wide; y2 adds 1
            // because the rows start at y1 + 1.
            x2 = x1 + textColumn + iconColumn + textPadding + submenuColumn;
            y2 = y1 + fullHeight + 1;
            fullWidth = x2 - x1;

            // Background
            gl.Ink = 0xFF000000;
            gl.Rectangle( x1, y1, x2, y2 );

            // Options
            option = 0;
            // Reset on each frame, so a row stays selected only while the pointer is over it
            // during this Render.
            currOption = 0;

            optionY = y1 + 1;
            // Carried across iterations; each non-separator state sets it before the hover check
            // below reads it.
            isClickable = false;
            foreach ( MenuItem menuItem in menuItems )
            {
                if ( menuItem.State == MenuState.Separator )
                    optionHeight = 10;
                else
                    optionHeight = font.GetHeight() + optionPadding;

                textCenterY = optionY + optionHeight / 2;

                // Icon column
                gl.Ink = 0xF8C0C0C0;
                // Both column backgrounds are painted before the row's content, so the text and
                // icon draw over them.
                gl.RectangleFill( x1 + 1, optionY, x1 + iconColumn - 1, optionY + optionHeight - 1 );

                // Text column
                gl.Ink = 0xFFFFFFFF;
                gl.RectangleFill( x1 + iconColumn, optionY, x2 - 1, optionY + optionHeight - 1 );

                if ( menuItem.State == MenuState.Separator )
                {
                    gl.Ink = 0xFFAAAAAA;
                    gl.Line( x1 + iconColumn + 4, textCenterY, x2 - 4, textCenterY );

                    // mouse leave the submenu => close
                    if ( IsHoverOnly && ( GetHoverRegion == option + 1 ) )
                        subMenu = 0;
                }
                else // MenuState.Disabled..Checked
                {
                    // iconX centres the icon in the icon column; the text starts half a
                    // submenuColumn past that column.
                    int iconX = x1 + iconColumn / 2 - 1;
                    textX = x1 + iconColumn + submenuColumn / 2;
                    // Disabled and Grayed rows print but are not clickable, so hovering them
                    // neither highlights them nor opens a submenu. Checked always draws the check
                    // tile instead of the item's icon, and Unchecked draws no icon.
                    switch ( menuItem.State )
                    {
                        case MenuState.Disabled:
                            {
                                gl.Ink = 0xFF000000;
                                if ( menuItem.Icon != 0 )
                                    gl.CenterTile( iconX, textCenterY, menuItem.Icon );
                                gl.Print( textX, textCenterY, menuItem.Text, HorizontalAlignment.Left, VerticalAlignment.Center );
                                isClickable = false;
                            }
                            break;
                        case MenuState.Grayed:
                            {
                                gl.Ink = 0xFF808080;
                                if ( menuItem.Icon != 0 )
                                    gl.CenterTile( iconX, textCenterY, menuItem.Icon );
                                gl.Print( textX, textCenterY, menuItem.Text, HorizontalAlignment.Left, VerticalAlignment.Center );
                                isClickable = false;
                            }
                            break;
                        case MenuState.Enabled:
                            {
                                gl.Ink = 0xFF000000;
                                if ( menuItem.Icon != 0 )
                                    gl.CenterTile( iconX, textCenterY, menuItem.Icon );
                                gl.Print( textX, textCenterY, menuItem.Text, HorizontalAlignment.Left, VerticalAlignment.Center );
                                isClickable = true;
                            }
                            break;
                        case MenuState.Checked:
                            {
								gl.Ink = 0xFF000000;
                                gl.CenterTile( iconX, textCenterY, 76 ); // check
                                gl.Print( textX, textCenterY, menuItem.Text, HorizontalAlignment.Left, VerticalAlignment.Center );
                                isClickable = true;
                            }
                            break;
                        case MenuState.Unchecked:
                            {
                                gl.Ink = 0xFF000000;
                                gl.Print( textX, textCenterY, menuItem.Text, HorizontalAlignment.Left, VerticalAlignment.Center );
                                isClickable = true;
                            }
                            break;
                    }

                    // submenu indicator
                    if ( menuItem.Menu != 0 )
                    {
                        gl.CenterTile( x2 - iconColumn / 2, textCenterY, 2 ); // arrow
                    }

                    // mouse enter => open this submenu, close others (opened from parent-menu), change background color
                    if ( IsHoverOnly && ( GetHoverRegion == option + 1 ) )
                    {
                        // Hovering any non-separator row first closes the open submenu; only a
                        // clickable row then takes currOption, the highlight and its own submenu
                        // id.
                        subMenu = 0;
                        if ( isClickable )
                        {
                            currOption = option + 1;

                            gl.Ink = 0x55C46830;
                            gl.RectangleFill( x1 + 1, optionY, x2 - 1, optionY + optionHeight - 1 );

                            subMenu = menuItem.Menu;
                        }

                        // set submenu's coords
                        if ( subMenu != 0 )
                        {
                            // Places the submenu with its left edge at this menu's right edge, one
                            // pixel above the top of the hovered row.
                            Menu menu = sandbox.ObjectPool[subMenu] as Menu;
                            menu.Move( x2 - x1, optionY - 1 );
                        }
                    }
                }

                // Registers the row as region option + 1 for hit testing; GetHoverRegion is
                // compared against this same numbering above.
                gl.DepthLink( thisId, option + 1 );
                gl.GhostRectangle( x1 + 1, optionY, x2 - 1, optionY + optionHeight - 1 );

                option++;
                optionY += optionHeight;
            }

            // Drawn after all rows so the submenu lies over this menu.
            if ( subMenu != 0 )
            {
                Menu menu = sandbox.ObjectPool[subMenu] as Menu;
                menu.VRender( menu.LiquidClass, gl );
            }
        }

        /// <summary>
        /// Acts only when the release lands on this menu and the last Render left a hovered
        /// clickable row.
        /// </summary>
        public override void onMouseUp( Object from, Object to, int region )
        {
            if ( to == this && currOption != 0 )
            {
                MenuItem selectedItem = menuItems[currOption - 1];
                Object firstResponder = selectedItem.FirstResponder;
                if ( firstResponder == null )
                    firstResponder = this;
                string messageBody = selectedItem.MessageBody;
                string messageData = selectedItem.MessageData;

                switch ( selectedItem.State )
                {
                    case MenuState.Enabled:
                        {
                            BroadcastEvent( "menuHide", "" );
                            // A Widget responder gets the message through its own SendMessage, and
                            // any other responder through the menu's.
                            if ( ( firstResponder as Widget ) == null )
                                SendMessage( firstResponder, messageBody, messageData );
                            else
                                ( firstResponder as Widget ).SendMessage( firstResponder, messageBody, messageData );
                        }
                        break;
                    case MenuState.Checked:
                        {
                            // Toggling only changes the item's state, which the next Render shows;
                            // the message goes out through EchoMessage and not to the first
                            // responder. Rows in other states do nothing here.
                            selectedItem.State = MenuState.Unchecked;

                            EchoMessage( messageBody, messageData );
                        }
                        break;
                    case MenuState.Unchecked:
                        {
                            selectedItem.State = MenuState.Checked;

                            EchoMessage( messageBody, messageData );
                        }
                        break;
                }

                menuItems[currOption - 1] = selectedItem;
            }
        }

        protected override void shutdown()
        {
            menuItems = null;

            base.shutdown();
        }

        /// <summary>
        /// Plain data for one row. Menu holds a submenu's pool id, with 0 for none, and new items
        /// start at 0.
        /// </summary>
        public class MenuItem
        {
            public MenuState State;
            public int Icon;
            public string Text;
            public Object FirstResponder;
            public string MessageBody;
            public string MessageData;
            public int Menu;

            public MenuItem( MenuState state, int icon, string text, Object firstResponder, string messageBody, string messageData )
            {
                State = state;
                this.Icon = icon;
                this.Text = text;
                FirstResponder = firstResponder;
                MessageBody = messageBody;
                MessageData = messageData;

                this.Menu = 0;
            }

            /// <summary>
            /// Only moves Grayed to Enabled; any other state is left unchanged.
            /// </summary>
            public void Activate()
            {
                if ( State == MenuState.Grayed )
                    State = MenuState.Enabled;
            }

            /// <summary>
            /// The reverse of Activate: Enabled becomes Grayed, and other states are unchanged.
            /// </summary>
            public void Deactivate()
            {
                if ( State == MenuState.Enabled )
                    State = MenuState.Grayed;
            }
        }
    }
}
