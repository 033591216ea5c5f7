/*
 * Base for widget processes: it keeps the widget's view, menus and toolbar items, and announces
 * each addition through menuAdded and toolBarAdded events. Pointer coordinates are translated from
 * screen space into the view's document space by walking up the graphic tree. Mouse messages are
 * parsed and routed to overridable handlers. Window operations are forwarded to a parent
 * WidgetHost and do nothing, or return 0, under any other parent. Held views are pooled and are
 * replaced by freeing the old reference before copying the new one.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
namespace BrivoZo.Liquid
{
public class WidgetKit : Process
{
    /// <summary>
    /// Set by WidgetView's constructors through the View property, or by SetView.
    /// </summary>
    protected View view;
    protected List<Menu> menus;
    protected List<ToolBarItem> toolBarItems;
    /// <summary>
    /// A view that mirrors this widget's view; see SyncToView.
    /// </summary>
    protected View syncToView;

    public View View { get { return view; } set { view = value; } }
    public List<Menu> Menus { get { return menus; } }
    public List<ToolBarItem> ToolBarItems { get { return toolBarItems; } }

    public WidgetKit(Sandbox sandbox, int id)
        : base(sandbox, id)
    { }

    public override string Inspect() { return "WidgetKit \"" + name + "\""; }

    public void Constructor(string arguments)
    {
        base.Constructor(arguments);
        init();
    }

    public void Constructor(string path, string arguments)
    {
        base.Constructor(path, arguments);
        init();
    }

    protected override void setLiquidClass() { name = "WidgetKit"; }

    void init()
    {
        // Registers the two events that WidgetHost.initView subscribes to.
        PCB.Quantum = 1000;

        menus = new List<Menu>();
        toolBarItems = new List<ToolBarItem>();
        RegisterEvent("menuAdded");
        RegisterEvent("toolBarAdded");
    }

    public override void Next()
    {
        // Scripted widgets run through the base process step. Otherwise each step pumps messages,
        // updates the widget's child objects and leaves a running process waiting.
        if (isScripted)
        {
            base.Next();
            return;
        }
        RunMessagePump();
        sandbox.ObjectTrees.UpdateChildren(thisId);
        if (IsRunning)
            SetState(ProcessState.Waiting);
    }

    /// <summary>
    /// Overridden with an empty body, so calling Wait on a widget does nothing.
    /// </summary>
    public override void Wait() { }

    public void AddMenu(Menu menu)
    {
        // Adding the same menu twice raises DuplicateItem. Otherwise the list takes a pool
        // reference, and the event carries the menu's pool id, which WidgetHost parses back.
        if (menus.Contains(menu))
        {
            RaiseError(BrivoZo.ErrorCode.DuplicateItem, "");
            return;
        }

        sandbox.ObjectPool.Copy(menu);
        menus.Add(menu);
        BroadcastEvent("menuAdded", menu.ThisId.ToString());
    }

    public void AddToolBarButton(string key, string tag, string messageBody)
    {
        foreach (ToolBarItem item in toolBarItems)
        {
            // Keys must be unique among toolbar items; a duplicate raises DuplicateItem and adds
            // nothing.
            if (item.Key == key)
            {
                RaiseError(BrivoZo.ErrorCode.DuplicateItem, "");
                return;
            }
        }

        // Index 0 is a placeholder that WidgetView.AttachMenus replaces with the position the
        // toolbar returns. The event parameter is the item's list index, for example 0 for the
        // first item.
        ToolBarItem newItem = new ToolBarItem { Index = 0, Key = key, Tag = tag, MessageBody = messageBody };
        toolBarItems.Add(newItem);
        BroadcastEvent("toolBarAdded", string.Format("{0}", toolBarItems.Count - 1));
    }

    public void AddToolBarSeparator()
    {
        // WidgetView.AttachMenus treats the key "|" as a separator, so a button added with that
        // key is handled the same way.
        ToolBarItem newItem = new ToolBarItem { Index = 0, Key = "|", Tag = "|", MessageBody = "" };
        toolBarItems.Add(newItem);
        BroadcastEvent("toolBarAdded", string.Format("{0}", toolBarItems.Count - 1));
    }

    public void Background(uint color)
    {
        // Alpha is forced to fully opaque, whatever color is passed in.
        color = Sprockets.Color.WithAlpha(color, 1f);
        view.SetBackgroundColor(color);
    }
    public uint GetBackground() { return view.GetAttribute("background-color").CastToColor(); }

    public override int GetMouseX()
    {
        // Starting from the screen position, each ancestor adds its horizontal scroll offset if it
        // is a View, subtracts its anchor share of its width if it is a Control, and subtracts its
        // x-position. For example, mouse x 300 over a View at x 100, scrolled by 20 and with no
        // parent, gives 300 + 20 - 100 = 220.
        int x = Sprockets.Input.MouseXPosition;
        GraphicElement element = view;
        while (element != null)
        {
            int elementX = element.GetAttribute("x-position").CastToInt();
            View asView = element as View;
            if (asView != null)
                x += asView.XOffset;
            Control asControl = element as Control;
            if (asControl != null)
                x -= (int)(asControl.Width * asControl.AnchorX);
            x -= elementX;

            element = element.GetParent() as GraphicElement;
        }
        return x;
    }

    public override int GetMouseY()
    {
        int y = Sprockets.Input.MouseYPosition;
        GraphicElement element = view;
        while (element != null)
        {
            int elementY = element.GetAttribute("y-position").CastToInt();
            View asView = element as View;
            if (asView != null)
                y += asView.YOffset;
            Control asControl = element as Control;
            if (asControl != null)
                y -= (int)(asControl.Height * asControl.AnchorY);
            y -= elementY;
            
            element = element.GetParent() as GraphicElement;
        }

        // After the walk, y is raised by 32 for a widget hosted in a WidgetHost, or lowered by
        // Program.Header otherwise.
        if (process.GetParent() is WidgetHost)
            y += 32;
        else
            y -= Program.Header;
        return y;
    }

    public int GetWindowHeight()
    {
        // Returns 0 when the widget is not hosted in a WidgetHost.
        WidgetHost host = GetParent() as WidgetHost;
        return (host != null) ? host.Window.WindowHeight : 0;
    }

    public int GetWindowWidth()
    {
        WidgetHost host = GetParent() as WidgetHost;
        return (host != null) ? host.Window.WindowWidth : 0;
    }

    public void ResizeWidget(int width, int height)
    {
        // The document size also becomes the host window's maximum size.
        view.ResizeDocument(width, height);
        SetWindowMaxSize(width, height);
    }

    public void ResizeWindow(int width, int height)
    {
        WidgetHost host = GetParent() as WidgetHost;
        if (host != null)
            host.ResizeWindow(width, height);
    }

    public void SetView(View view)
    {
        if (view == null)
        {
            RaiseError(BrivoZo.ErrorCode.NullObject, "");
            return;
        }
        // Setting the current view again does nothing; otherwise the old reference is freed before
        // the new one is copied.
        if (this.view != view)
        {
            sandbox.ObjectPool.Free(this.view);
            this.view = null;
            this.view = sandbox.ObjectPool.Copy(view) as View;
        }
    }

    public void SetWindowMaxSize(int width, int height)
    {
        WidgetHost host = GetParent() as WidgetHost;
        if (host != null)
            host.SetWindowMaxSize(width, height);
    }

    public void SetWindowMinSize(int width, int height)
    {
        WidgetHost host = GetParent() as WidgetHost;
        if (host != null)
            host.SetWindowMinSize(width, height);
    }

    public void SyncToView(View view)
    {
        if (view == null)
        {
            RaiseError(BrivoZo.ErrorCode.NullObject, "");
            return;
        }

        // Requires the current view to be a WidgetView. That view is locked so it renders without
        // scrolling, and it loses both scroll bars. It then forwards its resizes to the synced
        // view, which is sized to match it straight away.
        if (syncToView != view)
        {
            sandbox.ObjectPool.Free(syncToView);
            syncToView = null;
            syncToView = sandbox.ObjectPool.Copy(view) as View;
            WidgetView widgetView = this.view as WidgetView;
            widgetView.IsLocked = true;
            widgetView.HideHSB();
            widgetView.HideVSB();
            widgetView.SyncToView(syncToView);
            syncToView.Resize(widgetView.Width, widgetView.Height);
        }
    }

    public void UnlimitedMaxSize()
    {
        WidgetHost host = GetParent() as WidgetHost;
        if (host != null)
            host.Window.UnlimitedMaxSize();
    }

    // Events:
    public virtual void onMouseMove(Object from, Object to, int x, int y) { }
    public virtual void onMouseDown(Object from, Object to, int region) { }
    public virtual void onMouseUp(Object from, Object to, int region) { }
    public virtual void onClicked(Object from, Object to, int region) { }
    public virtual void onDoubleClicked(Object from, Object to, int region) { }
    public virtual void onMouseWheel(Object from, Object to, int delta) { }

    protected override void messageHandler(Message message)
    {
        // mouseMove ignores the message parameters and reads the pointer through GetMouseX and
        // GetMouseY. The other mouse messages parse their parameters as an integer region or wheel
        // delta, and anything else goes to the base handler.
        Object from = message.From;
        Object to = message.To;
        string type = message.Type;
        string data = message.Parameters;

        switch (type)
        {
            case "mouseMove":
                {
                    int x = GetMouseX(), y = GetMouseY();
                    onMouseMove(from, to, x, y);
                }
                break;
            case "mouseDown":
                {
                    onMouseDown(from, to, Util.Int(data));
                }
                break;
            case "mouseUp":
                {
                    onMouseUp(from, to, Util.Int(data));
                }
                break;
            case "clicked":
                {
                    onClicked(from, to, Util.Int(data));
                }
                break;
            case "doubleClicked":
                {
                    onDoubleClicked(from, to, Util.Int(data));
                }
                break;
            case "mouseWheel":
                {
                    onMouseWheel(from, to, Util.Int(data));
                }
                break;
            default:
                {
                    base.messageHandler(message);
                }
                break;
        }
    }

    protected override void shutdown()
    {
        // Releases the synced view's pool reference before the base shutdown.
        sandbox.ObjectPool.Free(syncToView); syncToView = null;
        base.shutdown();
        view = null;
        menus = null;
        toolBarItems = null;
    }

    /// <summary>
    /// Index is the toolbar position recorded by WidgetView.AttachMenus, which DetachMenus uses to
    /// remove the item.
    /// </summary>
    public class ToolBarItem
    {
        public int Index { get; set; }
        public string Key { get; set; }
        public string Tag { get; set; }
        public string MessageBody { get; set; }
    }
}
}
