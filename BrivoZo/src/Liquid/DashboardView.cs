/*
 * Shows a vertically scrolling list of DashboardItems. There is one item for every sandbox in
 * Program.Exec.Sandboxes except the view's own sandbox. Each item is 200 pixels tall and as wide
 * as the view. When Exec reports a workload change, the list is rebuilt and the flag is reset.
 * Every render then stacks the items according to a clamped yOffset. Clicking an item switches to
 * that sandbox, or toggles the dashboard if it is already active. A mouse wheel over an item
 * scrolls the list.
 */
namespace BrivoZo.Liquid
{
    using BrivoZo.Exec;
    using static BrivoZo.Sprockets.Graphics;
    using System.Collections.Generic;

    public class DashboardView : View
    {
        private const int HEIGHT = 200;

        /// <summary>
        /// Scroll position in pixels. It is clamped in refresh before any layout.
        /// </summary>
        int yOffset;
        List<DashboardItem> dashboardItems;

        public DashboardView(Sandbox sandbox, int id)
            : base(sandbox, id)
        {

        }

        public override string Inspect()
        {
            return "DashboardView";
        }

        public void Constructor(int width, int height)
        {
            base.Constructor(width, height);
            SetBorderColor(0xFF000000);
            SetBackgroundColor(0x80000000);

            yOffset = 0;
            dashboardItems = new List<DashboardItem>();

            loadDashboardItems();
        }

        /// <summary>
        /// Items are created by the object factory and owned by this list. clearDashboardItems
        /// returns them to the pool.
        /// </summary>
        private DashboardItem add(Sandbox monitor)
        {
            DashboardItem dashboardItem = sandbox.ObjectFactory.NewDashboardItem(width, HEIGHT, monitor, thisId);
            dashboardItems.Add(dashboardItem);
            return dashboardItem;
        }

        private void clearDashboardItems()
        {
            foreach (DashboardItem dashboardItem in dashboardItems)
            {
                sandbox.ObjectPool.Free(dashboardItem);
            }
            dashboardItems.Clear();
        }

        private void loadDashboardItems()
        {
            // Clearing first returns the previous items to the pool, so a reload never leaves them
            // alongside the new ones.
            clearDashboardItems();

            foreach (Sandbox monitor in Program.Exec.Sandboxes)
            {
                // The view's own sandbox is left out, so the dashboard does not list itself.
                if (monitor == sandbox)
                {
                    continue;
                }

                add(monitor);
            }
        }

        private void refresh()
        {
            if (Program.Exec.WorkloadChanged)
            {
                loadDashboardItems();
                Program.Exec.ResetWorkloadChanged();
            }

            // The upper clamp is applied before the lower clamp, so the lower clamp wins. For
            // example, 6 sandboxes give totalHeight 1200, and with a view height of 980 yOffset is
            // capped at 219. If the content is shorter than the view, the upper bound is negative
            // and yOffset ends at 0.
            int totalHeight = Program.Exec.Sandboxes.Count * HEIGHT;
            if (yOffset > totalHeight - height - 1)
            {
                yOffset = totalHeight - height - 1;
            }
            if (yOffset < 0)
            {
                yOffset = 0;
            }

            // Items are placed at -yOffset, -yOffset+200, and so on, so scrolling shifts the whole
            // stack.
            int yPos = -yOffset;
            for (int i = 0; i < dashboardItems.Count; i++)
            {
                DashboardItem dashboardItem = dashboardItems[i];
                dashboardItem.Show();
                dashboardItem.Move(0, yPos);
                yPos += HEIGHT;
            }
        }

        public override void onClicked(Object from, Object to, int region)
        {
            foreach (DashboardItem dashboardItem in dashboardItems)
            {
                if (to == dashboardItem)
                {
                    Sandbox monitor = dashboardItem.Monitor;
                    
                    // Clicking the sandbox that is already active toggles the dashboard. Clicking
                    // any other sandbox switches to it.
                    if (Program.RenderEngine.ActiveSandbox == monitor)
                    {
                        Program.RenderEngine.ToggleDashboard();
                    }
                    else
                    {
                        Program.RenderEngine.GotoSandbox(monitor);
                    }
                }
            }
        }
        
        public override void onMouseWheel(Object from, Object to, int delta)
        {
            foreach (DashboardItem dashboardItem in dashboardItems)
            {
                if (to == dashboardItem)
                {
                    // Scrolling only happens while the pointer is over an item. Each wheel unit
                    // moves 50 pixels, and a positive delta lowers yOffset. The value is clamped
                    // on the next refresh.
                    yOffset -= delta * 50;
                }
            }
        }

        protected override void render(Ortho gl)
        {
            // The list is reloaded before refresh, so the layout positions the current set of
            // items.
            if (Program.Exec.WorkloadChanged)
            {
                loadDashboardItems();
                Program.Exec.ResetWorkloadChanged();
            }

            refresh();

            base.render(gl);
        }

        protected override void shutdown()
        {
            // Items are freed before the base shutdown runs, and the list is then dropped.
            clearDashboardItems();
            dashboardItems = null;
            base.shutdown();
        }
    }
}
