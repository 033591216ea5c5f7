/*
 * Runs a tabbed document editor as a sandboxed app: boot builds a toolbar, a Document menu, an
 * Edit menu and a tab control, then opens the file named by the startup arguments. Each file
 * becomes a Document chosen by its extension, either a built-in text or code type or a widget
 * picked through a file association; it is wrapped in a View and a TabPage and added to the tab
 * control. Menu and toolbar commands arrive as messages, and messageHandler routes them to the
 * menuDocument and menuEdit methods, which act on the `document` field that activateTab sets and
 * inactivateTab clears. Events from documents, such as documentModified or textSelected, refresh
 * which Edit items and toolbar buttons are enabled. Dialogs take two callbacks: the first reads
 * the window's result and the second runs after the window closes, with the passThru fields
 * carrying state from one to the other.
 */
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{

/// <summary>
/// App subclass whose boot steps and document factories are virtual, so a subclass can change the
/// supported types, menus or views by overriding single steps.
/// </summary>
public class DocumentKit : App
{
/// <summary>
/// Border colours given to TransitionToColor: activateTab and inactivateTab pick the busy or
/// non-busy variant from TabPage.IsBusy, and initControls uses TAB_INACTIVE for the tab control's
/// own border.
/// </summary>
public const uint TAB_ACTIVE = 0xFFCC6633;
public const uint TAB_INACTIVE = 0xFF808080;
public const uint TAB_BUSY_ACTIVE = 0xFF00C000;
public const uint TAB_BUSY_INACTIVE = 0xFF004000;

/// <summary>
/// Null until initControls runs, and null again after reset or shutdown.
/// </summary>
public TabControl TabControl { get { return tabControl; } }
        
protected Menu documentMenu;
protected Menu editMenu;

/// <summary>
/// Handles kept so the update methods can Activate or Deactivate each Edit item; every one of them
/// starts Grayed in initMenus.
/// </summary>
protected Menu.MenuItem editMenuUndo;
protected Menu.MenuItem editMenuRedo;
protected Menu.MenuItem editMenuCut;
protected Menu.MenuItem editMenuCopy;
protected Menu.MenuItem editMenuPaste;
protected Menu.MenuItem editMenuFind;
protected Menu.MenuItem editMenuReplace;
protected Menu.MenuItem editMenuSelectAll;

protected ToolBar toolBar;

/// <summary>
/// Toolbar indices returned by AddButton, passed back to EnableItem and DisableItem. Replace has a
/// menu item but no toolbar button, so it has no index here.
/// </summary>
protected int toolBarUndo;
protected int toolBarRedo;
protected int toolBarCut;
protected int toolBarCopy;
protected int toolBarPaste;
protected int toolBarFind;
protected int toolBarSelectAll;

protected TabControl tabControl;
/// <summary>
/// Document of the active tab. activateTab sets it and inactivateTab sets it to null, so it is null
/// while no tab is active; the edit handlers null-check it, and messageHandler only dispatches save
/// and edit commands when it is set.
/// </summary>
protected Document document;
/// <summary>
/// Chooses editor views over read-only views in createView, and an association's editor widget over
/// its view widget; init sets it to true, so a subclass that wants viewing only clears it after
/// init.
/// </summary>
protected bool allowEditing;

/// <summary>
/// The default type selects the initial filter in the Open dialog, and the default extension names
/// the file proposed for a new document.
/// </summary>
protected DataType defaultDocumentType;
protected string defaultDocumentExtension;
protected List<DataType> supportedDocuments;

/// <summary>
/// onDocumentCreate sets passThruError when the chosen file already exists, and
/// onPostDocumentCreate reads it after the input box closes; passThruCount carries the Replace All
/// count from onReplace to onPostReplace.
/// </summary>
protected bool passThruError;
protected int passThruCount;

public DocumentKit(Sandbox sandbox, int id) : base(sandbox, id)
{
}

public override string Inspect()
{
    return "DocumentKit";
}

/// <summary>
/// Both overloads run the base constructor, then the same app setup, and call boot last so the
/// menus and controls are built after that setup.
/// </summary>
public void Constructor(string arguments)
{
    base.Constructor(arguments);

    // With beep false, the exit confirmation in messageHandler opens without Sprockets.Audio.Beep.
    beep = false;
    closeCaption = "Are you sure you want to exit " + name + "?";
    AboutBox(name, "Copyright 2023 by Sam Rivers", "All Rights Reserved Worldwide");

    boot(arguments);
}

public void Constructor(string path, string arguments)
{
    base.Constructor(path, arguments);

    beep = false;
    closeCaption = "Are you sure you want to exit " + name + "?";
    AboutBox(name, "Copyright 2023 by Sam Rivers", "All Rights Reserved Worldwide");

    boot(arguments);
}

/// <summary>
/// Sets `name`, which supplies the caption of every message box, input box and close prompt in this
/// class.
/// </summary>
protected override void setLiquidClass()
{
    name = "DocumentKit";
}

public override void Next()
{
    base.Next();
}

/// <summary>
/// The order matters: init creates toolBar and the supportedDocuments list that initToolBar and
/// initDocumentTypes fill, and initControls creates tabControl before openFirstDocument adds the
/// first tab to it.
/// </summary>
protected virtual void boot(string arguments)
{
    init();
    initDocumentTypes();
    initBackground();
    initMenus();
    initToolBar();
    initControls();
    openFirstDocument(arguments);
}

/// <summary>
/// The toolbar spans the full backing-store width and sits directly under the menu bar at y =
/// MenuBar.HEIGHT.
/// </summary>
protected virtual void init()
{
    int width = screen.BackingStore.Width;
    int height = screen.BackingStore.Height;

    toolBar = sandbox.ObjectFactory.NewToolBar(width, Program.ToolBarHeight, HorizontalAlignment.Left, thisId);
    toolBar.Show();
    toolBar.Move(0, MenuBar.HEIGHT);

    document = null;
    allowEditing = true;
    supportedDocuments = new List<DataType>();
}

/// <summary>
/// getFileFilters builds the Open dialog filter from supportedDocuments, so a subclass that adds
/// types here also adds them to that dialog.
/// </summary>
protected virtual void initDocumentTypes()
{
    defaultDocumentType = DataType.Text;
    defaultDocumentExtension = ".txt";
    supportedDocuments.Add(DataType.Text);
}

/// <summary>
/// Empty hook that boot calls between the document types and the menus.
/// </summary>
protected virtual void initBackground()
{
}

/// <summary>
/// The last string of each AddMenuItem is the message type that messageHandler dispatches, for
/// example "saveDocumentAs" goes to menuDocumentSaveDocumentAs. The Document items are always
/// enabled; the Edit items start grayed until activateTab refreshes them.
/// </summary>
protected virtual void initMenus()
{
    documentMenu = menuBar.NewMenu("Document");

    documentMenu.AddMenuItem(MenuState.Enabled, 0, "Create Document", "createDocument", "");
    documentMenu.AddMenuItem(MenuState.Enabled, 0, "Open Document...", "openDocument", "");
    documentMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
    documentMenu.AddMenuItem(MenuState.Enabled, 0, "Save Document", "saveDocument", "");
    documentMenu.AddMenuItem(MenuState.Enabled, 0, "Save Document As...", "saveDocumentAs", "");
    documentMenu.AddMenuItem(MenuState.Enabled, 0, "Save All", "saveAll", "");
    documentMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
    documentMenu.AddMenuItem(MenuState.Enabled, 0, "Close Document", "closeDocument", "");

    menuBar.AddMenu(documentMenu);

    editMenu = menuBar.NewMenu("Edit");

    editMenuUndo = editMenu.AddMenuItem(MenuState.Grayed, 0, "Undo", "undo", "");
    editMenuRedo = editMenu.AddMenuItem(MenuState.Grayed, 0, "Redo", "redo", "");
    editMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
    editMenuCut = editMenu.AddMenuItem(MenuState.Grayed, 0, "Cut", "cut", "");
    editMenuCopy = editMenu.AddMenuItem(MenuState.Grayed, 0, "Copy", "copy", "");
    editMenuPaste = editMenu.AddMenuItem(MenuState.Grayed, 0, "Paste", "paste", "");
    editMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
    editMenuFind = editMenu.AddMenuItem(MenuState.Grayed, 0, "Find...", "find", "");
    editMenuReplace = editMenu.AddMenuItem(MenuState.Grayed, 0, "Replace...", "replace", "");
    editMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
    editMenuSelectAll = editMenu.AddMenuItem(MenuState.Grayed, 0, "Select All", "selectAll", "");

    menuBar.AddMenu(editMenu);
}

/// <summary>
/// Each button sends the same message string as the matching menu item, addressed to this app, so
/// menu and toolbar share one handler.
/// </summary>
protected virtual void initToolBar()
{
    toolBar.AddButton("Create", 101, "Create Document", this, "createDocument");
    toolBar.AddButton("Open", 102, "Open Document", this, "openDocument");
    toolBar.AddButton("Save", 103, "Save Document", this, "saveDocument");
    toolBar.AddSeparator();
    toolBarUndo = toolBar.AddButton("Undo", 104, "Undo", this, "undo");
    toolBarRedo = toolBar.AddButton("Redo", 105, "Redo", this, "redo");
    toolBar.AddSeparator();
    toolBarCut = toolBar.AddButton("ContentCut", 106, "Cut", this, "cut");
    toolBarCopy = toolBar.AddButton("ContentCopy", 107, "Copy", this, "copy");
    toolBarPaste = toolBar.AddButton("ContentPaste", 108, "Paste", this, "paste");
    toolBar.AddSeparator();
    toolBarFind = toolBar.AddButton("Search", 109, "Find", this, "find");
    toolBar.AddSeparator();
    toolBarSelectAll = toolBar.AddButton("SelectAll", 110, "Select All", this, "selectAll");
    toolBar.AddSeparator();
    toolBar.DisableItem(toolBarUndo);
    toolBar.DisableItem(toolBarRedo);
    toolBar.DisableItem(toolBarCut);
    toolBar.DisableItem(toolBarCopy);

    // Before any tab exists, Paste follows whether the clipboard holds data; once a tab activates,
    // updateCutCopyPasteButtons switches it to document.CanPaste.
    if (Sprockets.Input.IsClipboardBufferEmpty)
    {
        toolBar.DisableItem(toolBarPaste);
    }
    else
    {
        toolBar.EnableItem(toolBarPaste);
    }

    toolBar.DisableItem(toolBarFind);
    toolBar.DisableItem(toolBarSelectAll);
}

/// <summary>
/// The tab control is inset by 8 pixels on every side of the area below the menu bar and toolbar.
/// On a 640-wide screen, w = 624 and x = 8; its height is the screen height minus 16, minus both
/// bar heights.
/// </summary>
protected virtual void initControls()
{
    int width = screen.BackingStore.Width;
    int height = screen.BackingStore.Height;
    int w = width - 16;
    int h = height - 16 - MenuBar.HEIGHT - Program.ToolBarHeight;

    tabControl = sandbox.ObjectFactory.NewTabControl(w, h, thisId);
    tabControl.Show();
    tabControl.HAlign(HorizontalAlignment.Left);
    tabControl.VAlign(VerticalAlignment.Top);
    tabControl.Move(8, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
    tabControl.SetBorderColor(TAB_INACTIVE);
    tabControl.SetBackgroundColor(0x400080FF);

    // These subscriptions feed eventHandler: tabActive and tabInactive drive activateTab and
    // inactivateTab, while tabAdd and tabRemove are received and ignored.
    SubscribeEvent(tabControl, "tabActive");
    SubscribeEvent(tabControl, "tabInactive");
    SubscribeEvent(tabControl, "tabAdd");
    SubscribeEvent(tabControl, "tabRemove");
}

/// <summary>
/// An empty argument string throws NotSupportedException, so this base version needs a path at
/// startup; any other string is handed to loadDocument as a path.
/// </summary>
protected virtual void openFirstDocument(string arguments)
{
    if (arguments == "")
        throw new System.NotSupportedException();

    loadDocument(arguments);
}

/// <summary>
/// Tears down the menus and the tab control; the toolbar is only hidden, while shutdown is the
/// method that frees it.
/// </summary>
protected virtual void reset()
{
    toolBar.Hide();
    menuBar.RemoveMenu(documentMenu);
    menuBar.RemoveMenu(editMenu);
    sandbox.ObjectPool.Free(documentMenu);
    documentMenu = null;
    sandbox.ObjectPool.Free(editMenu);
    editMenu = null;
    sandbox.ObjectPool.Free(tabControl);
    tabControl = null;
}

/// <summary>
/// Runs on tabActive. The view attaches its own menus and buttons to the shared bars, then the
/// three update methods read tabControl.ActiveTab to set the Edit state.
/// </summary>
protected virtual void activateTab(TabPage tabPage)
{
    document = tabPage.Document;
    tabPage.View.AttachMenus(menuBar, toolBar);

    if (!tabPage.IsBusy)
        tabPage.TransitionToColor(TAB_ACTIVE);
    else
        tabPage.TransitionToColor(TAB_BUSY_ACTIVE);

    updateUndoRedoButtons();
    updateCutCopyPasteButtons();
    updateFindReplaceButtons();
    // Focus moves to the view so that keystrokes go to the activated document.
    sandbox.Focus = tabPage.View;
}

/// <summary>
/// Kept as a virtual wrapper so that subclasses can act on each tab as it is added.
/// </summary>
protected virtual void addTab(TabPage tabPage)
{
    tabControl.Add(tabPage);
}

/// <summary>
/// Makes a new file at path. Built-in extensions get their own document type and selection events,
/// and CreateFile writes the file at the end. For images and .lts, a temporary document writes the
/// file, then an associated widget opens it and a WidgetDocument is returned. Every other case,
/// including a missing association or a failed widget, falls back to a plain Text document.
/// </summary>
protected virtual Document createDocument(string path)
{
    Document document = null;
    Widget widget = null;

    string pathName = fileManager.GetFullPath(path);
    // GetExtension keeps the leading dot and the case as typed, and the string switch is
    // case-sensitive, so "notes.TXT" misses the ".txt" case and goes to default.
    string fileExtension = System.IO.Path.GetExtension(pathName);

    switch (fileExtension)
    {
        case ".txt":
            document = sandbox.ObjectFactory.NewText(thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".lrt":
            document = sandbox.ObjectFactory.NewRichText(thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".ldc":
            document = sandbox.ObjectFactory.NewCode(true, thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".bas":
            document = sandbox.ObjectFactory.NewBasicCode(true, thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".sql":
            document = sandbox.ObjectFactory.NewSQL(true, thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        default:
            if (fileManager.IsImageFile(path))
            {
                document = sandbox.ObjectFactory.NewImage(thisId);
            }
            else if (fileExtension == ".lts")
            {
                document = sandbox.ObjectFactory.NewTileSet(thisId);
            }

            if (document != null)
            {
                // The format-specific document exists only to write the new file so that the
                // widget has something to open; it is freed at once and document is reset to null.
                document.CreateFile(pathName);
                sandbox.ObjectPool.Free(document);
                document = null;

                FileAssociation association = sandbox.Root.GetFileAssociation(fileExtension);

                if (association != null)
                {
                    string viewWidget = association.ViewWidget;
                    string editorWidget = association.EditorWidget;

                    // The widget is loaded from Program.LiquidPath + "Widgets\\" + its name, with
                    // the quoted full path as its argument; the editor widget wins when editing is
                    // allowed and one is named.
                    if (allowEditing && editorWidget != "")
                    {
                        widget = sandbox.ObjectFactory.NewWidget(Program.LiquidPath + "Widgets\\" + editorWidget, "\"" + pathName + "\"", thisId);
                    }
                    else if (viewWidget != "")
                    {
                        widget = sandbox.ObjectFactory.NewWidget(Program.LiquidPath + "Widgets\\" + viewWidget, "\"" + pathName + "\"", thisId);
                    }

                    if (widget != null)
                    {
                        // NewWidget reports failure through process.ErrorCode. On failure the
                        // error is cleared and the widget freed, and the code drops to the Text
                        // fallback below, which calls CreateFile on the same path.
                        if (process.ErrorCode == ErrorCode.NoError)
                        {
                            SubscribeEvent(widget, "menuAdded");
                            SubscribeEvent(widget, "toolBarAdded");
                            document = sandbox.ObjectFactory.NewWidgetDocument(widget, thisId);
                            document.OpenFile(pathName);
                            // The local widget handle is released once the WidgetDocument holds
                            // the widget, the same pattern used for views and tab pages.
                            sandbox.ObjectPool.Free(widget);
                            widget = null;
                            return document;
                        }
                        else
                        {
                            process.ClearError();
                            sandbox.ObjectPool.Free(widget);
                            widget = null;
                        }
                    }
                }
            }
            break;
    }

    // Reached for unknown extensions and for any association path that did not return early.
    if (document == null)
    {
        document = sandbox.ObjectFactory.NewText(thisId);
        SubscribeEvent(document, "textSelected");
        SubscribeEvent(document, "textUnselected");
    }

    document.CreateFile(pathName);
    return document;
}

/// <summary>
/// Same sequence as loadDocument, but the document comes from createDocument, so the file is
/// created rather than opened.
/// </summary>
protected virtual Document createDocumentAs(string path)
{
    Document document = createDocument(path);
    TabPage tabPage = createTabPage(document);
    addTab(tabPage);
    tabControl.Activate(tabPage);
    // The local handles are released once the tab control holds the page.
    sandbox.ObjectPool.Free(tabPage);
    tabPage = null;
    sandbox.ObjectPool.Free(document);

    return document;
}

protected virtual TabPage createTabPage(Document document)
{
    // eventHandler refreshes the buttons on dataSaved, documentModified, undo, redo, cut and copy
    // when these come from the active document.
    SubscribeEvent(document, "dataPathChanged");
    SubscribeEvent(document, "dataSaved");
    SubscribeEvent(document, "documentModified");
    SubscribeEvent(document, "undo");
    SubscribeEvent(document, "redo");
    SubscribeEvent(document, "cut");
    SubscribeEvent(document, "copy");
    SubscribeEvent(document, "paste");
    SubscribeEvent(document, "selectAll");

    //   -1 to account for border of TabPage.
    int width = tabControl.Width;
    // For a tab control 400 pixels high, the view gets 400 − TAB_HEIGHT and the page one pixel
    // less.
    int height = tabControl.Height;
    // The tab title is the document's Filename.
    string name = document.Filename;
    View view = createView(width, (height - TabControl.TAB_HEIGHT), document);
    TabPage tabPage = sandbox.ObjectFactory.NewTabPage(width, (height - TabControl.TAB_HEIGHT) - 1, name, document, view, thisId);
    // Focus goes to the new view before its page is added and activated.
    sandbox.Focus = view;

    sandbox.ObjectPool.Free(view);
    view = null;

    return tabPage;
}

/// <summary>
/// Picks a view by DataType, using an editor when allowEditing is set and a read-only view when it
/// is clear. Code editors get three true flags, while BasicCode and SqlCode editors get true,
/// false, false. A widget view gets an inner area 17 pixels smaller in each dimension, and any
/// DataType not listed throws NotSupportedException.
/// </summary>
protected virtual View createView(int width, int height, Document document)
{
    View view;

    switch (document.DataType)
    {
        case DataType.Text:
            // The `as` casts give null when the object is not that class, and that null is passed
            // to the factory as it stands.
            Text text = document as Text;
            if (allowEditing)
                view = sandbox.ObjectFactory.NewTextEditor(width, height, text, thisId);
            else
                view = sandbox.ObjectFactory.NewTextView(width, height, text, thisId);
            break;
        case DataType.RichText:
            RichText richText = document as RichText;
            if (allowEditing)
                view = sandbox.ObjectFactory.NewRichTextEditor(width, height, richText, thisId);
            else
                view = sandbox.ObjectFactory.NewRichTextView(width, height, richText, thisId);
            break;
        case DataType.Code:
            Code code = document as Code;
            if (allowEditing)
                view = sandbox.ObjectFactory.NewCodeEditor(width, height, code, true, true, true, thisId);
            else
                view = sandbox.ObjectFactory.NewCodeView(width, height, code, true, thisId);
            break;
        case DataType.BasicCode:
            code = document as Code;
            if (allowEditing)
                view = sandbox.ObjectFactory.NewCodeEditor(width, height, code, true, false, false, thisId);
            else
                view = sandbox.ObjectFactory.NewCodeView(width, height, code, true, thisId);
            break;
        case DataType.SqlCode:
            code = document as Code;
            if (allowEditing)
                view = sandbox.ObjectFactory.NewCodeEditor(width, height, code, true, false, false, thisId);
            else
                view = sandbox.ObjectFactory.NewCodeView(width, height, code, true, thisId);
            break;

        case DataType.Widget:
            Widget widget = (document as WidgetDocument).Widget;
            view = sandbox.ObjectFactory.NewWidgetView(width, height, width - 17, height - 17, widget, thisId);
            break;
        default:
            throw new System.NotSupportedException();
    }

    // Every view gets the same border and background colours, whatever its type.
    view.SetBorderColor(0xFF000000);
    view.SetBackgroundColor(0xFF101010);

    return view;
}

/// <summary>
/// Joins each supported type's filter with "|" and ends with the All files pair. The index is the
/// 1-based position of defaultDocumentType: for [Text, Code] with Code as the default it is 2, and
/// when the default is absent it stays 1.
/// </summary>
protected void getFileFilters(out string outFilter, out int outFilterIndex)
{
    string filter = "";
    int index = 1;
    int i = 1;

    foreach (DataType dataType in supportedDocuments)
    {
        filter += process.FileManager.GetFilter(dataType) + "|";
        if (defaultDocumentType == dataType)
            index = i;
        i++;
    }

    filter += "All files (*.*)|*.*";

    outFilter = filter;
    outFilterIndex = index;
}

/// <summary>
/// Mirror of activateTab: the view's menus leave the shared bars and document goes back to null, so
/// edit commands do nothing until another tab activates.
/// </summary>
protected virtual void inactivateTab(TabPage tabPage)
{
    tabPage.View.DetachMenus(menuBar, toolBar);
    document = null;

    if (!tabPage.IsBusy)
        tabPage.TransitionToColor(TAB_INACTIVE);
    else
        tabPage.TransitionToColor(TAB_BUSY_INACTIVE);
}

/// <summary>
/// Returns true as soon as one tab holds a modified document; with no tabs it returns false.
/// </summary>
protected bool isUnsaved()
{
    foreach (TabPage tabPage in tabControl.TabPages)
    {
        if (tabPage.Document.IsModified)
            return true;
    }

    return false;
}

/// <summary>
/// Opens, wraps, adds and activates a tab, then releases the local handles; the tabActive event
/// that follows sets `document`.
/// </summary>
protected virtual void loadDocument(string path)
{
    Document document = openDocument(path);
    TabPage tabPage = createTabPage(document);
    addTab(tabPage);
    tabControl.Activate(tabPage);
    sandbox.ObjectPool.Free(tabPage);
    tabPage = null;
    sandbox.ObjectPool.Free(document);
    document = null;
}

/// <summary>
/// Like createDocument, but it opens existing files. .ldi is also treated as Code, and a .ldw file
/// is itself loaded as a widget. Associated widgets return early after OpenFile; every other path
/// reaches OpenFile at the end.
/// </summary>
protected virtual Document openDocument(string path)
{
    Document document = null;
    Widget widget = null;

    string pathName = fileManager.GetFullPath(path);
    string fileExtension = System.IO.Path.GetExtension(pathName);

    switch (fileExtension)
    {
        case ".txt":
            document = sandbox.ObjectFactory.NewText(thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".lrt":
            document = sandbox.ObjectFactory.NewRichText(thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".ldc":
        case ".ldi":
            document = sandbox.ObjectFactory.NewCode(true, thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".bas":
            document = sandbox.ObjectFactory.NewBasicCode(true, thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".sql":
            document = sandbox.ObjectFactory.NewSQL(true, thisId);
            SubscribeEvent(document, "textSelected");
            SubscribeEvent(document, "textUnselected");
            break;
        case ".ldw":
            // A .ldw file is loaded with empty arguments. On success the WidgetDocument is opened
            // by the OpenFile call at the end; on failure the error is cleared and the file opens
            // as plain text.
            widget = sandbox.ObjectFactory.NewWidget(pathName, "", thisId);
            if (process.ErrorCode == ErrorCode.NoError)
            {
                SubscribeEvent(widget, "menuAdded");
                SubscribeEvent(widget, "toolBarAdded");
                document = sandbox.ObjectFactory.NewWidgetDocument(widget, thisId);
            }
            else
            {
                process.ClearError();
            }
            sandbox.ObjectPool.Free(widget);
            widget = null;
            break;
        default:
            // Every other extension, images included, depends on a file association; without one,
            // the file opens as plain text.
            FileAssociation association = sandbox.Root.GetFileAssociation(fileExtension);

            if (association != null)
            {
                string viewWidget = association.ViewWidget;
                string editorWidget = association.EditorWidget;

                if (allowEditing && editorWidget != "")
                {
                    widget = sandbox.ObjectFactory.NewWidget(Program.LiquidPath + "Widgets\\" + editorWidget, "\"" + pathName + "\"", thisId);
                }
                else if (viewWidget != "")
                {
                    widget = sandbox.ObjectFactory.NewWidget(Program.LiquidPath + "Widgets\\" + viewWidget, "\"" + pathName + "\"", thisId);
                }

                if (widget != null)
                {
                    if (process.ErrorCode == ErrorCode.NoError)
                    {
                        SubscribeEvent(widget, "menuAdded");
                        SubscribeEvent(widget, "toolBarAdded");
                        document = sandbox.ObjectFactory.NewWidgetDocument(widget, thisId);
                        document.OpenFile(pathName);
                        sandbox.ObjectPool.Free(widget);
                        widget = null;
                        return document;
                    }
                    else
                    {
                        process.ClearError();
                        sandbox.ObjectPool.Free(widget);
                        widget = null;
                    }
                }
            }
            break;
    }

    if (document == null)
    {
        document = sandbox.ObjectFactory.NewText(thisId);
        SubscribeEvent(document, "textSelected");
        SubscribeEvent(document, "textUnselected");
    }

    document.OpenFile(pathName);
    return document;
}

protected virtual void removeTab(TabPage tabPage)
{
    tabControl.Remove(tabPage);
}

/// <summary>
/// Returns focus to the active tab's view and does nothing when no tab is active; it runs after
/// dialogs close and after clicks on the toolbar or tab strip.
/// </summary>
protected void restoreFocus()
{
    TabPage tabPage = tabControl.ActiveTab;

    if (tabPage != null)
        sandbox.Focus = tabPage.View;
}

/// <summary>
/// Tries Untitled-1 up to Untitled-1000 in directory. If Untitled-1.txt and Untitled-2.txt exist,
/// it returns …\Untitled-3.txt; if all 1000 are taken, it returns the unnumbered name whether or
/// not that file exists.
/// </summary>
protected string findNextFreeFile(string directory, string documentExtension)
{
    for (int i = 1; i <= 1000; ++i)
    {
        string pathName = directory + string.Format("\\Untitled-{0}{1}", i, documentExtension);

        if (!System.IO.File.Exists(pathName))
        {
            return pathName;
        }
    }

    return directory + "\\Untitled" + documentExtension;
}

protected virtual void menuDocumentCreateDocument()
{
    // Only the file name is proposed; onDocumentCreate joins the answer back onto
    // currentDirectory.
    string initial = System.IO.Path.GetFileName(findNextFreeFile(currentDirectory, defaultDocumentExtension));
    InputBox("Enter a filename.", name, initial, onDocumentCreate, onPostDocumentCreate);
}

/// <summary>
/// Returns false when the dialog returns an empty string (cancelled) and true once the chosen file
/// is loaded. process.LastTime is set after the dialog call returns.
/// </summary>
protected virtual bool menuDocumentOpenDocument()
{
    string defaultExtension = defaultDocumentExtension;
    string filter = "";
    int filterIndex = 1;
    getFileFilters(out filter, out filterIndex);

    string filename = Program.OpenFileDialog(filter, true, defaultExtension, filterIndex, "");
    process.LastTime = Program.AtomicClock;

    if (filename == "")
        return false;

    loadDocument(filename);
    return true;
}

/// <summary>
/// messageHandler calls this only while a document is active.
/// </summary>
protected virtual void menuDocumentSaveDocument()
{
    document.SaveFile();
}

/// <summary>
/// Offers the document's own filter plus All files. When SaveFileAs returns true, dataPathChanged
/// is broadcast with the new name. If it returned true but set BadFileFormat, the error is cleared,
/// the prior path is broadcast again and an error box is shown. A false result changes nothing.
/// </summary>
protected virtual void menuDocumentSaveDocumentAs()
{
    string priorFilename = document.Path;
    string filter = document.FileFilter + "|All files (*.*)|*.*";
    string defaultExtension = document.Extension;
    int filterIndex = 1;

    string filename = Program.SaveFileDialog(filter, false, defaultExtension, filterIndex, "");
    process.LastTime = Program.AtomicClock;

    if (filename == "")
        return;

    if (document.SaveFileAs(filename))
    {
        if (process.ErrorCode == ErrorCode.BadFileFormat)
        {
            ClearError();
            document.BroadcastEvent("dataPathChanged", priorFilename);
            MessageBox("Can't save the Image in the file format specified.", name, MessageBoxButtons.Ok, MessageBoxIcon.Error, 1);
            return;
        }

        document.BroadcastEvent("dataPathChanged", filename);
    }
}

/// <summary>
/// Saves every tab's document, whether modified or not.
/// </summary>
protected virtual void menuDocumentSaveAll()
{
    foreach (TabPage tabPage in tabControl.TabPages)
    {
        tabPage.Document.SaveFile();
    }
}

/// <summary>
/// Removes the active tab, which is the tab that `document` came from.
/// </summary>
protected virtual void menuDocumentCloseDocument()
{
    tabControl.RemoveActiveTab();
}

/// <summary>
/// The edit actions act on the active document and do nothing when none is active.
/// </summary>
protected void menuEditUndo()
{
    document?.Undo();
}

protected void menuEditRedo()
{
    document?.Redo();
}

protected void menuEditCut()
{
    document?.Cut();
}

protected void menuEditCopy()
{
    document?.Copy();
}

protected void menuEditPaste()
{
    document?.Paste();
}

/// <summary>
/// Opens a FindBox prefilled with the last search, sends focus to its input, then releases the
/// local handle; onFind handles each action and onPostFind runs when the box closes.
/// </summary>
protected void menuEditFind()
{
    if (document != null)
    {
        string lastFind = document.GetLastFind();
        FindBox findBox = sandbox.ObjectFactory.NewFindBox(lastFind, thisId);
        InternalShowModal(findBox, false, onFind, onPostFind);
        sandbox.Focus = findBox.Input;
        sandbox.ObjectPool.Free(findBox);
        findBox = null;
    }
}

protected void menuEditFindNext()
{
    document?.FindNext();
}

protected void menuEditFindLast()
{
    document?.FindLast();
}

protected void menuEditReplace()
{
    if (document != null)
    {
        string lastFind = document.GetLastFind();
        string lastReplace = document.GetLastReplace();
        ReplaceBox replaceBox = sandbox.ObjectFactory.NewReplaceBox(lastFind, lastReplace, thisId);
        InternalShowModal(replaceBox, false, onReplace, onPostReplace);
        sandbox.Focus = replaceBox.Input;
        sandbox.ObjectPool.Free(replaceBox);
        replaceBox = null;
    }
}

protected void menuEditSelectAll()
{
    document?.SelectAll();
}

/// <summary>
/// ActionValue 1 searches: a changed term starts a new Find, and an unchanged one continues. With
/// last search "foo", entering "foo" calls FindNext, while entering "bar" calls Find("bar").
/// </summary>
protected virtual void onFind(Window window)
{
    if (document != null)
    {
        FindBox findBox = window as FindBox;

        if (window.ActionValue == 1)
        {
            string current = findBox.GetInput();
            string find = document.GetLastFind();

            if (current != find)
                document.Find(current);
            else
                document.FindNext();
        }
    }
}

protected virtual void onPostFind(int returnValue)
{
    restoreFocus();
}

/// <summary>
/// The ReplaceBox input holds the find and replace strings separated by '\0'; without that
/// separator, reading args[1] throws IndexOutOfRangeException. ActionValue 1 searches as in onFind,
/// and ActionValue 2 replaces and then moves to the next match.
/// </summary>
protected virtual void onReplace(Window window)
{
    if (document != null)
    {
        ReplaceBox replaceBox = window as ReplaceBox;
        string[] args = replaceBox.GetInput().Split(new char[] { '\0' });
        string find = args[0];
        string replace = args[1];
        int actionValue = window.ActionValue;
        int dialogReturnValue = window.ReturnValue;

        if (actionValue == 1)
        {
            string lastFind = document.GetLastFind();

            if (find != lastFind)
                document.Find(find);
            else
                document.FindNext();
        }
        else if (actionValue == 2)
        {
            document.Replace(find, replace);
            document.FindNext();
        }
        else if (dialogReturnValue == 3)
        {
            // A dialog return of 3 means Replace All; the count is kept for onPostReplace.
            passThruCount = document.ReplaceAll(find, replace);
        }
    }
}

/// <summary>
/// After Replace All, a count box such as "Replaced 4 occurrences." is shown and focus is restored
/// only once that box closes; every other return restores focus at once.
/// </summary>
protected virtual void onPostReplace(int returnValue)
{
    if (returnValue == 3)
    {
        MessageBox(string.Format("Replaced {0} occurrences.", passThruCount), "Replace All", MessageBoxButtons.Ok, MessageBoxIcon.Info, 1, null, onPostReplaceHack);
        return;
    }

    restoreFocus();
}

/// <summary>
/// Completion callback for the count box, so that focus returns after it closes.
/// </summary>
private void onPostReplaceHack(int returnValue)
{
    restoreFocus();
}

/// <summary>
/// Reads tabControl.ActiveTab directly, so it runs only when a tab is active, as in activateTab and
/// in eventHandler's active-tab branch. No document or no UndoManager disables both actions;
/// otherwise each action follows its own stack.
/// </summary>
private void updateUndoRedoButtons()
{
    Document document = tabControl.ActiveTab.Document;

    if (document == null)
    {
        editMenuUndo.Deactivate();
        toolBar.DisableItem(toolBarUndo);
        editMenuRedo.Deactivate();
        toolBar.DisableItem(toolBarRedo);
        return;
    }

    UndoManager undoManager = document.UndoManager;

    if (undoManager == null)
    {
        editMenuUndo.Deactivate();
        toolBar.DisableItem(toolBarUndo);
        editMenuRedo.Deactivate();
        toolBar.DisableItem(toolBarRedo);
        return;
    }

    if (undoManager.IsUndoStackEmpty)
    {
        editMenuUndo.Deactivate();
        toolBar.DisableItem(toolBarUndo);
    }
    else
    {
        editMenuUndo.Activate();
        toolBar.EnableItem(toolBarUndo);
    }

    if (undoManager.IsRedoStackEmpty)
    {
        editMenuRedo.Deactivate();
        toolBar.DisableItem(toolBarRedo);
    }
    else
    {
        editMenuRedo.Activate();
        toolBar.EnableItem(toolBarRedo);
    }
}

/// <summary>
/// No document disables all four actions, Select All included; otherwise each follows the
/// document's Can flag.
/// </summary>
private void updateCutCopyPasteButtons()
{
    Document document = tabControl.ActiveTab.Document;

    if (document == null)
    {
        editMenuCut.Deactivate();
        toolBar.DisableItem(toolBarCut);
        editMenuCopy.Deactivate();
        toolBar.DisableItem(toolBarCopy);
        editMenuPaste.Deactivate();
        toolBar.DisableItem(toolBarPaste);
        editMenuSelectAll.Deactivate();
        toolBar.DisableItem(toolBarSelectAll);
        return;
    }

    if (!document.CanCut)
    {
        editMenuCut.Deactivate();
        toolBar.DisableItem(toolBarCut);
    }
    else
    {
        editMenuCut.Activate();
        toolBar.EnableItem(toolBarCut);
    }

    if (!document.CanCopy)
    {
        editMenuCopy.Deactivate();
        toolBar.DisableItem(toolBarCopy);
    }
    else
    {
        editMenuCopy.Activate();
        toolBar.EnableItem(toolBarCopy);
    }

    if (!document.CanPaste)
    {
        editMenuPaste.Deactivate();
        toolBar.DisableItem(toolBarPaste);
    }
    else
    {
        editMenuPaste.Activate();
        toolBar.EnableItem(toolBarPaste);
    }

    if (!document.CanSelectAll)
    {
        editMenuSelectAll.Deactivate();
        toolBar.DisableItem(toolBarSelectAll);
    }
    else
    {
        editMenuSelectAll.Activate();
        toolBar.EnableItem(toolBarSelectAll);
    }
}

/// <summary>
/// Replace has only a menu item, so only Find's toolbar button changes here.
/// </summary>
private void updateFindReplaceButtons()
{
    Document document = tabControl.ActiveTab.Document;

    if (document == null)
    {
        editMenuFind.Deactivate();
        toolBar.DisableItem(toolBarFind);
        editMenuReplace.Deactivate();
        return;
    }

    if (!document.CanFind)
    {
        editMenuFind.Deactivate();
        toolBar.DisableItem(toolBarFind);
    }
    else
    {
        editMenuFind.Activate();
        toolBar.EnableItem(toolBarFind);
    }

    if (!document.CanReplace)
    {
        editMenuReplace.Deactivate();
    }
    else
    {
        editMenuReplace.Activate();
    }
}

/// <summary>
/// passThruError is reset on every call. A return of 1 accepts the name: an existing file sets the
/// flag and creates nothing, and a new name goes to createDocumentAs.
/// </summary>
protected virtual void onDocumentCreate(Window window)
{
    passThruError = false;
    InputBox inputBox = window as InputBox;

    if (window.ReturnValue == 1)
    {
        string filename = inputBox.GetInput();
        string pathName = currentDirectory + "\\" + filename;

        if (System.IO.File.Exists(pathName))
        {
            passThruError = true;
            return;
        }

        createDocumentAs(pathName);
    }
}

/// <summary>
/// The error shows only when the name was accepted and onDocumentCreate found the file already
/// present.
/// </summary>
protected virtual void onPostDocumentCreate(int returnValue)
{
    if (returnValue == 1 && passThruError == true)
    {
        MessageBox("That file already exists.", name, MessageBoxButtons.Ok, MessageBoxIcon.Error, 1);
    }
}

/// <summary>
/// A return of 1 saves and then closes the active tab, and 2 discards the changes and then closes
/// it; 3 and any other value leave the tab open.
/// </summary>
protected virtual void onDocumentClose(Window window)
{
    int returnValue = window.ReturnValue;

    switch (returnValue)
    {
        default:
            return;
        case 1:
            document.SaveFile();
            menuDocumentCloseDocument();
            break;
        case 2:
            document.DiscardChanges();
            menuDocumentCloseDocument();
            break;
        case 3:
            break;
    }
}

/// <summary>
/// messageHandler activates the tab before opening this box, so ActiveTab is the tab that was asked
/// to close. The return values act as in onDocumentClose.
/// </summary>
protected virtual void onTabClose(Window window)
{
    int returnValue = window.ReturnValue;
    TabPage tabPage = tabControl.ActiveTab;

    switch (returnValue)
    {
        default:
            return;
        case 1:
            document.SaveFile();
            removeTab(tabPage);
            break;
        case 2:
            document.DiscardChanges();
            removeTab(tabPage);
            break;
        case 3:
            break;
    }
}

/// <summary>
/// A return of 1 saves everything before onPostProcessCloseRequest exits; 2 exits without saving,
/// and any other value keeps the app running.
/// </summary>
protected virtual void onProcessCloseRequest(Window window)
{
    if (window.ReturnValue == 1)
    {
        menuDocumentSaveAll();
    }
}

protected virtual void onPostProcessCloseRequest(int returnValue)
{
    if (returnValue == 1 || returnValue == 2)
        Exit();
}

/// <summary>
/// F3 finds the next match and Shift+F3 the previous one; the key is still passed to the base
/// handler afterwards.
/// </summary>
public override void onKeyDown(Object from, Object to, int key)
{
    if (key == (int)LiquidKey.F3)
    {
        if (Sprockets.Input.ShiftKey == false)
            menuEditFindNext();
        else
            menuEditFindLast();
    }

    base.onKeyDown(from, to, key);
}

/// <summary>
/// Clicks on the toolbar or the tab strip hand focus back to the active view, so typing continues
/// in the document.
/// </summary>
public override void onClicked(Object from, Object to, int region)
{
    if (to == toolBar || to == tabControl)
    {
        restoreFocus();
    }

    base.onClicked(from, to, region);
}

/// <summary>
/// Handles only messages addressed to this app. Create and Open always work; save, close and edit
/// commands need an active document and otherwise fall through. The close prompts open only when no
/// modal window is showing, so a repeated request during a dialog is ignored. Unhandled messages go
/// to the base handler.
/// </summary>
protected override void messageHandler(Message message)
{
    if (message.To == this)
    {
        switch (message.Type)
        {
            case "createDocument":
                menuDocumentCreateDocument();
                return;
            case "openDocument":
                menuDocumentOpenDocument();
                return;
        }

        if (document != null)
        {
            switch (message.Type)
            {
                case "saveDocument":
                    menuDocumentSaveDocument();
                    return;
                case "saveDocumentAs":
                    menuDocumentSaveDocumentAs();
                    return;
                case "saveAll":
                    menuDocumentSaveAll();
                    return;
                case "closeDocument":
                    if (document.IsModified)
                    {
                        if (modalWindow == null)
                            MessageBox("Do you want to save changes?", name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, 1, onDocumentClose);
                    }
                    else
                    {
                        menuDocumentCloseDocument();
                    }
                    return;
                case "undo":
                    menuEditUndo();
                    return;
                case "redo":
                    menuEditRedo();
                    return;
                case "cut":
                    menuEditCut();
                    return;
                case "copy":
                    menuEditCopy();
                    return;
                case "paste":
                    menuEditPaste();
                    return;
                case "find":
                    menuEditFind();
                    return;
                case "replace":
                    menuEditReplace();
                    return;
                case "selectAll":
                    menuEditSelectAll();
                    return;
            }
        }

        if (message.Type == "tabClose")
        {
            // Parameters carries the ObjectPool handle of the tab being closed.
            int handle = Util.Int(message.Parameters);
            TabPage tabPage = sandbox.ObjectPool[handle] as TabPage;
            Document document = tabPage.Document;

            if (document != null && document.IsModified)
            {
                if (modalWindow == null)
                {
                    // Activating first makes this tab active, which onTabClose relies on when it
                    // removes the active tab.
                    tabControl.Activate(tabPage);
                    MessageBox("Do you want to save changes?", name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, 1, onTabClose);
                }
            }
            else
            {
                removeTab(tabPage);
            }

            return;
        }
        else if (message.Type == "processCloseRequest")
        {
            if (modalWindow == null)
            {
                if (isUnsaved())
                {
                    MessageBox("Do you want to save all changes?", name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, 1, onProcessCloseRequest, onPostProcessCloseRequest);
                }
                else
                {
                    // An empty closeCaption exits at once; otherwise the YesNo answer goes to
                    // onExit.
                    if (closeCaption != "")
                    {
                        if (beep)
                            Sprockets.Audio.Beep();

                        MessageBox(closeCaption, name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, onExit);
                    }
                    else
                    {
                        Exit();
                    }
                }
            }

            return;
        }
    }

    base.messageHandler(message);
}

/// <summary>
/// The base handler runs first. Only events from the active tab's document, or from that document's
/// widget, update state here, so events from background tabs leave the bars unchanged.
/// </summary>
protected override void eventHandler(Event evt)
{
    base.eventHandler(evt);

    if (tabControl != null)
    {
        TabPage tabPage = tabControl.ActiveTab;

        if (tabPage != null)
        {
            Document document = tabPage.Document;

            if (document != null)
            {
                if (evt.From == document)
                {
                    switch (evt.Type)
                    {
                        case "dataSaved":
                        case "documentModified":
                        case "undo":
                        case "redo":
                            updateUndoRedoButtons();
                            break;
                        case "cut":
                        case "copy":
                            updateCutCopyPasteButtons();
                            break;
                    }
                }

                // Selection events come only from Text documents, and they refresh the cut and
                // copy state.
                Text text = document as Text;

                if (text != null)
                {
                    if (evt.From == text)
                    {
                        switch (evt.Type)
                        {
                            case "textSelected":
                            case "textUnselected":
                                updateCutCopyPasteButtons();
                                break;
                        }
                    }
                }

                WidgetDocument widgetDocument = document as WidgetDocument;

                if (widgetDocument != null)
                {
                    Widget widget = widgetDocument.Widget;

                    if (widget != null)
                    {
                        if (evt.From == widget)
                        {
                            switch (evt.Type)
                            {
                                // Parameters holds the new menu's ObjectPool handle; the widget's
                                // menu joins the shared menu bar.
                                case "menuAdded":
                                    int handle = Util.Int(evt.Parameters);
                                    Menu menu = sandbox.ObjectPool[handle] as Menu;
                                    menuBar.AddMenu(menu);
                                    break;
                                case "toolBarAdded":
                                    // Parameters is an index into widget.ToolBarItems. A key of
                                    // "|" adds a separator; any other key adds a button with id
                                    // 1000 + index, so index 3 gives 1003, which sends MessageBody
                                    // to the widget. The toolbar position is stored back in
                                    // item.Index.
                                    int index = Util.Int(evt.Parameters);
                                    WidgetKit.ToolBarItem item = widget.ToolBarItems[index];
                                    string key = item.Key;

                                    if (key == "|")
                                    {
                                        item.Index = toolBar.AddSeparator();
                                    }
                                    else
                                    {
                                        string tag = item.Tag;
                                        string command = item.MessageBody;
                                        item.Index = toolBar.AddButton(key, 1000 + index, tag, widget, command);
                                    }

                                    break;
                            }
                        }
                    }
                }
            }
        }

        // Tab events carry the TabPage handle in Parameters and are handled even when no tab is
        // active.
        if (evt.From == tabControl)
        {
            int handle = Util.Int(evt.Parameters);
            tabPage = sandbox.ObjectPool[handle] as TabPage;

            switch (evt.Type)
            {
                case "tabActive":
                    activateTab(tabPage);
                    break;
                case "tabInactive":
                    inactivateTab(tabPage);
                    break;
                case "tabAdd":
                    break;
                case "tabRemove":
                    break;
            }
        }
    }
}

/// <summary>
/// The active tab is deactivated first so that its menus leave the shared bars before the base
/// teardown runs; tabControl may already be null.
/// </summary>
protected override void dispose()
{
    TabPage tabPage = tabControl?.ActiveTab;

    if (tabPage != null)
        inactivateTab(tabPage);

    base.dispose();
}

/// <summary>
/// Frees the menus, toolbar and tab control before base.shutdown runs, then clears the remaining
/// references, the Edit item handles among them.
/// </summary>
protected override void shutdown()
{
    sandbox.ObjectPool.Free(documentMenu);
    documentMenu = null;
    sandbox.ObjectPool.Free(editMenu);
    editMenu = null;
    sandbox.ObjectPool.Free(toolBar);
    toolBar = null;
    sandbox.ObjectPool.Free(tabControl);
    tabControl = null;
    base.shutdown();

    editMenuUndo = null;
    editMenuRedo = null;
    editMenuCut = null;
    editMenuCopy = null;
    editMenuPaste = null;
    editMenuFind = null;
    editMenuReplace = null;
    editMenuSelectAll = null;
    document = null;
    supportedDocuments = null;
}
}

} // BrivoZo.Liquid
