/*
 * Shows a widget's content inside a scrollable view and links the widget to its host's menu bar
 * and toolbar. Each constructor takes a pool reference on the widget and points the widget's View
 * back at this view. AttachMenus and DetachMenus add and remove the widget's menus and toolbar
 * items. renderChildren draws the widget's child objects translated by the scroll offset unless
 * the view is locked, and a synced view is resized along with this one.
 */
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid
{
public class WidgetView : View
{
    protected MenuBar menuBar;
    protected ToolBar toolBar;
    protected Widget widget;
    protected View syncToView;

    public WidgetView(Sandbox sandbox, int id)
        : base(sandbox, id)
    { }

    public override string Inspect()
    {
        // Scroll views report their document size; other views report their own size.
        int width = !isScrollView ? this.width : documentWidth;
        int height = !isScrollView ? this.height : documentHeight;
        return string.Format("WidgetView (Size: {0}x{1})", width, height);
    }

    public void Constructor(int width, int height, Widget widget)
    {
        Constructor(width, height);
        this.widget = sandbox.ObjectPool.Copy(widget) as Widget;
        // Assigned through the property, so the widget takes no pool reference of its own on this
        // view.
        widget.View = this;
    }

    public void Constructor(int width, int height, int documentWidth,
        int documentHeight, Widget widget)
    {
        Constructor(width, height, documentWidth, documentHeight);
        this.widget = sandbox.ObjectPool.Copy(widget) as Widget;
        widget.View = this;
    }

    public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
    {
        base.AttachMenus(menuBar, toolBar);
        this.menuBar = menuBar;
        if (menuBar != null)
        {
            foreach (Menu menu in widget.Menus)
                menuBar.AddMenu(menu);
        }
        this.toolBar = toolBar;
        if (toolBar != null)
        {
            List<WidgetKit.ToolBarItem> toolBarItems = widget.ToolBarItems;
            // Toolbar ids start at 200 and rise by one per item, separators included, so the third
            // item gets 202.
            int id = 200;
            foreach (WidgetKit.ToolBarItem toolBarItem in toolBarItems)
            {
                string key = toolBarItem.Key;
                if (key == "|")
                {
                    // Each item records the position the toolbar returns, which DetachMenus later
                    // uses.
                    toolBarItem.Index = toolBar.AddSeparator();
                }
                else
                {
                    string tag = toolBarItem.Tag;
                    string messageBody = toolBarItem.MessageBody;
                    toolBarItem.Index = toolBar.AddButton(key, id, tag, widget, messageBody);
                }
                ++id;
            }
        }
    }

    public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
    {
        base.DetachMenus(menuBar, toolBar);
        if (menuBar != null)
        {
            foreach (Menu menu in widget.Menus)
                menuBar.RemoveMenu(menu);
        }
        if (toolBar != null)
        {
            List<WidgetKit.ToolBarItem> toolBarItems = widget.ToolBarItems;
            // Items are removed from last to first, so if removing an item shifts the ones after
            // it, the indexes still to be removed stay valid.
            for (int i = toolBarItems.Count - 1; i >= 0; --i)
            {
                WidgetKit.ToolBarItem toolBarItem = toolBarItems[i];
                toolBar.RemoveItem(toolBarItem.Index);
            }
        }
    }

    public override void Resize(int width, int height)
    {
        base.Resize(width, height);
        if (syncToView != null)
            syncToView.Resize(width, height);
    }

    public void SyncToView(View view)
    {
        if (view == null)
        {
            RaiseError(BrivoZo.ErrorCode.NullObject, "");
            return;
        }

        if (syncToView != view)
        {
            sandbox.ObjectPool.Free(syncToView);
            syncToView = null;
            syncToView = sandbox.ObjectPool.Copy(view) as View;
        }
    }
    
    protected override void renderChildren(Ortho gl)
    {
        gl.PushMatrix();
        // A locked view, set by WidgetKit.SyncToView, draws at its origin and ignores its own
        // scroll offsets.
        if (!isLocked)
            gl.Translate(x1 - xOffset, y1 - yOffset);
        else
            gl.Translate(x1, y1);
        sandbox.ObjectTrees.RenderChildren(widget.ThisId, gl);
        gl.PopMatrix();
    }

    protected override void shutdown()
    {
        sandbox.ObjectPool.Free(widget); widget = null;
        sandbox.ObjectPool.Free(syncToView); syncToView = null;
        base.shutdown();
        menuBar = null;
        toolBar = null;
    }
}
}
