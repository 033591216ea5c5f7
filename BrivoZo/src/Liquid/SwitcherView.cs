using System;
using System.Collections.Generic;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
    /// <summary>
    /// The tree shown in the Switcher panel. It follows the compositor's screenAdd, screenRemove,
    /// windowAdd and windowRemove events, keeping one node per screen or window under the root.
    /// Clicking a node brings its screen or window to the front; clicking a node with children
    /// toggles it. The compositor draws covered screens whose node's parent is expanded.
    /// </summary>
    public class SwitcherView : View {
        public class SwitcherNode {
            public int NodeId { get; set; }
            public SwitcherNode Parent { get; set; }
            public int Icon { get; set; }
            public uint Color { get; set; }
            public string Caption { get; set; }
            /// <summary>
            /// The node's depth-link region from the last draw, or 0 when it was not drawn.
            /// </summary>
            public int Region { get; set; }
            public bool Expanded { get; set; }
            /// <summary>
            /// Null for a node without children, never an empty list.
            /// </summary>
            public List<SwitcherNode> Nodes { get; set; }
            /// <summary>
            /// The screen or window the node stands for; null for group nodes such as the root.
            /// </summary>
            public GraphicElement Element { get; set; }
        }

        public const int PAD = 8;
        public const int INDENT = 15;

        public const uint SCREEN_COLOR = 0xFF0080FF;
        public const uint WINDOW_COLOR = 0xFFFFC000;

        protected int uniqueId;
        protected SwitcherNode rootNode;
        protected Compositor compositor;

        public SwitcherNode RootNode {
            get { return rootNode; }
        }

        public SwitcherView(Sandbox sandbox, int id) : base(sandbox, id) {

        }

        public override string Inspect() {
            return string.Format("SwitcherView (Size: {0}x{1})", width, height);
        }

        /// <summary>
        /// The view lives under the Switcher, which lives under the Compositor, so the owning
        /// process is the compositor whose events are followed.
        /// </summary>
        public new void Constructor(int width, int height) {
            base.Constructor(width, height, 0, 0);
            HideHSB();

            uniqueId = 0;
            rootNode = null;

            compositor = process as Compositor;
            if (compositor != null) {
                SubscribeEvent(compositor, "screenAdd");
                SubscribeEvent(compositor, "screenRemove");
                SubscribeEvent(compositor, "windowAdd");
                SubscribeEvent(compositor, "windowRemove");
            }
        }

        private int rowHeight {
            get { return fontCopy.Ascender + fontCopy.Descender + PAD; }
        }

        protected override void calcScrollBars() {
            documentHeight = rootNode != null ? count(rootNode) * rowHeight : 0;
            base.calcScrollBars();
        }

        /// <summary>
        /// Visible rows: the node and, when expanded, those of its children.
        /// </summary>
        private int count(SwitcherNode node) {
            int n = 1;
            if (node.Expanded && node.Nodes != null) {
                foreach (SwitcherNode child in node.Nodes) {
                    n += count(child);
                }
            }
            return n;
        }

        /// <summary>
        /// Adds a node and returns its id, which starts at 1. Parent 0 makes the node the new root;
        /// an unknown parent raises ItemNotFound and returns 0.
        /// </summary>
        public int Add(int parentId, int icon, uint color, string caption, bool expanded) {
            return add(parentId, new SwitcherNode() {
                Icon = icon,
                Color = color,
                Caption = caption,
                Expanded = expanded
            });
        }

        private int add(int parentId, SwitcherNode node) {
            node.NodeId = ++uniqueId;
            if (parentId == 0) {
                rootNode = node;
            }
            else {
                SwitcherNode parent = FindUsing(parentId);
                if (parent == null) {
                    RaiseError(ErrorCode.ItemNotFound);

                    return 0;
                }

                node.Parent = parent;
                if (parent.Nodes == null) {
                    parent.Nodes = new List<SwitcherNode>();
                }
                parent.Nodes.Add(node);
            }

            calcScrollBars();

            return node.NodeId;
        }

        public SwitcherNode FindUsing(int nodeId, SwitcherNode node = null) {
            return find(n => n.NodeId == nodeId, node);
        }

        /// <summary>
        /// Finds the node of a screen or window, searching from node (the root when null).
        /// </summary>
        public SwitcherNode FindUsing(GraphicElement element, SwitcherNode node) {
            return find(n => n.Element == element, node);
        }

        private SwitcherNode find(Predicate<SwitcherNode> match, SwitcherNode node) {
            if (node == null) {
                node = rootNode;
            }
            if (node == null) {
                return null;
            }

            if (match(node)) {
                return node;
            }

            if (node.Nodes != null) {
                foreach (SwitcherNode child in node.Nodes) {
                    SwitcherNode found = find(match, child);
                    if (found != null) {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes a node with its children; an emptied child list goes back to null.
        /// </summary>
        public void Remove(SwitcherNode node) {
            if (node == null || node.Parent == null) {
                return;
            }

            SwitcherNode parent = node.Parent;
            parent.Nodes.Remove(node);
            if (parent.Nodes.Count == 0) {
                parent.Nodes = null;
            }

            calcScrollBars();
        }

        protected override void eventHandler(Event evt) {
            base.eventHandler(evt);

            if (compositor == null || evt.From != compositor || rootNode == null) {
                return;
            }

            GraphicElement element = sandbox.ObjectPool[Util.Int(evt.Parameters)] as GraphicElement;
            switch (evt.Type) {
                case "screenAdd":
                case "windowAdd":
                    // Moving a screen or window to the front removes and adds it again, so it is
                    // added only once.
                    if (element != null && FindUsing(element, null) == null) {
                        Screen screen = element as Screen;
                        WindowKit windowKit = element as WindowKit;
                        string caption = screen != null ?
                            (screen.Process != null ? screen.Process.Name : screen.Title) :
                            windowKit.Title;
                        add(rootNode.NodeId, new SwitcherNode() { Icon = -1, Color = screen != null ? SCREEN_COLOR : WINDOW_COLOR, Caption = caption, Element = element });
                    }
                    break;

                case "screenRemove":
                case "windowRemove":
                    // Flipping and moving to the top remove with events suspended, so a remove
                    // seen here is a real one.
                    Remove(FindUsing(element, null));
                    break;
            }
        }

        /// <summary>
        /// A click on a row brings its screen or window forward, or toggles a group node.
        /// </summary>
        public override void onClicked(Object from, Object to, int region) {
            if (to == this) {
                SwitcherNode node = region != 0 ? find(n => n.Region == region, null) : null;
                if (node != null) {
                    if (node.Element is Screen screen) {
                        screen.FlipToFront();
                        screen.Home();
                    }
                    else if (node.Element is WindowKit windowKit) {
                        if (windowKit.IsMinimized) {
                            windowKit.Restore();
                        }
                        else {
                            windowKit.Activate();
                        }
                    }
                    else if (node.Nodes != null) {
                        node.Expanded = !node.Expanded;
                        calcScrollBars();
                    }
                }

                return;
            }

            base.onClicked(from, to, region);
        }

        public override void onMouseWheel(Object from, Object to, int delta) {
            if (to == this) {
                yOffset -= delta * rowHeight;
                calcScrollBars();

                return;
            }

            base.onMouseWheel(from, to, delta);
        }

        protected override void render(Ortho gl) {
            base.render(gl);

            gl.SetFont(fontCopy);
            gl.SetTileSet(sandbox.GetResourceTileSet("Icons"));

            int index = 1;
            int y = -yOffset;
            if (rootNode != null) {
                renderNode(gl, ref index, rootNode, 0, ref y);
            }
        }

        /// <summary>
        /// Draws one row per visible node with its colour mark, icon and caption; each drawn row
        /// is linked as the next region from 1.
        /// </summary>
        private void renderNode(Ortho gl, ref int index, SwitcherNode node, int indent, ref int y) {
            node.Region = 0;
            int h = rowHeight;
            if (y + h > 0 && y < viewHeight) {
                int x1 = -xOffset;
                int x2 = viewWidth - 1;

                if (IsHoverOnly && GetHoverRegion == index) {
                    gl.Ink = 0x55C46830;
                    gl.RectangleFill(x1, y, x2, y + h - 1);
                }

                int x = x1 + PAD + indent;
                int cy = y + h / 2;

                gl.Ink = node.Color;
                gl.RectangleFill(x, cy - 5, x + 9, cy + 4);
                x += 10 + PAD;

                if (node.Icon != -1) {
                    gl.Ink = 0xFFFFFFFF;
                    gl.Tile(x, cy - 12, node.Icon);
                    x += 24;
                }

                gl.Ink = GetAttribute("foreground-color").CastToColor();
                gl.Print(x, cy, node.Caption, HorizontalAlignment.Left, VerticalAlignment.Center);

                gl.DepthLink(thisId, index);
                gl.GhostRectangle(x1, y, x2, y + h - 1);
                node.Region = index;
                index++;
            }
            y += h;

            if (node.Expanded && node.Nodes != null) {
                foreach (SwitcherNode child in node.Nodes) {
                    renderNode(gl, ref index, child, indent + INDENT, ref y);
                }
            }
        }

        protected override void shutdown() {
            rootNode = null;
            compositor = null;

            base.shutdown();
        }
    }
}
