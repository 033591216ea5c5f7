/*
 * Binds the script classes for views, windows, dialogs, menus and app and process types to native
 * code. Each bind method finds its class by name in sandbox.ClassPool and gives it a base class
 * with Extends; some of them also register routines through addMethod or addVirtualMethod. Each
 * routine reads its arguments by position or through "this" (the object's ThisId) and looks the
 * native object up in ObjectPool with a typed getter. It then calls the matching C# method and,
 * when there is a result, passes it to sandbox.push, which stores it in the pushed field that
 * viewRoutine clears before the routine and returns after it. The view constructors share one
 * piece of state, sandbox.View: most of them attach the new view under the current one and then
 * make it current, so views built one after another nest, while window, dialog and menu
 * constructors leave it alone.
 */
using System;
using BrivoZo.Liquid;
using Color = System.UInt32;

namespace BrivoZo.Exec
{
	public partial class StandardLibrary
	{
		// TileMapView

		void bindTileMapView()
		{
			// Each class is looked up by name in the pool and then given its base class. Extends
			// has to run before the methods are added so that the inheritance chain is in place.
			LiquidClass tileMapViewClass = sandbox.ClassPool.Find("TileMapView", 0);
			// LiquidClass.View is the base for the plain views here; the text-based classes below
			// extend TextView or one of its descendants instead.
			sandbox.ClassPool.Extends(tileMapViewClass, LiquidClass.View);

			// Constructors register the view and make it current, and they push no value.
			addMethod(tileMapViewClass, "Constructor", "(TileMap)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				// Position 0 is the first value of the signature "(TileMap)". getId and getInt
				// both cast the stack value to int and differ only in name.
				int id = arguments[0].getId();
				// getMap uses an as-cast on ObjectPool, so an id that names some other kind of
				// object yields null here, and that null is what view.Constructor receives.
				TileMap map = sandbox.getMap(id);

				// The string indexer ignores its text and always reads call.ThisId. The object is
				// already in ObjectPool under that id before the constructor runs, so this routine
				// fills it in and does not create it.
				TileMapView view = sandbox.getTileMapView(arguments["this"].getId());
				// If the object under ThisId is not a TileMapView, getTileMapView returns null and
				// this call throws NullReferenceException before anything is attached.
				view.Constructor(map);
				// The id from addView is not returned to the script. The view is reached only
				// through the sandbox.View chain.
				int viewId = sandbox.addView(view);

				// The new view is attached to the current sandbox.View before it becomes the
				// current view. Swapping these two lines would add the view as a child of itself.
				sandbox.View.childAdd(view);
				// After construction the new view is the current view, so later constructors nest
				// their views inside it until something changes sandbox.View.
				sandbox.View = view;
			});
			// This overload adds an explicit size on top of the map-only constructor.
			addMethod(tileMapViewClass, "Constructor", "(int,int,TileMap)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				// Positions follow the signature string: "(int,int,TileMap)" puts width at 0,
				// height at 1 and the map id at 2.
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				TileMap map = sandbox.getMap(id);

				TileMapView view = sandbox.getTileMapView(arguments["this"].getId());
				view.Constructor(width, height, map);
				// addView returns the object's own ThisId and leaves the pool as it is, because
				// the object is already pooled under that id.
				int viewId = sandbox.addView(view);

				// childAdd accepts a null sandbox.View. With no current view, or with a current
				// view owned by another process, the pool parent is left unchanged.
				sandbox.View.childAdd(view);
				// Example: with sandbox.View null, a first TileMapView A stays under its process
				// and becomes current. A ListView B built next is made A's child and becomes
				// current, so a third view nests in B, not in A.
				sandbox.View = view;
			});

