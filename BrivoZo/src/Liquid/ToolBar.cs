/*
 * Lays out a horizontal strip of items (icon buttons, plasma swatches, text fields and separators)
 * and turns clicks on them into messages. The Add methods append an Item, add its width to a
 * running total and return its index; RemoveItem subtracts it and frees the item's pooled image
 * and font, so later indexes shift down. render walks the items left to right from a start chosen
 * by the alignment, and each drawer ties its hit area to the item's region through DepthLink.
 * onClicked and Inspect(region) map a region back to an item with find. Constructor must run
 * first, as it creates the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class ToolBar : GraphicElement
    {
        protected const int GAP = 4;

        /// <summary>
        /// Sum of item widths, kept by the add and remove methods and used to place the strip in
        /// render.
        /// </summary>
        protected int width;
        /// <summary>
        /// Width of the white backing; zero means render draws no backing.
        /// </summary>
        protected int minWidth;
        protected int height;
        protected HorizontalAlignment horizontalAlignment;
        protected List<Item> items;

		public List<Item> Items
		{
			get { return items; }
		}

        public ToolBar(Sandbox sandbox, int id) : base(sandbox, id)
        {

        }

        public override string Inspect()
        {
            return "ToolBar";
        }

        /// <summary>
        /// Describes the item under a region: its Tag when set, otherwise its ToString. A region of
        /// 0 or below, or one no item has, gives "ToolBar".
        /// </summary>
        public string Inspect(int region)
        {
            string s = "ToolBar";

            if (region > 0)
            {
                foreach (Item item in items)
                {
                    if (region == item.Region)
                    {
                        if (item.Tag != "")
                            return item.Tag;
                        else
                            return item.ToString();
                    }
                }
            }

            return s;
        }

        public void Constructor(int minWidth, int height, HorizontalAlignment horizontalAlignment)
        {
            Constructor();

            this.minWidth = minWidth;
            this.height = height;
            this.horizontalAlignment = horizontalAlignment;

            width = 0;

            items = new List<Item>();
        }

        private Item find(int region)
        {
            // First item with the region, or null; later items sharing that region are not
            // reached.
            return items.Where(x => x.Region == region).FirstOrDefault();
        }

        /// <summary>
        /// Button width is the image width plus 8, e.g. a 16-pixel icon takes 24 and is drawn 4
        /// pixels in. The image comes from the sandbox's resources under key, and key is kept as
        /// the item's Text.
        /// </summary>
        public int AddButton(string key, int region, string tag = "", Object firstResponder = null, string messageType = "")
        {
            Image keyImage = sandbox.GetResourceImage(key);

            sandbox.ObjectPool.Copy(keyImage);

            Item item = new Item
            {
                Enabled = true,
                Type = ToolBarType.Button,
                Width = keyImage.Width + 8,
                Background = 0x00000000,
                Button = keyImage,
                Region = region,
                FirstResponder = firstResponder,
                MessageType = messageType,
                Font = null,
                Text = key,
                Tag = tag
            };

            items.Add(item);

            width += item.Width;

            return items.Count - 1;
        }

        /// <summary>
        /// Plasma items are a fixed 28 pixels wide and have no message type, so clicks on them send
        /// nothing.
        /// </summary>
        public int AddPlasma(int region, string tag = "")
        {
            Item item = new Item
            {
                Enabled = true,
                Type = ToolBarType.Plasma,
                Width = 28,
                Background = 0x00000000,
                Button = null,
                Region = region,
                FirstResponder = null,
                MessageType = "",
                Font = null,
                Text = "",
                Tag = tag
            };

            items.Add(item);

            width += item.Width;

            return items.Count - 1;
        }

        /// <summary>
        /// Separators are 4 pixels wide and take their region from the current item count instead
        /// of from the caller.
        /// </summary>
        public int AddSeparator()
        {
            Item item = new Item
            {
                Enabled = true,
                Type = ToolBarType.Separator,
                Width = 4,
                Background = 0x00000000,
                Button = null,
                Region = items.Count,
                FirstResponder = null,
                MessageType = "",
                Font = null,
                Text = "",
                Tag = "Separator"
            };

            items.Add(item);

            width += item.Width;

            return items.Count - 1;
        }

        /// <summary>
        /// The font gets a pool copy that RemoveItem frees later. As with separators, the region is
        /// the item count at the time of adding, e.g. the third item gets region 2.
        /// </summary>
        public int AddText(Font font, string text, int width, string tag = "", uint background = 0xFFFFFDE0)
        {
            sandbox.ObjectPool.Copy(font);

            Item item = new Item
            {
                Enabled = true,
                Type = ToolBarType.Text,
                Width = width,
                Background = background,
                Button = null,
                Region = items.Count,
                FirstResponder = null,
                MessageType = "",
                Font = font,
                Text = text,
                Tag = tag
            };

            items.Add(item);

            this.width += item.Width;

            return items.Count - 1;
        }

        /// <summary>
        /// Removes index 0 until the list is empty, so each item's image and font go back to the
        /// pool.
        /// </summary>
        public void ClearItems()
		{
            while (items.Count != 0)
                RemoveItem(0);
		}

        /// <summary>
        /// Disabled buttons draw in grey and clicks on a disabled item are ignored; the item keeps
        /// its place and width.
        /// </summary>
        public void DisableItem(int index)
        {
            items[index].Enabled = false;
        }

        public void DisableAll()
        {
            for (int i = 0; i < items.Count; ++i)
                items[i].Enabled = false;
        }

        public void EnableItem(int index)
        {
            items[index].Enabled = true;
        }

        public void EnableAll()
        {
            for (int i = 0; i < items.Count; ++i)
                items[i].Enabled = true;
        }

        public void RemoveItem(int index)
        {
            Item item = items[index];

            this.width -= item.Width;

            sandbox.ObjectPool.Free(item.Button);
            item.Button = null;

            sandbox.ObjectPool.Free(item.Font);
            item.Font = null;

            items.RemoveAt(index);
        }

        /// <summary>
        /// Frees the old image, loads the new one from resources and recomputes the item's Width as
        /// AddButton does.
        /// </summary>
        public void SetButton(int index, string key, string tag = "")
        {
            Item item = items[index];

            sandbox.ObjectPool.Free(item.Button);
            item.Button = null;

            Image keyImage = sandbox.GetResourceImage(key);

            sandbox.ObjectPool.Copy(keyImage);

            item.Width = keyImage.Width + 8;
            item.Button = keyImage;
            item.Tag = tag;

            items[index] = item;
        }

        /// <summary>
        /// Only the text changes; the item width stays and renderText trims long text to fit it.
        /// </summary>
        public void SetText(int index, string text)
        {
            Item item = items[index];

            item.Text = text;

            items[index] = item;
        }

        /// <summary>
        /// Acts only on an enabled item with a message type. The message goes to the item's
        /// FirstResponder, or to the toolbar when none was given; a Widget target sends it through
        /// its own SendMessage, any other target through the toolbar's.
        /// </summary>
        public override void onClicked(Object from, Object to, int region)
        {
            Item item = find(region);

            if (item != null && item.Enabled && item.MessageType != "")
            {
                Object target = item.FirstResponder;

                if (target == null)
                    target = this;

                Widget asWidget = target as Widget;

                if (asWidget == null)
                {
                    SendMessage(target, item.MessageType, "");
                }
                else
                {
                    asWidget.SendMessage(target, item.MessageType, "");
                }
            }
        }

        protected override void render(Ortho gl)
        {
            // x is the left edge relative to the element's origin: Left starts at 0, Center at
            // minus half the total, Right at minus the total, e.g. a 100-wide strip centred starts
            // at -50.
            int x = 0;

            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    x -= this.width / 2;
                    break;
                case HorizontalAlignment.Right:
                    x -= this.width;
                    break;
                case HorizontalAlignment.Left:
                    break;
            }

            if (this.minWidth != 0)
            {
                // The backing spans the larger of total and minimum width, and its height is
                // Program.ToolBarHeight rather than this.height.
                int effectiveWidth = this.width < this.minWidth ? this.minWidth : this.width;
                int x1 = x;
                int x2 = x1 + effectiveWidth - 1;

                gl.Ink = 0xFFFFFFFF;
                gl.RectangleFill(x1, 0, x2, Program.ToolBarHeight - 1);
            }

            foreach (Item item in items)
            {
                int w = item.Width;

                switch (item.Type)
                {
                    case ToolBarType.Plasma:
                        renderPlasma(gl, item.Enabled, x, w, this.height, item.Region);
                        break;
                    case ToolBarType.Button:
                        renderButton(gl, item.Enabled, x, w, this.height, item.Background, item.Region, item.Button);
                        break;
                    case ToolBarType.Text:
                        renderText(gl, item.Enabled, x, w, this.height, item.Background, item.Region, item.Font, item.Text);
                        break;
                    case ToolBarType.Separator:
                        renderSeparator(gl, item.Enabled, x, w, this.height, item.Region);
                        break;
                }

                // Each item starts where the previous one ended, with no gap between them.
                x += w;
            }
        }

        private void renderButton(Ortho gl, bool enabled, int x, int w, int h, uint background, int region, Image button)
        {
            bool isDashboardActive = Program.RenderEngine.IsDashboardActive;

            int x2 = x + w;
            // Centres the icon vertically, e.g. height 32 and a 16-high icon give y1 8.
            int y1 = (h - button.Height) / 2;

            // Fill background color.
            if (background != 0x00000000)
            {
                gl.Ink = background;
                gl.RectangleFill(x + 2, 3, x + w - 2, h - 5);
            }

            uint ink = enabled ? 0xFF000000 : 0xFF808080;

            // The hover colour is used only for an enabled button whose region is hovered while
            // the dashboard is not active.
            if (enabled && !isDashboardActive && this.IsHoverOnly && this.GetHoverRegion == region)
                ink = BrivoZo.Sprockets.Color.Negative(BrivoZo.Sprockets.Color.Plasma);

            gl.Ink = ink;
            gl.Stamp(x + 4, y1, button);

            // The ghost rectangle between the two DepthLink calls is tied to this element and
            // region; the link is then reset to region 0, which Inspect(region) treats as no item.
            gl.DepthLink(this.thisId, region);
            gl.GhostRectangle(x, 1, x2 - 1, h - 3);
            gl.DepthLink(this.thisId, 0);
        }

        private void renderPlasma(Ortho gl, bool enabled, int x, int w, int h, int region)
        {
            int x2 = x + w;

            // Draw Plasma graphic.
            gl.Ink = BrivoZo.Sprockets.Color.Plasma;
            gl.RectangleFill(x + 6, 9, x2 - 8, h - 9);
            gl.Frame(x + 7, 9, x2 - 8, h - 9, BrivoZo.Sprockets.Color.Plasma, 1);
            gl.Ink = 0xFF000000;
            gl.Rectangle(x + 6, 8, x2 - 7, h - 8);

            gl.DepthLink(this.thisId, region);
            gl.GhostRectangle(x, 1, x2 - 1, h - 3);
            gl.DepthLink(this.thisId, 0);
        }

        private void renderSeparator(Ortho gl, bool enabled, int x, int w, int h, int region)
        {
            // Separators draw only a light line and link no region.
            gl.Ink = 0xFFD8D8D8;
            gl.Line(x + 2, 0, x + 2, h - 2);
        }

        private void renderText(Ortho gl, bool enabled, int x, int w, int h, uint background, int region, Font font, string text)
        {
            int x2 = x + w;
            int y1 = h / 2;

            gl.SetFont(font);

            // Fill background color.
            gl.Ink = background;
            gl.RectangleFill(x + 2, 3, x + w - 2, h - 5);

            // Text is cut to the item width less 4 pixels of padding before it is printed centred.
            text = font.TrimEnd(text, w - 4);

            gl.Ink = 0xFF000000;
            gl.Print(x + w / 2, y1, text, HorizontalAlignment.Center, VerticalAlignment.Center);

            gl.Ink = 0xFFD8D8D8;
            gl.Rectangle(x + 2, 3, x + w - 2, h - 5);

            gl.DepthLink(this.thisId, region);
            gl.GhostRectangle(x + 1, 1, x2 - 1, h - 3);
            gl.DepthLink(this.thisId, 0);
        }

        protected override void shutdown()
        {
            // ClearItems frees each item's pooled image and font before the list is dropped.
            ClearItems();

            items = null;

            // Call base last
            base.shutdown();
        }

        /// <summary>
        /// One toolbar entry; which fields are used depends on Type, e.g. Button only for buttons
        /// and Font only for text items.
        /// </summary>
        public class Item
        {
            public bool Enabled;
            public ToolBarType Type;
            public int Width;
            public uint Background;
            public Image Button;
            public int Region;
            public Object FirstResponder;
            public string MessageType;
            public Font Font;
            public string Text;
            public string Tag;

            /// <summary>
            /// Used by Inspect(region) when an item has no tag.
            /// </summary>
            public override string ToString()
            {
                switch (this.Type)
                {
                    case ToolBarType.Plasma:
                        return "Plasma";
                    case ToolBarType.Button:
                        return "Button \"" + Text + "\"";
                    case ToolBarType.Text:
                        return "Text \"" + Text + "\"";
                    case ToolBarType.Separator:
                        return "Separator";
                    default:
                        return "Empty";
                }
            }

        }
    }
}
