/*
 * Displays a tree of captioned nodes with expand arrows, optional icon tiles and selection and
 * hover highlights. It draws either into a display list or directly in render, depending on
 * renderComponent. Nodes are added and removed by integer id: ids start at 1, 0 stands for the
 * root's parent or for the whole tree, and removed ids are reused. Layout changes recompute scroll
 * bars from GetWidth and GetHeight, which walk only the expanded part of the tree. Drawing numbers
 * two hit regions per visible node and stores the first in TreeNode.Region, so the mouse handlers
 * can map a region back to a node and tell the arrow from the row.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {
    public class TreeView : View {
        /// <summary>
        /// A single node. NodeId is assigned by the view and Icon -1 means no icon. Nodes is null
        /// rather than empty when there are no children, and the drawing code uses that to decide
        /// whether to show an arrow. Region holds the node's first hit-region number from the last
        /// draw, or 0.
        /// </summary>
        public class TreeNode {
            private int nodeId;
            private TreeNode parent;
            private int icon;
            private string caption;
            private int region;
            private bool expanded;
            private List<TreeNode> nodes;

            public int NodeId {
                get {
                    return this.nodeId;
                }
                set {
                    this.nodeId = value;
                }
            }
            public TreeNode Parent {
                get {
                    return this.parent;
                }
                set {
                    this.parent = value;
                }
            }
            public int Icon {
                get {
                    return this.icon;
                }
                set {
                    this.icon = value;
                }
            }
            public string Caption {
                get {
                    return this.caption;
                }
                set {
                    this.caption = value;
                }
            }
            public int Region {
                get {
                    return this.region;
                }
                set {
                    this.region = value;
                }
            }
            public bool Expanded {
                get {
                    return this.expanded;
                }
                set {
                    this.expanded = value;
                }
            }
            public List<TreeNode> Nodes {
                get {
                    return this.nodes;
                }
                set {
                    this.nodes = value;
                }
            }

            public TreeNode() {

            }
        }

        /// <summary>
        /// PAD is the spacing unit used around rows, arrows and captions; INDENT is the extra left
        /// offset added per depth level.
        /// </summary>
        public const int PAD = 8;
        public const int INDENT = 15;

        /// <summary>
        /// uniqueId is the highest id handed out so far. freeIds holds ids returned by Remove and
        /// is used first, with the last one pushed coming out first.
        /// </summary>
        protected int uniqueId;
        protected Stack<int> freeIds;
        protected TreeNode rootNode;
        protected TreeNode selected;
        /// <summary>
        /// Two hit regions per node: region n for the expand-arrow box and n + 1 for the whole row.
        /// </summary>
        protected int depthLinksPerNode;
        /// <summary>
        /// While false, add, insert and Remove skip the scroll-bar recalculation.
        /// </summary>
        protected bool calc;
        protected bool showIcons;
        protected int fontWidthInPixels;
        protected int fontHeightInPixels;

        public TreeNode RootNode {
            get {
                return this.rootNode;
            }
        }
        public TreeNode Selected {
            get {
                return this.selected;
            }
        }

        public TreeView(Sandbox sandbox, int id) : base(sandbox, id) {

        }

        public override string Inspect() {
            return string.Format("TreeView (Size: {0}x{1})", documentWidth, documentHeight);
        }

        public void Constructor(int width, int height) {
            base.Constructor(width, height, 0, 0);

            UseDisplayList();

            // freeIds must exist before Clear, which empties it. Clear can run before the font is
            // set because GetWidth and GetHeight return 0 on an empty tree before they reach
            // fontCopy.
            freeIds = new Stack<int>();

            Clear();

            depthLinksPerNode = 2;
            calc = true;
            showIcons = false;

            Font font = this.sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

            this.fontWidthInPixels = font.GetWidth('H');
            // Each row adds PAD to this height, so the row pitch is this value plus 8.
            this.fontHeightInPixels = font.Ascender + font.Descender;
            SetFont(font);

            SetForegroundColor(ColorTypes.Black.CastToUInt());

            acceptDoubleClick = true;
            RegisterEvent("treeViewSelected");
            RegisterEvent("treeViewClicked");
            RegisterEvent("treeViewDoubleClicked");
        }

        protected override void calcScrollBars() {
            viewWidth = width;
            viewHeight = height;
            if (hasHSB) {
                viewHeight -= 17;
            }
            if (hasVSB) {
                viewWidth -= 17;
            }
            if (hasStatusBar) {
                viewHeight -= STATUSBAR;
            }
            // The document covers the whole expanded tree; both sizes are 0 when there is no root.
            documentWidth = GetWidth();
            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;
            documentHeight = GetHeight();
            vsbTop = yOffset; 
            vsbBottom = yOffset + viewHeight - 1;
            updateScrollBars();
        }

        /// <summary>
        /// Accumulates height through recursion. Each visited node adds one row of
        /// fontHeightInPixels + PAD, and children are visited only when their parent is expanded
        /// and has a list. Example: with a 26-pixel row, an expanded root with three leaf children
        /// gives 4 × 26 = 104.
        /// </summary>
        public virtual int GetHeight(TreeNode treeNode = null, int height = 0) {
            if (rootNode == null) {
                return 0;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            height += fontHeightInPixels + PAD;
            if (treeNode.Expanded && treeNode.Nodes != null) {
                foreach (TreeNode node in treeNode.Nodes) {
                    height = GetHeight(node, height);
                }
            }

            return height;
        }
        /// <summary>
        /// Returns the widest visible row, passing the running maximum through the recursion. A row
        /// is PAD + indent + PAD + icon width + caption width + PAD, where the icon width is 24
        /// only when icons are shown and Icon isn't -1. The root starts at INDENT and each level
        /// adds another INDENT. Example: a root caption 40 wide gives 8+15+8+40+8 = 79; a child at
        /// indent 30 with a 30-wide caption gives 84, so 84 is returned.
        /// </summary>
        public virtual int GetWidth(TreeNode treeNode = null, int indent = INDENT, int width = 0) {
            if (rootNode == null) {
                return 0;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            int icon = treeNode.Icon;
            int tileWidthInPixels = showIcons && icon != -1 ? 24 : 0;
            string caption = treeNode.Caption;
            int stringWidthInPixels = fontCopy.GetWidth(caption);
            int thisWidth = PAD + indent + PAD + tileWidthInPixels + stringWidthInPixels + PAD;
            if (thisWidth > width) {
                width = thisWidth;
            }
            if (treeNode.Expanded && treeNode.Nodes != null) {
                foreach (TreeNode node in treeNode.Nodes) {
                    width = GetWidth(node, indent + INDENT, width);
                }
            }

            return width;
        }

        /// <summary>
        /// Reuses the most recently freed id if there is one. Otherwise it pre-increments, so the
        /// first id after Clear is 1 and this never returns 0.
        /// </summary>
        protected int getNextUniqueId() {
            if (freeIds.Count == 0) {
                return ++uniqueId;
            }

            return freeIds.Pop();
        }
        /// <summary>
        /// Used by both Add overloads. parentId 0 makes the node the root, replacing any existing
        /// root; otherwise the node is appended to the parent's child list, which is created on
        /// first use. Returns the new id, or 0 with ItemNotFound when the parent id is not in the
        /// tree.
        /// </summary>
        private int add(int parentId, TreeNode treeNode) {
            int id = getNextUniqueId();
            treeNode.NodeId = id;
            if (parentId == 0) {
                rootNode = treeNode;
            }
            else {
                // FindUsing searches from rootNode, so the parent must already be reachable in the
                // tree.
                TreeNode parent = FindUsing(parentId);
                if (parent == null) {
                    RaiseError(ErrorCode.ItemNotFound);

                    return 0;
                }

                treeNode.Parent = parent;
                if (parent.Nodes == null) {
                    parent.Nodes = new List<TreeNode>();
                }
                parent.Nodes.Add(treeNode);
            }

            if (calc) {
                calcScrollBars();
            }

            return id;
        }
        public int Add(int parentId, string caption) {
            TreeNode treeNode = new TreeNode() {
                Icon = -1,
                Caption = caption,
                Expanded = false
            };

            return add(parentId, treeNode);
        }
        public int Add(int parentId, int icon, string caption, bool expanded) {
            TreeNode treeNode = new TreeNode() {
                Icon = icon,
                Caption = caption,
                Expanded = expanded
            };

            return add(parentId, treeNode);
        }

        /// <summary>
        /// Resets the counter so the next node gets id 1; the selection is dropped without a
        /// treeViewSelected broadcast.
        /// </summary>
        public void Clear() {
            uniqueId = 0;
            freeIds.Clear();
            rootNode = null;
            selected = null;

            calcScrollBars();
        }

        /// <summary>
        /// Depth-first search for the first node whose Region equals region, or null. Callers pass
        /// region ≥ 1, so nodes with Region 0 are never matched.
        /// </summary>
        protected TreeNode findRegion(int region, TreeNode treeNode = null) {
            if (rootNode == null) {
                return null;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            if (treeNode.Region == region) {
                return treeNode;
            }

            if (treeNode.Nodes != null) {
                foreach (TreeNode node in treeNode.Nodes) {
                    TreeNode found = findRegion(region, node);
                    if (found != null) {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order search by id from rootNode or the given node; returns null when the tree is
        /// empty or the id is absent.
        /// </summary>
        public TreeNode FindUsing(int nodeId, TreeNode treeNode = null) {
            if (rootNode == null) {
                return null;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            if (treeNode.NodeId == nodeId) {
                return treeNode;
            }

            if (treeNode.Nodes != null) {
                foreach (TreeNode node in treeNode.Nodes) {
                    TreeNode found = FindUsing(nodeId, node);
                    if (found != null) {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the id of selected if it is still in the tree, otherwise -1; an empty tree also
        /// gives -1.
        /// </summary>
        public int GetSelected(TreeNode treeNode = null) {
            if (rootNode == null) {
                return -1;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            if (treeNode == selected) {
                return treeNode.NodeId;
            }

            if (treeNode.Nodes != null) {
                foreach (TreeNode node in treeNode.Nodes) {
                    int found = GetSelected(node);
                    if (found != -1) {
                        return found;
                    }
                }
            }

            return -1;
        }

        public void HideIcons() {
            showIcons = false;

            calcScrollBars();
        }

        /// <summary>
        /// Same as add, but places the node at index in the parent's list. List.Insert throws
        /// ArgumentOutOfRangeException when index is below 0 or above Count, so a parent with no
        /// children accepts only 0.
        /// </summary>
        private int insert(int parentId, int index, TreeNode treeNode) {
            int id = getNextUniqueId();
            treeNode.NodeId = id;
            if (parentId == 0) {
                rootNode = treeNode;
            }
            else {
                TreeNode parent = FindUsing(parentId);
                if (parent == null) {
                    RaiseError(ErrorCode.ItemNotFound);

                    return 0;
                }

                treeNode.Parent = parent;
                if (parent.Nodes == null) {
                    parent.Nodes = new List<TreeNode>();
                }
                parent.Nodes.Insert(index, treeNode);
            }

            if (calc) {
                calcScrollBars();
            }

            return id;
        }
        public int Insert(int parentId, int index, string caption) {
            TreeNode treeNode = new TreeNode() {
                Icon = -1,
                Caption = caption,
                Expanded = false
            };

            return insert(parentId, index, treeNode);
        }
        public int Insert(int parentId, int index, int icon, string caption, bool expanded) {
            TreeNode treeNode = new TreeNode() {
                Icon = icon,
                Caption = caption,
                Expanded = expanded
            };

            return insert(parentId, index, treeNode);
        }

        /// <summary>
        /// nodeId 0 means the whole tree and goes to Clear. Any other node is detached together
        /// with its subtree, and its own id is pushed for reuse.
        /// </summary>
        public void Remove(int nodeId) {
            if (nodeId == 0) {
                Clear();
                return;
            }

            TreeNode child = FindUsing(nodeId);
            if (child == null) {
                RaiseError(ErrorCode.ItemNotFound);

                return;
            }
            TreeNode parent = child.Parent;
            if (parent == null) {
                rootNode = null;
            }
            else {
                parent.Nodes.Remove(child);
            }
            // A parent left with no children gets a null list and is collapsed, so it no longer
            // draws an arrow or an arrow hit box.
            if (parent != null && parent.Nodes.Count == 0) {
                parent.Nodes = null;
                parent.Expanded = false;
            }
            freeIds.Push(nodeId);

            // Walks up from the selection. If it reaches the removed node, the selection was
            // inside the removed subtree, so it is cleared and an empty id is broadcast.
            TreeNode ancestor = selected;
            while (ancestor != null && ancestor != child) {
                ancestor = ancestor.Parent;
            }
            if (ancestor != null) {
                selected = null;
                BroadcastEvent("treeViewSelected", "");
            }

            if (calc) {
                calcScrollBars();
            }
        }

        public void ShowIcons() {
            showIcons = true;

            calcScrollBars();
        }

        public void Toggle(TreeNode treeNode) {
            treeNode.Expanded = !treeNode.Expanded;
            calcScrollBars();
        }

        public override void onMouseDown(Object from, Object to, int region) {
            if (to == this) {
                if (region != 0) {
                    // With 2 regions per node, region 3 gives subRegion 0 (arrow) and region 4
                    // gives subRegion 1 (row); both resolve to the node whose Region is 3.
                    int subRegion = (region - 1) % depthLinksPerNode;
                    region -= subRegion;
                    TreeNode treeNode = findRegion(region);
                    if (treeNode != null) {
                        selected = treeNode;
                        BroadcastEvent("treeViewSelected", treeNode.NodeId.ToString());
                    }
                }
                inSync = false;

                return;
            }

            base.onMouseDown(from, to, region);
        }
        public override void onClicked(Object from, Object to, int region) {
            if (to == this) {
                if (region != 0) {
                    int subRegion = (region - 1) % depthLinksPerNode;
                    region -= subRegion;
                    TreeNode treeNode = findRegion(region);
                    if (treeNode != null) {
                        // A single click toggles expansion only on the arrow box; a click on the
                        // row only broadcasts.
                        if (subRegion == 0) {
                            Toggle(treeNode);
                        }
                        
                        BroadcastEvent("treeViewClicked", treeNode.NodeId.ToString());
                    }
                }
                inSync = false;

                return;
            }

            base.onClicked(from, to, region);
        }
        public override void onDoubleClicked(Object from, Object to, int region) {
            if (to == this) {
                if (region != 0) {
                    int subRegion = (region - 1) % depthLinksPerNode;
                    region -= subRegion;
                    TreeNode treeNode = findRegion(region);
                    if (treeNode != null) {
                        // A double click toggles only when it lands on the row, the reverse of
                        // onClicked.
                        if (subRegion == 1) {
                            Toggle(treeNode);
                        }

                        BroadcastEvent("treeViewDoubleClicked", treeNode.NodeId.ToString());
                    }
                }
                inSync = false;

                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        public override void onMouseWheel(Object from, Object to, int delta) {
            if (to == this) {
                // Each wheel step scrolls five font heights: delta 1 with an 18-pixel font moves
                // up 90 pixels, and yOffset is clamped at 0.
                yOffset -= delta * 5 * fontHeightInPixels;
                if (yOffset < 0) {
                    yOffset = 0;
                }
                calcScrollBars();

                return;
            }

            base.onMouseWheel(from, to, delta);
        }

        /// <summary>
        /// Builds the display list by walking the tree the same way render does in RealTime mode.
        /// Region numbering starts at 1 so that 0 stays free for no node.
        /// </summary>
        protected override void refreshDisplayList() {
            DisplayList dl = displayList;

            dl.Clear();
            dl.SetFont(fontCopy);
            dl.SetTileSet(this.sandbox.GetResourceTileSet("Icons"));

            int index = 1;
            int x = -xOffset, y = -yOffset;
            if (y >= viewHeight) {
                return;
            }

            if (rootNode != null) {
                refreshDisplayListNode(dl, ref index, rootNode, 0, ref x, ref y);
            }
            dl.Compile();
        }

        /// <summary>
        /// Draws one row at y, then its visible children, advancing y by the row pitch and index by
        /// depthLinksPerNode per child. Both are passed by reference so siblings continue where a
        /// subtree ended. Drawing stops once y reaches viewHeight.
        /// </summary>
        protected virtual void refreshDisplayListNode(DisplayList dl, ref int index, TreeNode treeNode, int indent, ref int x, ref int y) {
            uint ink = GetAttribute("foreground-color").CastToColor();

            // Rows span the wider of the viewport and the document, so highlights fill the visible
            // width.
            int width = System.Math.Max(viewWidth, documentWidth), height = fontHeightInPixels + PAD;
            int x1 = x, y1 = y + PAD / 2, x2 = x + width - 1, y2 = y + PAD / 2 + fontHeightInPixels - 1;

            string caption = treeNode.Caption;

            if (selected == treeNode) {
                dl.Ink = 0xFF808080;
                dl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
            }

            // The hover tint applies when the pointer is over either of the row's two regions.
            if (IsHoverOnly) {
                if (GetHoverRegion == index || GetHoverRegion == index + 1) {
                    dl.Ink = 0x55C46830;
                    dl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
                }
            }

            bool expanded = treeNode.Expanded;
            List<TreeNode> nodes = treeNode.Nodes;
            Image image = expanded ? this.sandbox.GetResourceImage("Down") : this.sandbox.GetResourceImage("Right");

            int vAscender = y + fontCopy.Ascender + 1, vDescender = y + fontCopy.Descender + 1;

            dl.Ink = ink;
            // Horizontal layout from indent: arrow at +16, icon tile at +24, and caption at +32,
            // or at +56 when icons are shown, to clear the 24-pixel tile.
            if (nodes != null) {
                dl.Stamp(x + indent + PAD * 2, vAscender - 3, image, true);
            }
            if (!showIcons) {
                dl.Print(x + indent + PAD * 4, vDescender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            }
            else {
                int icon = treeNode.Icon;
                if (icon != -1) {
                    dl.Tile(x + indent + PAD * 3, vDescender - 12, icon);
                }
                dl.Print(x + indent + PAD * 4 + 24, vDescender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            }
            // The row gets region index + 1 over its full rectangle. A node with children also
            // gets region index over the box from indent + 8 to indent + 24 around the arrow.
            dl.DepthLink(thisId, index + 1);
            dl.GhostRectangle(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
            if (nodes != null) {
                dl.DepthLink(thisId, index);
                dl.GhostRectangle(x + indent + PAD, y1 + 1, x + indent + PAD + 16, y2 - 1);
            }

            // Each child's Region is reset to 0 before its y check, so a child cut off at
            // viewHeight keeps 0 and cannot be hit.
            treeNode.Region = index;
            if (nodes != null) {
                if (expanded) {
                    foreach (TreeNode node in nodes) {
                        node.Region = 0;
                        y += height;
                        if (y >= viewHeight) {
                            return;
                        }
                        index += depthLinksPerNode;
                        refreshDisplayListNode(dl, ref index, node, indent + INDENT, ref x, ref y);
                    }
                }
                else {
                    // Collapsed children are not drawn; addIndex zeroes their Region and advances
                    // index.
                    addIndex(ref index, nodes);
                }
            }
        }

        protected override void render(Ortho gl) {
            base.render(gl);

            // Direct drawing of the nodes happens only in RealTime mode.
            if (renderComponent != RenderComponent.RealTime) {
                return;
            }

            gl.SetFont(fontCopy);
            gl.SetTileSet(this.sandbox.GetResourceTileSet("Icons"));

            int index = 1;
            int x = -xOffset, y = -yOffset;
            if (y >= viewHeight) {
                return;
            }

            if (rootNode != null) {
                renderNode(gl, ref index, rootNode, 0, ref x, ref y);
            }
        }

        /// <summary>
        /// Direct-drawing twin of refreshDisplayListNode, with the same layout, regions and early
        /// stop. A change to one must be mirrored in the other, or hit regions and pixels will
        /// disagree between modes.
        /// </summary>
        protected virtual void renderNode(Ortho gl, ref int index, TreeNode treeNode, int indent, ref int x, ref int y) {
            uint ink = GetAttribute("foreground-color").CastToColor();

            int width = System.Math.Max(viewWidth, documentWidth), height = fontHeightInPixels + PAD;
            int x1 = x, y1 = y + PAD / 2, x2 = x + width - 1, y2 = y + PAD / 2 + fontHeightInPixels - 1;

            string caption = treeNode.Caption;

            if (selected == treeNode) {
                gl.Ink = 0xFF808080;
                gl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
            }

            if (IsHoverOnly) {
                if (GetHoverRegion == index || GetHoverRegion == index + 1) {
                    gl.Ink = 0x55C46830;
                    gl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
                }
            }

            bool expanded = treeNode.Expanded;
            List<TreeNode> nodes = treeNode.Nodes;
            Image image = expanded ? this.sandbox.GetResourceImage("Down") : this.sandbox.GetResourceImage("Right");

            int vAscender = y + fontCopy.Ascender + 1, vDescender = y + fontCopy.Descender + 1;

            gl.Ink = ink;
            if (nodes != null) {
                gl.Stamp(x + indent + PAD * 2, vAscender - 3, image, true);
            }
            if (!showIcons) {
                gl.Print(x + indent + PAD * 4, vDescender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            }
            else {
                int icon = treeNode.Icon;
                if (icon != -1) {
                    gl.Tile(x + indent + PAD * 3, vDescender - 12, icon);
                }
                gl.Print(x + indent + PAD * 4 + 24, vDescender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            }
            gl.DepthLink(thisId, index + 1);
            gl.GhostRectangle(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
            if (nodes != null) {
                gl.DepthLink(thisId, index);
                gl.GhostRectangle(x + indent + PAD, y1 + 1, x + indent + PAD + 16, y2 - 1);
            }

            treeNode.Region = index;
            if (nodes != null) {
                if (expanded) {
                    foreach (TreeNode node in nodes) {
                        node.Region = 0;
                        y += height;
                        if (y >= viewHeight) {
                            return;
                        }
                        index += depthLinksPerNode;
                        renderNode(gl, ref index, node, indent + INDENT, ref x, ref y);
                    }
                }
                else {
                    addIndex(ref index, nodes);
                }
            }
        }

        /// <summary>
        /// Recurses through hidden descendants, setting each Region to 0 and adding
        /// depthLinksPerNode to index for each descendant that has no children.
        /// </summary>
        private void addIndex(ref int index, List<TreeNode> nodes) {
            foreach (TreeNode node in nodes) {
                node.Region = 0;
                if (node.Nodes != null) {
                    addIndex(ref index, node.Nodes);
                }
                else {
                    index += depthLinksPerNode;
                }
            }
        }

        /// <summary>
        /// Drops the tree and the id pool before the base view shuts down.
        /// </summary>
        protected override void shutdown() {
            freeIds = null;
            rootNode = null;
            selected = null;

            base.shutdown();
        }
    }
}
