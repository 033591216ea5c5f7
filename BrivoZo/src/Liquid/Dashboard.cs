/*
 * Runs a full-screen dashboard app. It sets a solid background and then a wallpaper image, and
 * disables the menu bar so it can't be used or dragged. It then creates one DashboardView, shows
 * it and positions it in the middle of the screen. On shutdown, the view goes back to the sandbox
 * object pool before the base shutdown runs.
 */
namespace BrivoZo.Liquid
{
    using BrivoZo.Exec;
    using static BrivoZo.Sprockets.Graphics;

    public class Dashboard : App
    {
        protected DashboardView dashboardView;

        public Dashboard(Sandbox sandbox, int id)
            : base(sandbox, id)
        {

        }

        public override string Inspect()
        {
            return "Dashboard";
        }

        public void Constructor(string arguments)
        {
            base.Constructor(arguments);

            menuBar.Active = false;
            menuBar.Draggable = false;
            Background(0xFF000000);
            Background(Program.AssetsPath + "Wallpaper\\Dashboard.jpg", true);

            int screenWidth = screen.BackingStore.Width;
            int screenHeight = screen.BackingStore.Height;

            // The view is 100 pixels smaller than the screen in each dimension. For example, a
            // 1920x1080 backing store gives an 1820x980 view.
            dashboardView = sandbox.ObjectFactory.NewDashboardView(screenWidth - 100, screenHeight - 100, thisId);
            dashboardView.Show();
            // The position is the screen midpoint moved down by half the menu bar height.
            dashboardView.Move(screenWidth / 2, screenHeight / 2 + Program.MenuBarHeight / 2);
        }

        protected override void setLiquidClass()
        {
            name = "Dashboard";
        }

        protected override void shutdown()
        {
            // The view is freed through the pool and the reference is cleared before base.shutdown
            // runs, so the field never points at a freed object.
            sandbox.ObjectPool.Free(dashboardView);
            dashboardView = null;

            base.shutdown();
        }
    }
}