			// The return class TileMap is handed to native through viewRoutine. The value the
			// script actually receives is the id pushed below, because viewRoutine clears pushed,
			// runs the routine and returns whatever was pushed.
			addMethod(tileMapViewClass, "GetTileMap", "()", LiquidClass.TileMap, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TileMapView view = sandbox.getTileMapView(id);

				// addMap reads map.ThisId, so this path needs the view to hold a map at the time
				// of the call.
				TileMap map = view.TileMap;
				// Every call hands on a new reference to the view's map.
				int mapId = sandbox.addMap(map);

				// The int is wrapped in a FunctionArgument, and push unwraps it into pushed. The
				// script therefore gets the id that Copy returned, not the id the view's map had
				// in the pool.
				sandbox.push(new FunctionArgument(mapId));
			});

			addMethod(tileMapViewClass, "SetTileMap", "(TileMap)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TileMapView view = sandbox.getTileMapView(id);

				int mapid = arguments[0].getId();
				// An id that names no TileMap gives null from getMap, and that null is passed on
				// to SetTileMap as it is.
				TileMap map = sandbox.getMap(mapid);

				view.SetTileMap(map);
			});
		}

		// TextMapView

		void bindTextMapView()
		{
			LiquidClass textMapViewClass = sandbox.ClassPool.Find("TextMapView", 0);
			// TextMapView mirrors TileMapView with a TextMap in place of the TileMap, but
			// registers only the map-only constructor and no sized overload.
			sandbox.ClassPool.Extends(textMapViewClass, LiquidClass.View);

			addMethod(textMapViewClass, "Constructor", "(TextMap)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments[0].getId();
				TextMap textMap = sandbox.getTextMap(id);

				// This is the same ThisId lookup as in the TileMapView constructor. getTextMapView
				// returns null when the pooled object belongs to another class.
				TextMapView view = sandbox.getTextMapView(arguments["this"].getId());
				view.Constructor(textMap);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				// The new text map view becomes current, so any view built after it is attached
				// under it by childAdd.
				sandbox.View = view;
			});

			addMethod(textMapViewClass, "GetTextMap", "()", LiquidClass.TextMap, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TextMapView view = sandbox.getTextMapView(id);

				TextMap map = view.TextMap;
				// As with GetTileMap, every call hands on a new reference to the map.
				int mapId = sandbox.addTextMap(map);

				// As with the other results, push unwraps the FunctionArgument, so the routine
				// returns the boxed copy id.
				sandbox.push(new FunctionArgument(mapId));
			});

			addMethod(textMapViewClass, "SetTextMap", "(TextMap)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TextMapView view = sandbox.getTextMapView(id);

				int mapId = arguments[0].getId();
				// getTextMap returns null for an id that holds something other than a TextMap, and
				// SetTextMap receives that null.
				TextMap map = sandbox.getTextMap(mapId);

				view.SetTextMap(map);
			});
		}

		// TextView

		void bindTextView()
		{
			LiquidClass textViewClass = sandbox.ClassPool.Find("TextView", 0);
			// TextView is the base for TextEditor, RichTextView, CodeView and ConsoleView further
			// down, so anything registered here is inherited by all of them.
			sandbox.ClassPool.Extends(textViewClass, LiquidClass.View);

			addMethod(textViewClass, "Constructor", "(int,int,Text)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				// The text object arrives as a pool id at position 2 and is resolved through
				// getText.
				int id = arguments[2].getId();
				Text text = sandbox.getText(id);

				// There is no typed getter for TextView, so getView is used with a cast. A View of
				// the wrong class throws InvalidCastException at the cast, while an id holding no
				// View gives null and fails at Constructor.
				TextView view = (TextView)sandbox.getView(arguments["this"].getId());
				view.Constructor(width, height, text);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				sandbox.View = view;
			});
		}

		// TextEditor

		void bindTextEditor()
		{
			// The classes here form the chains TextEditor, TextView, View and RichTextEditor,
			// RichTextView, TextView, View.
			LiquidClass textEditorClass = sandbox.ClassPool.Find("TextEditor", 0);
			// TextEditor extends TextView, so scripts also see whatever methods TextView
			// registers.
			sandbox.ClassPool.Extends(textEditorClass, LiquidClass.TextView);

			addMethod(textEditorClass, "Constructor", "(int,int,Text)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				Text text = sandbox.getText(id);

				// The cast needs the ThisId object to be a TextEditor or a C# subclass of it; any
				// other View throws InvalidCastException here.
				TextEditor editor = (TextEditor)sandbox.getView(arguments["this"].getId());
				editor.Constructor(width, height, text);
				int editorId = sandbox.addView(editor);

				sandbox.View.childAdd(editor);
				// The editor becomes the current view, exactly as the read-only TextView
				// constructor does.
				sandbox.View = editor;
			});
		}

		// RichTextView

		void bindRichTextView()
		{
			LiquidClass richTextViewClass = sandbox.ClassPool.Find("RichTextView", 0);
			// RichTextView sits under TextView and not under TextEditor, so it does not inherit
			// TextEditor's routines.
			sandbox.ClassPool.Extends(richTextViewClass, LiquidClass.TextView);

			addMethod(richTextViewClass, "Constructor", "(int,int,RichText)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				// getText returns the base Text type. The cast throws InvalidCastException when
				// the id names a plain Text and not a RichText.
				RichText text = (RichText)sandbox.getText(id);

				// The same two casts guard this constructor: the text must be a RichText and the
				// object under ThisId must be a RichTextView.
				RichTextView view = (RichTextView)sandbox.getView(arguments["this"].getId());
				view.Constructor(width, height, text);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				sandbox.View = view;
			});
		}

		// RichTextEditor

		void bindRichTextEditor()
		{
			LiquidClass richTextEditorClass = sandbox.ClassPool.Find("RichTextEditor", 0);
			// RichTextEditor sits under RichTextView and, through it, under TextView.
			sandbox.ClassPool.Extends(richTextEditorClass, LiquidClass.RichTextView);

			addMethod(richTextEditorClass, "Constructor", "(int,int,RichText)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				// The same cast applies here: the id must refer to a RichText or construction
				// throws before any view is created.
				RichText text = (RichText)sandbox.getText(id);

				RichTextEditor editor = (RichTextEditor)sandbox.getView(arguments["this"].getId());
				// The sequence is the same as in the other constructors: construct, look up the
				// id, attach under the current view, then make the editor current.
				editor.Constructor(width, height, text);
				int editorId = sandbox.addView(editor);

				sandbox.View.childAdd(editor);
				sandbox.View = editor;
			});
		}

		// CodeView

		void bindCodeView()
		{
			LiquidClass codeViewClass = sandbox.ClassPool.Find("CodeView", 0);
			// CodeView sits under TextView, beside RichTextView, and has no constructor other than
			// the four-argument one below.
			sandbox.ClassPool.Extends(codeViewClass, LiquidClass.TextView);

			addMethod(codeViewClass, "Constructor", "(int,int,Code,bool)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				// The id must name a Code instance. A plain Text or RichText under that id makes
				// the cast throw.
				Code text = (Code)sandbox.getText(id);
				// Position 3 is read with getBool, so any nonzero int turns autocomplete on: 2
				// gives true and 0 gives false.
				bool autocomplete = arguments[3].getBool();

				CodeView view = (CodeView)sandbox.getView(arguments["this"].getId());
				// Width and height come from positions 0 and 1 and are passed on unchanged; this
				// binding does not check their range.
				view.Constructor(width, height, text, autocomplete);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				sandbox.View = view;
			});
		}

		// CodeEditor

		void bindCodeEditor()
		{
			LiquidClass codeEditorClass = sandbox.ClassPool.Find("CodeEditor", 0);
			// CodeEditor inherits from CodeView and not from TextEditor.
			sandbox.ClassPool.Extends(codeEditorClass, LiquidClass.CodeView);

			addMethod(codeEditorClass, "Constructor", "(int,int,Code,bool)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				// The same rule holds as for CodeView: only a Code object is accepted for the text
				// argument.
				Code text = (Code)sandbox.getText(id);
				bool autocomplete = arguments[3].getBool();

				CodeEditor editor = (CodeEditor)sandbox.getView(arguments["this"].getId());
				// The two trailing false arguments are fixed here, so scripts cannot set them
				// through this constructor.
				editor.Constructor(width, height, text, autocomplete, false, false);
				int editorId = sandbox.addView(editor);

				sandbox.View.childAdd(editor);
				sandbox.View = editor;
			});
		}

		// TextField

		void bindTextField()
		{
			LiquidClass textFieldClass = sandbox.ClassPool.Find("TextField", 0);
			// TextField extends TextEditor, which gives the chain TextField, TextEditor, TextView,
			// View.
			sandbox.ClassPool.Extends(textFieldClass, LiquidClass.TextEditor);

			addMethod(textFieldClass, "Constructor", "(int,int,string)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				// A string argument's stack value is an index into call.Sandbox.StringPool, and
				// getString returns the pooled string at that index.
				string text = arguments[2].getString();

				TextField field = sandbox.getTextField(arguments["this"].getId());
				// The field is built with the resolved C# string and not with the pool index.
				field.Constructor(width, height, text);
				// A TextField is attached to sandbox.TextView rather than sandbox.View. It is
				// never registered with addView and never becomes the current view, unlike the
				// other view constructors.
				sandbox.TextView.childAdd(field);
			});

			addMethod(textFieldClass, "Clear", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TextField field = sandbox.getTextField(id);

				// Clear takes no arguments and pushes nothing, so the routine returns null to the
				// script.
				field.Clear();
			});

			addMethod(textFieldClass, "GetText", "()", LiquidClass.String, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TextField field = sandbox.getTextField(id);

				// The string is pushed inside a FunctionArgument, and push unwraps it. The
				// routine's result is therefore the C# string object, not a StringPool index.
				string text = field.GetText();
				sandbox.push(new FunctionArgument(text));
			});

			addMethod(textFieldClass, "SetMaxLength", "(int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TextField field = sandbox.getTextField(id);

				// The limit is passed on as given; zero or negative values are left to
				// TextField.SetMaxLength.
				int maxLength = arguments[0].getInt();

				field.SetMaxLength(maxLength);
			});

			addMethod(textFieldClass, "SetText", "(string)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TextField field = sandbox.getTextField(id);

				// SetText takes its string through the pool in the same way as the constructor.
				string text = arguments[0].getString();

				field.SetText(text);
			});
		}

		// ListView

		void bindListView()
		{
			LiquidClass listViewClass = sandbox.ClassPool.Find("ListView", 0);
			// ListView and TreeView both extend View directly and register their constructors the
			// same way.
			sandbox.ClassPool.Extends(listViewClass, LiquidClass.View);

			addMethod(listViewClass, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();

				ListView view = sandbox.getListView(arguments["this"].getId());
				// The list view is built with only a size; its items come later through Add and
				// Insert.
				view.Constructor(width, height);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				// Like the other view constructors, this one nests the list under the current view
				// and then replaces it.
				sandbox.View = view;
			});

			// Two Add overloads share one name and are told apart by their parameter strings,
			// "(string)" and "(int,string)".
			addMethod(listViewClass, "Add", "(string)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				string text = arguments[0].getString();

				// Whatever int ListView.Add returns is boxed and becomes the routine's result.
				sandbox.push(new FunctionArgument(view.Add(text)));
			});

			addMethod(listViewClass, "Add", "(int,string)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				int icon = arguments[0].getInt();
				string text = arguments[1].getString();

				// The icon comes first and the text second, matching the order of the signature.
				sandbox.push(new FunctionArgument(view.Add(icon, text)));
			});

			addMethod(listViewClass, "Clear", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				view.Clear();
			});

			addMethod(listViewClass, "GetSelected", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				// The selection is pushed exactly as GetSelected returns it; this binding adds no
				// translation for an empty selection.
				int index = view.GetSelected();
				sandbox.push(new FunctionArgument(index));
			});

			addMethod(listViewClass, "HideIcons", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				// The icon calls change only display state and push nothing.
				view.HideIcons();
			});

			addMethod(listViewClass, "Insert", "(int,string)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				int index = arguments[0].getInt();
				string text = arguments[1].getString();

				// Index comes first and text second. The result is whatever int ListView.Insert
				// returns.
				sandbox.push(new FunctionArgument(view.Insert(index, text)));
			});

			addMethod(listViewClass, "Insert", "(int,int,string)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				int index = arguments[0].getInt();
				int icon = arguments[1].getInt();
				string text = arguments[2].getString();

				// Here index comes before icon, following "(int,int,string)". The two-argument
				// Insert leaves the icon choice to ListView.
				sandbox.push(new FunctionArgument(view.Insert(index, icon, text)));
			});

			addMethod(listViewClass, "Remove", "(int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				int index = arguments[0].getInt();

				// The index is passed through unchecked, so out-of-range handling is whatever
				// ListView.Remove does.
				view.Remove(index);
			});

			addMethod(listViewClass, "ShowIcons", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				ListView view = sandbox.getListView(id);

				// ShowIcons undoes HideIcons on the same view; both act only on the object under
				// ThisId.
				view.ShowIcons();
			});
		}

		// TreeView

		void bindTreeView()
		{
			LiquidClass treeViewClass = sandbox.ClassPool.Find("TreeView", 0);
			// TreeView is registered like ListView, with Add, Insert, Remove, Clear, GetSelected
			// and the icon switches, but it works on node ids rather than list positions.
			sandbox.ClassPool.Extends(treeViewClass, LiquidClass.View);

			addMethod(treeViewClass, "Constructor", "(int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();

				TreeView treeView = sandbox.getTreeView(arguments["this"].getId());
				treeView.Constructor(width, height);
				int treeViewId = sandbox.addView(treeView);

				sandbox.View.childAdd(treeView);
				// A tree view becomes current as well, so views built after it attach under it.
				sandbox.View = treeView;
			});

			addMethod(treeViewClass, "Add", "(int,string)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				// parent is read as a plain int from position 0 and is not checked against the
				// view's nodes here.
				int parent = arguments[0].getInt();
				string text = arguments[1].getString();

				// Node ids are returned to the script as handles, and scripts pass them back
				// as parent or target ids. The script never holds a node reference.
				int index = view.Add(parent, text);
				sandbox.push(new FunctionArgument(index));
			});

			addMethod(treeViewClass, "Add", "(int,int,string,bool)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				int parent = arguments[0].getInt();
				int icon = arguments[1].getInt();
				string text = arguments[2].getString();
				// The fourth value is read with getBool, so any nonzero int marks the new node as
				// expanded.
				bool expanded = arguments[3].getBool();

				int index = view.Add(parent, icon, text, expanded);
				sandbox.push(new FunctionArgument(index));
			});

			addMethod(treeViewClass, "Clear", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				// Clear acts on the tree under ThisId and pushes no result.
				view.Clear();
			});

			addMethod(treeViewClass, "GetSelected", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				// The selected node's id, the same ids Add and Insert give.
				int index = view.GetSelected();
				sandbox.push(new FunctionArgument(index));
			});

			addMethod(treeViewClass, "HideIcons", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				// Hiding icons is separate from the icon values given in Add and Insert, which are
				// passed on as they are.
				view.HideIcons();
			});

			addMethod(treeViewClass, "Insert", "(int,int,string)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				int index = arguments[0].getInt();
				int icon = arguments[1].getInt();
				string text = arguments[2].getString();

				// In this three-argument Insert, the first int goes straight to TreeView.Insert as
				// its first parameter. The five-argument overload takes the parent as a separate
				// value.
				int nodeIndex = view.Insert(index, icon, text);
				sandbox.push(new FunctionArgument(nodeIndex));
			});

			addMethod(treeViewClass, "Insert", "(int,int,int,string,bool)", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				int parent = arguments[0].getInt();
				int index = arguments[1].getInt();
				int icon = arguments[2].getInt();
				string text = arguments[3].getString();
				// Five positions map onto the signature "(int,int,int,string,bool)", with the
				// expanded flag last at position 4.
				bool expanded = arguments[4].getBool();

				// The parent comes first, then the position among that parent's children. The
				// id returned is the new node's, not the position that was passed in.
				int nodeIndex = view.Insert(parent, index, icon, text, expanded);
				sandbox.push(new FunctionArgument(nodeIndex));
			});

			addMethod(treeViewClass, "Remove", "(int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				int index = arguments[0].getInt();

				// Remove pushes nothing. What happens to a node's children, or to an unknown id,
				// depends on TreeView.Remove.
				view.Remove(index);
			});

			addMethod(treeViewClass, "ShowIcons", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				TreeView view = sandbox.getTreeView(id);

				// ShowIcons acts only on the tree under ThisId.
				view.ShowIcons();
			});
		}

		// WidgetView

		void bindWidgetView()
		{
			LiquidClass widgetViewClass = sandbox.ClassPool.Find("WidgetView", 0);
			// WidgetView also extends View; its two constructors differ only in how many ints come
			// before the widget id.
			sandbox.ClassPool.Extends(widgetViewClass, LiquidClass.View);

			addMethod(widgetViewClass, "Constructor", "(int,int,Widget)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int width = arguments[0].getInt();
				int height = arguments[1].getInt();
				int id = arguments[2].getId();
				// getWidget returns null for an id that holds no Widget, and view.Constructor
				// receives that null.
				Widget widget = sandbox.getWidget(id);

				WidgetView view = (WidgetView)sandbox.getView(arguments["this"].getId());
				view.Constructor(width, height, widget);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				sandbox.View = view;
			});

			addMethod(widgetViewClass, "Constructor", "(int,int,int,int,Widget)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int x = arguments[0].getInt();
				int y = arguments[1].getInt();
				int width = arguments[2].getInt();
				int height = arguments[3].getInt();
				// The widget id is at position 4, after the four ints at positions 0 to 3.
				int id = arguments[4].getId();
				Widget widget = sandbox.getWidget(id);

				WidgetView view = (WidgetView)sandbox.getView(arguments["this"].getId());
				// WidgetView takes the four as its size and its document's size (a scroll view).
				view.Constructor(x, y, width, height, widget);
				int viewId = sandbox.addView(view);

				sandbox.View.childAdd(view);
				// Both WidgetView constructors end the same way as the other views: attach under
				// the current view, then become current.
				sandbox.View = view;
			});
		}

		// AppView

		void bindAppView()
		{
			LiquidClass appViewClass = sandbox.ClassPool.Find("AppView", 0);
			// No routines are added, so AppView objects answer only to the methods inherited
			// through LiquidClass.View.
			sandbox.ClassPool.Extends(appViewClass, LiquidClass.View);
		}

		// AppletView

		void bindAppletView()
		{
			LiquidClass appletViewClass = sandbox.ClassPool.Find("AppletView", 0);
			// AppletView also has only its base class set here, and no routines of its own.
			sandbox.ClassPool.Extends(appletViewClass, LiquidClass.View);
		}

		// RetroAppView

		void bindRetroAppView()
		{
			LiquidClass retroAppViewClass = sandbox.ClassPool.Find("RetroAppView", 0);
			// RetroAppView is bound the same way as AppView: it has a base class and no routines.
			sandbox.ClassPool.Extends(retroAppViewClass, LiquidClass.View);
		}

		// RetroAppletView

		void bindRetroAppletView()
		{
			LiquidClass retroAppletViewClass = sandbox.ClassPool.Find("RetroAppletView", 0);
			// RetroAppletView likewise has only View as its base and no routines.
			sandbox.ClassPool.Extends(retroAppletViewClass, LiquidClass.View);
		}

		// ConsoleView

		void bindConsoleView()
		{
			LiquidClass consoleViewClass = sandbox.ClassPool.Find("ConsoleView", 0);
			// ConsoleView takes TextView as its base, so it inherits what TextView registers but
			// has no constructor of its own here.
			sandbox.ClassPool.Extends(consoleViewClass, LiquidClass.TextView);
		}

		// DatabaseView

		void bindDatabaseView()
		{
			LiquidClass databaseViewClass = sandbox.ClassPool.Find("DatabaseView", 0);
			// DatabaseView has only its base class set and no routines.
			sandbox.ClassPool.Extends(databaseViewClass, LiquidClass.View);
		}

		// TabControl

		void bindTabControl()
		{
			LiquidClass tabControlClass = sandbox.ClassPool.Find("TabControl", 0);
			// TabControl and TabPage extend Control, not View, so they are outside the view chain
			// that the constructors above maintain.
			sandbox.ClassPool.Extends(tabControlClass, LiquidClass.Control);
		}

		// TabPage

		void bindTabPage()
		{
			LiquidClass tabPageClass = sandbox.ClassPool.Find("TabPage", 0);
			sandbox.ClassPool.Extends(tabPageClass, LiquidClass.Control);
		}

		// Screen

		void bindScreen()
		{
			LiquidClass screenClass = sandbox.ClassPool.Find("Screen", 0);
			// Screen extends GraphicElement, the same base as WindowKit, ToolBar and Menu.
			sandbox.ClassPool.Extends(screenClass, LiquidClass.GraphicElement);
		}

		// WindowKit

		void bindWindowKit()
		{
			LiquidClass windowKitClass = sandbox.ClassPool.Find("WindowKit", 0);
			// WindowKit is the base of Window, which in turn is the base of the dialog classes
			// further down. Routines registered here therefore reach every window and dialog.
			sandbox.ClassPool.Extends(windowKitClass, LiquidClass.GraphicElement);

			addMethod(windowKitClass, "Activate", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// Activate and the other state routines call the kit under ThisId and push
				// nothing.
				kit.Activate();
			});

			addMethod(windowKitClass, "Close", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				kit.Close();
			});

			// This overload passes an int through to close. The no-argument Close leaves that
			// value up to WindowKit.
			addMethod(windowKitClass, "Close", "(int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				int returnValue = arguments[0].getInt();

				// The int from position 0 is handed to Close(int) unchanged.
				kit.Close(returnValue);
			});

			addMethod(windowKitClass, "Deactivate", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// Deactivate acts only on the kit under ThisId.
				kit.Deactivate();
			});

			// Reads an int held by the kit, presumably the value passed to Close(int) or set by a
			// dialog. The meaning of the number is up to each WindowKit subclass.
			addMethod(windowKitClass, "GetReturnValue", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				int returnValue = kit.ReturnValue;
				// The int is boxed and returned as the routine's result.
				sandbox.push(new FunctionArgument(returnValue));
			});

			addMethod(windowKitClass, "GetState", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// State is converted to its underlying int, so scripts compare against numbers
				// rather than enum names.
				int state = (int)kit.State;
				sandbox.push(new FunctionArgument(state));
			});

			addMethod(windowKitClass, "GetStyle", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// The flags value reaches the script as its underlying int.
				int style = (int)kit.WindowKitFlags;
				sandbox.push(new FunctionArgument(style));
			});

			addMethod(windowKitClass, "GetTitle", "()", LiquidClass.String, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				string title = kit.Title;
				// The title is pushed as a C# string, in the same way as TextField.GetText.
				sandbox.push(new FunctionArgument(title));
			});

			addMethod(windowKitClass, "IsActive", "()", LiquidClass.Bool, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				bool isActive = kit.IsActive;
				// Results of type bool are pushed as boxed bools, while bool arguments arrive as
				// ints and are read with getBool.
				sandbox.push(new FunctionArgument(isActive));
			});

			addMethod(windowKitClass, "IsClosed", "()", LiquidClass.Bool, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				bool isClosed = kit.IsClosed;
				// IsClosed and IsOpen are read separately from the kit; this binding does not
				// derive one from the other.
				sandbox.push(new FunctionArgument(isClosed));
			});

			addMethod(windowKitClass, "IsOpen", "()", LiquidClass.Bool, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				bool isOpen = kit.IsOpen;
				sandbox.push(new FunctionArgument(isOpen));
			});

			addMethod(windowKitClass, "Minimize", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// Minimize pushes nothing; Restore below acts on the same kit.
				kit.Minimize();
			});

			addMethod(windowKitClass, "Open", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// The compositor draws the window, so it leaves its process's render tree (as
				// Applet.ShowModeless does).
				kit.IncludeInRenderTree = false;
				// The flag is cleared before Open is called, so the kit is already out of the
				// render tree when it opens.
				kit.Open();
			});

			addMethod(windowKitClass, "Restore", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				WindowKit kit = sandbox.getWindowKit(id);

				// Restore is the WindowKit routine. Window also registers its own RestoreDown
				// further down.
				kit.Restore();
			});
		}

		// Window

		void bindWindow()
		{
			LiquidClass windowClass = sandbox.ClassPool.Find("Window", 0);
			// Window extends WindowKit, so the script sees Window's routines together with those
			// inherited from WindowKit.
			sandbox.ClassPool.Extends(windowClass, LiquidClass.WindowKit);

			// All three Window constructors share the same steps: build the window and addWindow.
			addMethod(windowClass, "Constructor", "(string,View)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string title = arguments[0].getString();
				int mainViewID = arguments[1].getId();

				Window window = sandbox.getWindow(arguments["this"].getId());
				// WindowKitBitFlag.Default, WindowBitFlag.Default and false are fixed here; each
				// Window constructor in this file passes these same values.
				window.Constructor(title, sandbox.getView(mainViewID), WindowKitBitFlag.Default, WindowBitFlag.Default, false);

				int windowId = sandbox.addWindow(window);
				// Unlike the view constructors, a window does not become the current sandbox.View.
			});

			addMethod(windowClass, "Constructor", "(string,View,bool)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string title = arguments[0].getString();
				int mainViewID = arguments[1].getId();
				bool modal = arguments[2].getBool();

				Window window = sandbox.getWindow(arguments["this"].getId());
				// The window's main view is looked up by the id at position 1 with getView, so an
				// id that holds no View passes null.
				window.Constructor(title, sandbox.getView(mainViewID), WindowKitBitFlag.Default, WindowBitFlag.Default, false);

				int windowId = sandbox.addWindow(window);
			});

			addMethod(windowClass, "Constructor", "(string,View,int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string title = arguments[0].getString();
				int mainViewID = arguments[1].getId();
				int width = arguments[2].getInt();
				int height = arguments[3].getInt();

				Window window = sandbox.getWindow(arguments["this"].getId());
				window.Constructor(title, sandbox.getView(mainViewID), WindowKitBitFlag.Default, WindowBitFlag.Default, false);
				// ResizeWindow runs on the window that Constructor has just built, with the same
				// true third argument that the script's ResizeWindow routine passes.
				window.ResizeWindow(width, height, true);

				int windowId = sandbox.addWindow(window);
			});

			addMethod(windowClass, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// WindowHeight is read at call time and pushed as a boxed int.
				int height = window.WindowHeight;
				sandbox.push(new FunctionArgument(height));
			});

			// The result is window.View itself, because push keeps values that are not
			// FunctionArguments as they are.
			addMethod(windowClass, "GetView", "()", LiquidClass.View, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// The main view itself is handed on, as a new reference.
				sandbox.push(window.View);
			});

			addMethod(windowClass, "GetWidth", "()", LiquidClass.Int, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// The width is read from WindowWidth at call time.
				int width = window.WindowWidth;
				sandbox.push(new FunctionArgument(width));
			});

			addMethod(windowClass, "Maximize", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// Maximize, MinMax and RestoreDown are Window routines and are not inherited from
				// WindowKit.
				window.Maximize();
			});

			addMethod(windowClass, "MinMax", "(bool)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// The bool is read from position 0 as a nonzero test on the int.
				bool minmax = arguments[0].getBool();
				window.MinMax(minmax);
			});

			// This is registered as virtual, so a script class deriving from Window can override
			// PositionControls.
			addVirtualMethod(windowClass, "PositionControls", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// This native body calls the C# PositionControls; a script override registered for
				// a subclass replaces this routine.
				window.PositionControls();
			});

			addMethod(windowClass, "Resizable", "(bool)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				bool resizable = arguments[0].getBool();
				// Resizable receives a bool built from a nonzero test, for example 1 gives true.
				window.Resizable(resizable);
			});

			addMethod(windowClass, "ResizeWindow", "(int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				int width = arguments[0].getInt();
				int height = arguments[1].getInt();

				// The script gives width then height; the third argument true is fixed by this
				// binding.
				window.ResizeWindow(width, height, true);
			});

			addMethod(windowClass, "RestoreDown", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				window.RestoreDown();
			});

			addMethod(windowClass, "SetMaxSize", "(int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				int width = arguments[0].getInt();
				int height = arguments[1].getInt();

				// SetMaxSize receives width then height, in the same order the script gives them.
				window.SetMaxSize(width, height);
			});

			addMethod(windowClass, "SetMinSize", "(int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				int width = arguments[0].getInt();
				int height = arguments[1].getInt();

				// The minimum is passed on unchecked and is not compared here against the maximum
				// from SetMaxSize.
				window.SetMinSize(width, height);
			});

			addMethod(windowClass, "SetTitleBarColor", "(color)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				// getColor reinterprets the int's bits as unsigned: a script value of -1 becomes
				// 0xFFFFFFFF, and 255 stays 255.
				Color color = arguments[0].getColor();

				window.SetTitleBarColor(color);
			});

			addMethod(windowClass, "SetTitleBarColor", "(color,color,color)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Window window = sandbox.getWindow(id);

				Color activeColor = arguments[0].getColor();
				Color inactiveColor = arguments[1].getColor();
				// Each of the three colors is reinterpreted by getColor in the same way as in the
				// one-color overload.
				Color titleColor = arguments[2].getColor();

				// The three colors are forwarded in argument order.
				window.SetTitleBarColor(activeColor, inactiveColor, titleColor);
			});

			addMethod(windowClass, "UnlimitedMaxSize", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				// UnlimitedMaxSize is a shorthand for SetMaxSize and takes no arguments.
				Window window = sandbox.getWindow(id);

				// Int32.MaxValue in both dimensions serves as the no-limit bound, so any size a
				// script later passes to ResizeWindow stays under the maximum.
				window.SetMaxSize(Int32.MaxValue, Int32.MaxValue);
			});
		}

		// MessageBox

		void bindMessageBox()
		{
			LiquidClass messageBoxClass = sandbox.ClassPool.Find("MessageBox", 0);
			// MessageBox extends Window, which gives it the chain MessageBox, Window, WindowKit,
			// GraphicElement.
			sandbox.ClassPool.Extends(messageBoxClass, LiquidClass.Window);

			addMethod(messageBoxClass, "Constructor", "(string,string,int,int)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string title = arguments[0].getString();
				string message = arguments[1].getString();
				int icon = arguments[2].getInt();
				int buttons = arguments[3].getInt();

				MessageBox window = (MessageBox)sandbox.getWindow(arguments["this"].getId());
				// The script passes title before message and icon before buttons, but Constructor
				// takes message, title, buttons, icon. For example, ("Save", "Done?", 2, 1) gives
				// message "Done?", title "Save", buttons 1 and icon 2, each int cast straight to
				// its enum.
				window.Constructor(message, title, (MessageBoxButtons)buttons, (MessageBoxIcon)icon, 1);

				int windowId = sandbox.addWindow(window);
				// The script object is created from the MessageBox class, so the script sees it as
				// a MessageBox and also gets the inherited Window methods.
			});
		}

		// InputBox

		void bindInputBox()
		{
			LiquidClass inputBoxClass = sandbox.ClassPool.Find("InputBox", 0);
			// InputBox, FindBox, ReplaceBox and FilePicker all extend Window and add a reading
			// routine of their own.
			sandbox.ClassPool.Extends(inputBoxClass, LiquidClass.Window);

			addMethod(inputBoxClass, "Constructor", "(string,string,string)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string title = arguments[0].getString();
				string message = arguments[1].getString();
				string prefill = arguments[2].getString();

				InputBox window = (InputBox)sandbox.getWindow(arguments["this"].getId());
				// InputBox.Constructor also takes the message before the title, while the prefill
				// string stays third.
				window.Constructor(message, title, prefill);

				int windowId = sandbox.addWindow(window);
			});

			addMethod(inputBoxClass, "GetInput", "()", LiquidClass.String, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				// The cast assumes the id belongs to an InputBox. Calling this on any other window
				// id throws InvalidCastException.
				InputBox window = (InputBox)sandbox.getWindow(id);

				// The input is pushed as a C# string.
				string input = window.GetInput();
				sandbox.push(new FunctionArgument(input));
			});
		}

		// FindBox

		void bindFindBox()
		{
			LiquidClass findBoxClass = sandbox.ClassPool.Find("FindBox", 0);
			// FindBox extends Window directly, not InputBox, so its GetInput is a separate routine
			// with its own cast.
			sandbox.ClassPool.Extends(findBoxClass, LiquidClass.Window);

			// FindBox and ReplaceBox take no arguments and are registered like any other window.
			addMethod(findBoxClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				// The cast requires the object under ThisId to be a FindBox.
				FindBox window = (FindBox)sandbox.getWindow(arguments["this"].getId());
				window.Constructor("");

				int windowId = sandbox.addWindow(window);
			});

			addMethod(findBoxClass, "GetInput", "()", LiquidClass.String, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				// The cast requires a FindBox under this id.
				FindBox window = (FindBox)sandbox.getWindow(id);

				// The result is pushed as a C# string, in the same way as InputBox.GetInput.
				string input = window.GetInput();
				sandbox.push(new FunctionArgument(input));
			});
		}

		// ReplaceBox

		void bindReplaceBox()
		{
			LiquidClass replaceBoxClass = sandbox.ClassPool.Find("ReplaceBox", 0);
			// ReplaceBox extends Window as well, alongside FindBox.
			sandbox.ClassPool.Extends(replaceBoxClass, LiquidClass.Window);

			addMethod(replaceBoxClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				ReplaceBox window = (ReplaceBox)sandbox.getWindow(arguments["this"].getId());
				// The constructor takes two string arguments here, where FindBox takes one.
				window.Constructor("", "");

				int windowId = sandbox.addWindow(window);
			});

			addMethod(replaceBoxClass, "GetInput", "()", LiquidClass.String, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				// The cast requires a ReplaceBox under this id.
				ReplaceBox window = (ReplaceBox)sandbox.getWindow(id);

				// GetInput is the only reading routine bound for ReplaceBox.
				string input = window.GetInput();
				sandbox.push(new FunctionArgument(input));
			});
		}

		// FilePicker

		void bindFilePicker()
		{
			LiquidClass filePickerClass = sandbox.ClassPool.Find("FilePicker", 0);
			// FilePicker extends Window like the other dialogs.
			sandbox.ClassPool.Extends(filePickerClass, LiquidClass.Window);

			addMethod(filePickerClass, "Constructor", "(string,string,string)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string title = arguments[0].getString();
				// Positions 0 to 2 are title, path and caption, but Constructor receives path
				// first, then title, then the caption.
				string path = arguments[1].getString();
				string buttonCaption = arguments[2].getString();

				FilePicker window = (FilePicker)sandbox.getWindow(arguments["this"].getId());
				// The third string is the caption of the picker's confirming button.
				window.Constructor(path, title, buttonCaption);

				int windowId = sandbox.addWindow(window);
			});

			addMethod(filePickerClass, "GetPath", "()", LiquidClass.String, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				// The cast requires a FilePicker under this id.
				FilePicker window = (FilePicker)sandbox.getWindow(id);

				// The chosen path is pushed as a C# string.
				string path = window.GetPath();
				sandbox.push(new FunctionArgument(path));
			});
		}

		// ToolBar

		void bindToolBar()
		{
			LiquidClass toolBarClass = sandbox.ClassPool.Find("ToolBar", 0);
			// ToolBar has only its base class set and no routines.
			sandbox.ClassPool.Extends(toolBarClass, LiquidClass.GraphicElement);
		}

		void bindSandBar()
		{
			LiquidClass sandBarClass = sandbox.ClassPool.Find("SandBar", 0);
			// SandBar is bound the same way as ToolBar, on GraphicElement and with no routines.
			sandbox.ClassPool.Extends(sandBarClass, LiquidClass.GraphicElement);
		}

		// Menu

		void bindMenu()
		{
			LiquidClass menuClass = sandbox.ClassPool.Find("Menu", 0);
			// Menu extends GraphicElement, not WindowKit, so the window routines do not apply to
			// it.
			sandbox.ClassPool.Extends(menuClass, LiquidClass.GraphicElement);

			addMethod(menuClass, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				string label = arguments[0].getString();

				Menu menu = sandbox.getMenu(arguments["this"].getId());
				// The menu is built from its label alone; items are added afterwards with AddItem
				// and AddSeparator.
				menu.Constructor(label);

				int menuId = sandbox.addMenu(menu);
			});

			addMethod(menuClass, "AddItem", "(int,string,string)", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Menu menu = sandbox.getMenu(id);

				// subId is an int in the script and reaches the menu item as text: 7 becomes "7".
				int subId = arguments[0].getInt();
				string label = arguments[1].getString();
				string shortcut = arguments[2].getString();

				// Every item sends the process a "changed" message. subId, its data, is what tells
				// the items apart once that message arrives.
				menu.AddMenuItem(MenuState.Enabled, 0, label, "changed", subId.ToString());
			});

			addMethod(menuClass, "AddSeparator", "()", LiquidClass.None, LiquidClass.None, delegate(FunctionArguments arguments)
			{
				int id = arguments["this"].getId();
				Menu menu = sandbox.getMenu(id);

				// A separator gets the Separator state and empty strings for label, message and
				// data.
				menu.AddMenuItem(MenuState.Separator, 0, "", "", "");
			});
		}

		// MenuBar

		void bindMenuBar()
		{
			LiquidClass menuBarClass = sandbox.ClassPool.Find("MenuBar", 0);
			// MenuBar has no routines here and extends GraphicElement like Menu.
			sandbox.ClassPool.Extends(menuBarClass, LiquidClass.GraphicElement);
		}

		// Switcher

		void bindSwitcher()
		{
			LiquidClass switcherClass = sandbox.ClassPool.Find("Switcher", 0);
			// Switcher has only its base class set.
			sandbox.ClassPool.Extends(switcherClass, LiquidClass.GraphicElement);
		}

		// SwitcherView

		void bindSwitcherView()
		{
			LiquidClass switcherViewClass = sandbox.ClassPool.Find("SwitcherView", 0);
			// SwitcherView extends View but registers no constructor, so it does not take part in
			// the sandbox.View nesting that the constructors above perform.
			sandbox.ClassPool.Extends(switcherViewClass, LiquidClass.View);
		}

		// ErrorReport

		void bindErrorReport()
		{
			LiquidClass errorReportClass = sandbox.ClassPool.Find("ErrorReport", 0);
			// ErrorReport extends Control, like TabControl and TabPage.
			sandbox.ClassPool.Extends(errorReportClass, LiquidClass.Control);
		}

		// Root

		void bindRoot()
		{
			LiquidClass rootClass = sandbox.ClassPool.Find("Root", 0);
			// Root, Compositor and Router all extend BackgroundProcess and register no routines.
			sandbox.ClassPool.Extends(rootClass, LiquidClass.BackgroundProcess);
		}

		// Compositor

		void bindCompositor()
		{
			LiquidClass compositorClass = sandbox.ClassPool.Find("Compositor", 0);
			sandbox.ClassPool.Extends(compositorClass, LiquidClass.BackgroundProcess);
		}

		// Router

		void bindRouter()
		{
			LiquidClass routerClass = sandbox.ClassPool.Find("Router", 0);
			sandbox.ClassPool.Extends(routerClass, LiquidClass.BackgroundProcess);
		}

		// Dashboard

		void bindDashboard()
		{
			LiquidClass dashboardClass = sandbox.ClassPool.Find("Dashboard", 0);
			// Dashboard, Bench, Workbench and DocumentKit extend App.
			sandbox.ClassPool.Extends(dashboardClass, LiquidClass.App);
		}

		// DashboardItem

		void bindDashboardItem()
		{
			LiquidClass dashboardItemClass = sandbox.ClassPool.Find("DashboardItem", 0);
			// DashboardItem extends GraphicElement, while DashboardView below extends View.
			sandbox.ClassPool.Extends(dashboardItemClass, LiquidClass.GraphicElement);
		}

		// DashboardView

		void bindDashboardView()
		{
			LiquidClass dashboardViewClass = sandbox.ClassPool.Find("DashboardView", 0);
			sandbox.ClassPool.Extends(dashboardViewClass, LiquidClass.View);
		}

		// Bench

		void bindBench()
		{
			LiquidClass benchClass = sandbox.ClassPool.Find("Bench", 0);
			sandbox.ClassPool.Extends(benchClass, LiquidClass.App);
		}

		// Workbench

		void bindWorkbench()
		{
			LiquidClass workbenchClass = sandbox.ClassPool.Find("Workbench", 0);
			sandbox.ClassPool.Extends(workbenchClass, LiquidClass.App);
		}

		// DocumentKit

		void bindDocumentKit()
		{
			LiquidClass documentKitClass = sandbox.ClassPool.Find("DocumentKit", 0);
			sandbox.ClassPool.Extends(documentKitClass, LiquidClass.App);
		}

		// ProjectKit

		void bindProjectKit()
		{
			LiquidClass projectKitClass = sandbox.ClassPool.Find("ProjectKit", 0);
			// ProjectKit extends DocumentKit, which gives the chain ProjectKit, DocumentKit, App.
			// ProjectApp, Creator, Schema and Trainer all sit under ProjectKit.
			sandbox.ClassPool.Extends(projectKitClass, LiquidClass.DocumentKit);
		}

		// ProjectApp

		void bindProjectApp()
		{
			LiquidClass projectAppClass = sandbox.ClassPool.Find("ProjectApp", 0);
			sandbox.ClassPool.Extends(projectAppClass, LiquidClass.ProjectKit);
		}

		// Project

		void bindProject()
		{
			LiquidClass projectClass = sandbox.ClassPool.Find("Project", 0);
			// Project extends LiquidClass.Object directly. Solution and Warehouse extend Project.
			sandbox.ClassPool.Extends(projectClass, LiquidClass.Object);
		}

		// ProjectExplorer

		void bindProjectExplorer()
		{
			LiquidClass projectExplorerClass = sandbox.ClassPool.Find("ProjectExplorer", 0);
			// ProjectExplorer, SolutionExplorer and WarehouseExplorer all extend Control.
			sandbox.ClassPool.Extends(projectExplorerClass, LiquidClass.Control);
		}

		// TemplateItem

		void bindTemplateItem()
		{
			LiquidClass templateItemClass = sandbox.ClassPool.Find("TemplateItem", 0);
			// TemplateItem extends GraphicElement and TemplateView extends View, with no routines
			// bound for either.
			sandbox.ClassPool.Extends(templateItemClass, LiquidClass.GraphicElement);
		}

		// TemplateView

		void bindTemplateView()
		{
			LiquidClass templateViewClass = sandbox.ClassPool.Find("TemplateView", 0);
			sandbox.ClassPool.Extends(templateViewClass, LiquidClass.View);
		}

		// BasicInterpreter

		void bindBasicInterpreter()
		{
			LiquidClass basicInterpreterClass = sandbox.ClassPool.Find("BasicInterpreter", 0);
			// BasicInterpreter and Shell extend AppletKit.
			sandbox.ClassPool.Extends(basicInterpreterClass, LiquidClass.AppletKit);
		}

		// BasicView

		void bindBasicView()
		{
			LiquidClass basicViewClass = sandbox.ClassPool.Find("BasicView", 0);
			// BasicView and BasicDebuggerView extend View and register no constructor.
			sandbox.ClassPool.Extends(basicViewClass, LiquidClass.View);
		}

		// BasicDebuggerView

		void bindBasicDebuggerView()
		{
			LiquidClass basicDebuggerViewClass = sandbox.ClassPool.Find("BasicDebuggerView", 0);
			sandbox.ClassPool.Extends(basicDebuggerViewClass, LiquidClass.View);
		}

		// Creator

		void bindCreator()
		{
			LiquidClass creatorClass = sandbox.ClassPool.Find("Creator", 0);
			// Creator extends ProjectKit, which gives it the chain ProjectKit, DocumentKit, App.
			sandbox.ClassPool.Extends(creatorClass, LiquidClass.ProjectKit);
		}

		// Solution

		void bindSolution()
		{
			LiquidClass solutionClass = sandbox.ClassPool.Find("Solution", 0);
			// Solution extends Project, so its chain ends at LiquidClass.Object.
			sandbox.ClassPool.Extends(solutionClass, LiquidClass.Project);
		}

		// SolutionExplorer

		void bindSolutionExplorer()
		{
			LiquidClass solutionExplorerClass = sandbox.ClassPool.Find("SolutionExplorer", 0);
			sandbox.ClassPool.Extends(solutionExplorerClass, LiquidClass.Control);
		}

		// Schema

		void bindSchema()
		{
			LiquidClass schemaClass = sandbox.ClassPool.Find("Schema", 0);
			// Schema sits under ProjectKit, like Creator and Trainer.
			sandbox.ClassPool.Extends(schemaClass, LiquidClass.ProjectKit);
		}

		// Warehouse

		void bindWarehouse()
		{
			LiquidClass warehouseClass = sandbox.ClassPool.Find("Warehouse", 0);
			// Warehouse extends Project, like Solution.
			sandbox.ClassPool.Extends(warehouseClass, LiquidClass.Project);
		}

		// WarehouseExplorer

		void bindWarehouseExplorer()
		{
			LiquidClass warehouseExplorerClass = sandbox.ClassPool.Find("WarehouseExplorer", 0);
			sandbox.ClassPool.Extends(warehouseExplorerClass, LiquidClass.Control);
		}

		// Trainer

		void bindTrainer()
		{
			LiquidClass trainerClass = sandbox.ClassPool.Find("Trainer", 0);
			// Trainer also sits under ProjectKit.
			sandbox.ClassPool.Extends(trainerClass, LiquidClass.ProjectKit);
		}

		// Shell

		void bindShell()
		{
			LiquidClass shellClass = sandbox.ClassPool.Find("Shell", 0);
			// Shell shares AppletKit as its base with BasicInterpreter.
			sandbox.ClassPool.Extends(shellClass, LiquidClass.AppletKit);
		}

		// ShellBuffer

		void bindShellBuffer()
		{
			LiquidClass shellBufferClass = sandbox.ClassPool.Find("ShellBuffer", 0);
			// ShellBuffer extends LiquidClass.Object directly, like Project, and has no routines.
			sandbox.ClassPool.Extends(shellBufferClass, LiquidClass.Object);
		}
	}
}
