/*
 * Shows a warehouse's database as a tree: the database name, a Tables node, each table and each
 * table's columns. render draws a title bar above the tree. SetWarehouse keeps a pooled copy of
 * the warehouse, builds the tree and subscribes to the warehouse's projectChanged event.
 * eventHandler rebuilds the tree whenever that event arrives. The control owns its tree view,
 * sizes it to the control height minus a 26-pixel header and resizes it along with the control.
 */
using BrivoZo.Sprockets;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoZo.Liquid
{
    public class WarehouseExplorer : Control
    {
        protected string title;
        protected Warehouse warehouse;

        protected TreeView treeView;
        public TreeView TreeView
        {
            get { return treeView; }
        }

        public WarehouseExplorer(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("WarehouseExplorer (Size: {0}x{1})", treeView.DocumentWidth, treeView.DocumentHeight);
        }

        public void Constructor(int width, int height, string title)
        {
            Constructor(width, height);

            this.title = title;

            var font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
            // The tree is 26 pixels shorter than the control and placed at y1 + 26, leaving rows
            // y1..y1+25 for the title bar and its underline. For example, a height of 300 gives a
            // 274-pixel tree.
            treeView = sandbox.ObjectFactory.NewTreeView(width, height - 25 - 1, thisId);
            treeView.SetFont(font);
            treeView.SetBorderColor(0xFF808080);
            treeView.SetBackgroundColor(0xFF303030);
            treeView.SetForegroundColor(Color.White);
            treeView.HAlign(HorizontalAlignment.Left);
            treeView.VAlign(VerticalAlignment.Top);
            treeView.Show();
            treeView.Move(this.x1, this.y1 + 26);
        }

        protected void parseWarehouse()
        {
            // The whole tree is rebuilt on each call, so it shows the database's current tables
            // and columns.
            treeView.Clear();

            Database db = warehouse.Database;
            List<string> tables = db.GetTables();

            // Captions of expanded nodes directly under the root node are collected; any table
            // whose name matches one of them is added expanded.
            List<string> tablesExpanded = new List<string>();
            TreeView.TreeNode rootNode = treeView.RootNode;
            if (rootNode != null)
            {
                foreach (TreeView.TreeNode node in rootNode.Nodes)
                {
                    if (node.Expanded == true) tablesExpanded.Add(node.Caption);
                }
            }

            // Nodes go in this order: the database name, then a Tables node that starts expanded,
            // with each table under it and each table's columns under that table, collapsed.
            treeView.Add(0, db.Name);
            int parentTables = treeView.Add(0, -1, "Tables", true);
            for (int i = 0; i < tables.Count; i++)
            {
                string tableName = tables[i];
                bool expanded = tablesExpanded.Contains(tableName);

                int parentTable = treeView.Add(parentTables, -1, tableName, expanded);
                List<string> columns = db.GetColumns(tableName);
                foreach (string columnName in columns)
                {
                    treeView.Add(parentTable, -1, columnName, false);
                }
            }
        }

        /// <summary>
        /// Returns the caption of whichever node is selected, or an empty string when nothing is
        /// selected.
        /// </summary>
        public string GetSelected()
        {
            TreeView.TreeNode node = treeView.Selected;
            if (node == null) return "";
            return node.Caption;
        }

        /// <summary>
        /// Returns a caption only when the selected node's parent is the root node; deeper nodes
        /// and no selection both give an empty string.
        /// </summary>
        public string GetTableSelected()
        {
            TreeView.TreeNode node = treeView.Selected;
            if (node == null) return "";
            if (node.Parent == treeView.RootNode) return node.Caption;
            return "";
        }

        public override void Resize(int width, int height)
        {
            base.Resize(width, height);
            // Uses the same 26-pixel header offset as Constructor, so the tree stays below the
            // title bar.
            treeView.Resize(width, height - 25 - 1);
        }

        /// <summary>
        /// Null raises NullObject and keeps the current warehouse. Passing the instance already
        /// held does nothing. A different instance replaces the held copy, rebuilds the tree and
        /// subscribes to the passed warehouse's projectChanged event.
        /// </summary>
        public void SetWarehouse(Warehouse warehouse)
        {
            if (warehouse == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (this.warehouse != warehouse)
            {
                sandbox.ObjectPool.Free(this.warehouse);
                this.warehouse = null;

                this.warehouse = sandbox.ObjectPool.Copy(warehouse) as Warehouse;
                parseWarehouse();

                SubscribeEvent(warehouse, "projectChanged");
            }
        }

        protected override void eventHandler(Event evt)
        {
            // The base handler runs first, then projectChanged triggers a full rebuild.
            base.eventHandler(evt);
            if (evt.Type == "projectChanged")
            {
                parseWarehouse();
            }
        }

        protected override void render(Ortho gl)
        {
            // The title bar fills y1..y1+24. The title is printed twice, both times centred on cx
            // and y1 + 12: first in black one pixel down and right as a shadow, then in white on
            // top.
            base.render(gl);

            var font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
            gl.SetFont(font);

            gl.Ink = Color.LiquidBlue;
            gl.RectangleFill(x1, y1, x2, y1 + 24);

            gl.Ink = Color.Black;
            gl.Print(cx + 1, y1 + 12 + 1, title, HorizontalAlignment.Center, VerticalAlignment.Center);
            gl.Ink = Color.White;
            gl.Print(cx, y1 + 12, title, HorizontalAlignment.Center, VerticalAlignment.Center);

            gl.Ink = Color.Black;
            gl.Line(x1, y1 + 25, x2, y1 + 25);

            // A white strip of ToolBarHeight - 1 rows starts at y1 + 26, closed by a black line on
            // the row just after it.
            gl.Ink = Color.White;
            gl.RectangleFill(x1, y1 + 26, x2, y1 + 26 + Program.ToolBarHeight - 2);

            gl.Ink = Color.Black;
            gl.Line(x1, y1 + 26 + Program.ToolBarHeight - 1, x2, y1 + 26 + Program.ToolBarHeight - 1);
        }

        protected override void shutdown()
        {
            // The pooled warehouse copy and the tree view are freed, and their fields nulled,
            // before base shutdown.
            sandbox.ObjectPool.Free(warehouse);
            warehouse = null;

            sandbox.ObjectPool.Free(treeView);
            treeView = null;

            base.shutdown();
        }
    }
}
