/*
 * Hosts a widget process in its own resizable window. initView builds the widget from widgetPath
 * and widgetArguments and wraps it in a WidgetView; if creation fails, it falls back to a plain
 * view and clears the error. initWindow opens the window around that view, and init then renames
 * the host after the widget and adds the Document and Edit menus. Menus the widget adds later
 * arrive as menuAdded events and are placed on the host's menu bar. RunWidget registers the widget
 * with the sandbox and starts it.
 */
using BrivoZo.Exec;
namespace BrivoZo.Liquid
{
public class WidgetHost : AppletKit
{
    protected Menu documentMenu;
    protected Menu editMenu;
    /// <summary>
    /// Handles to the Edit menu items, all of which are created grayed.
    /// </summary>
    protected Menu.MenuItem editMenuUndo;
    protected Menu.MenuItem editMenuRedo;
    protected Menu.MenuItem editMenuCut;
    protected Menu.MenuItem editMenuCopy;
    protected Menu.MenuItem editMenuPaste;
    protected string widgetPath;
    protected string widgetArguments;
    protected Widget widget;
    protected WidgetView widgetView;

    public Widget Widget { get { return widget; } }

    public WidgetHost(Sandbox sandbox, int id)
        : base(sandbox, id)
    { }

    public override string Inspect() { return "WidgetHost " + name; }

    public void Constructor(string path, string arguments)
    {
        // initView reads these two fields, so they are set before the base construction.
        widgetPath = path;
        widgetArguments = arguments;
        Constructor(arguments);
        init();
    }

    protected override void setLiquidClass() { name = "WidgetHost"; }

    void init()
    {
        // Relies on initView having created the widget.
        name = widget.Name;
        window.Rename(widget.Name + " (Hosted)");
        initMenus();
    }

    protected override void initView()
    {
        int width = 640;
        int height = 480;
        // The size defaults to 640x480; width and height properties override it when present.
        if (properties.ContainsKey("width"))
            width = Util.Int(properties["width"]);
        if (properties.ContainsKey("height"))
            height = Util.Int(properties["height"]);

        widget = sandbox.ObjectFactory.NewWidget(widgetPath, widgetArguments, thisId);
        if (process.ErrorCode == BrivoZo.ErrorCode.Normal)
        {
            SubscribeEvent(widget, "menuAdded");
            SubscribeEvent(widget, "toolBarAdded");
            widgetView = sandbox.ObjectFactory.NewWidgetView(
                width + 17, height + 17, width, height, widget, thisId);
            view = sandbox.ObjectPool.Copy(widgetView) as View;
        }
        else
        {
            // On failure the host still gets an empty view of the requested size, and the process
            // error is cleared.
            view = sandbox.ObjectFactory.NewView(width, height, thisId);
            process.ClearError();
        }
        view.SetBorderColor(0xFF000000u);
        view.SetBackgroundColor(0xFF101010u);
    }

    protected override void initWindow()
    {
        WindowKitBitFlag kitFlags = WindowKitBitFlag.Default;
        WindowBitFlag flags = WindowBitFlag.ThreeD |
            WindowBitFlag.Caption | WindowBitFlag.HasMenuBar |
            WindowBitFlag.MinMax | WindowBitFlag.Resizable;
        window = sandbox.ObjectFactory.NewWindow(name, view, kitFlags, flags, thisId);

        window.MinMax(true);
        open();
        SubscribeEvent(window, "windowStateChanged");
        sandbox.Focus = view;
    }

    protected virtual void initMenus()
    {
        documentMenu = menuBar.NewMenu("Document");
        documentMenu.AddMenuItem(MenuState.Enabled, 0,
            "Create Document", "createDocument", "");
        documentMenu.AddMenuItem(MenuState.Enabled, 0,
            "Open Document...", "openDocument", "");
        documentMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");

        documentMenu.AddMenuItem(MenuState.Enabled, 0,
            "Save Document", "saveDocument", "");
        documentMenu.AddMenuItem(MenuState.Enabled, 0,
            "Save Document As...", "saveDocumentAs", "");
        documentMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");

        documentMenu.AddMenuItem(MenuState.Enabled, 0,
            "Close Document", "closeDocument", "");
        menuBar.AddMenu(documentMenu);

        editMenu = menuBar.NewMenu("Edit");
        editMenuUndo = editMenu.AddMenuItem(MenuState.Grayed, 0, "Undo", "undo", "");
        editMenuRedo = editMenu.AddMenuItem(MenuState.Grayed, 0, "Redo", "redo", "");
        editMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
        editMenuCut = editMenu.AddMenuItem(MenuState.Grayed, 0, "Cut", "cut", "");
        editMenuCopy = editMenu.AddMenuItem(MenuState.Grayed, 0, "Copy", "copy", "");
        editMenuPaste = editMenu.AddMenuItem(MenuState.Grayed, 0, "Paste", "paste", "");
        editMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
        editMenu.AddMenuItem(MenuState.Grayed, 0, "Select All", "selectAll", "");
        menuBar.AddMenu(editMenu);
    }

    public override void Next()
    {
        // While the host has focus, keyboard focus is kept on its view before the base step runs.
        if (hasFocus())
            sandbox.Focus = view;

        base.Next();
    }

    public void RunWidget()
    {
        // The widget is added to the sandbox's processes before Run is called on it.
        sandbox.AddProcess(widget);
        widget.Run();
    }

    protected override void eventHandler(Event evt)
    {
        base.eventHandler(evt);
        // menuAdded carries the menu's pool id as text, as broadcast by WidgetKit.AddMenu. The
        // menu is looked up in the pool and added to the host's menu bar.
        if (widget != null && evt.From == widget && evt.Type == "menuAdded")
        {
            int id = Util.Int(evt.Parameters);
            Menu menu = sandbox.ObjectPool[id] as Menu;
            menuBar.AddMenu(menu);
        }
    }

    protected override void shutdown()
    {
        // Releases the host's pool references on its menus, widget and WidgetView before the base
        // shutdown.
        sandbox.ObjectPool.Free(documentMenu); documentMenu = null;
        sandbox.ObjectPool.Free(editMenu); editMenu = null;
        sandbox.ObjectPool.Free(widget); widget = null;
        sandbox.ObjectPool.Free(widgetView); widgetView = null;
        base.shutdown();
    }
}
}
