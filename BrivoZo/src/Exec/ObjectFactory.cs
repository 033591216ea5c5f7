/*
 * Creates the sandbox's runtime objects and enters each one in the sandbox's object pool under a
 * parent id. Each typed New method does the same steps. It registers a fixed LiquidClass, builds
 * the matching BrivoZo.Liquid class with the sandbox and the reserved id, and writes it into that
 * pool slot. Only then does it pass the caller's settings to the object's Constructor and return
 * the typed instance. The reflective New instead finds a runtime type through the class pool,
 * stores the instance and returns just the id. The sandbox reference is the only state, and every
 * method uses it; some methods pin the parent to 0, while others take a parent or default it to 0.
 */
using System;
using System.Collections.Generic;
using static BrivoZo.Sprockets.Graphics;

using Object = BrivoZo.Liquid.Object;

namespace BrivoZo.Exec
{
    /// <summary>
    /// Builds every runtime object through one fixed sequence: reserve an id in the sandbox's
    /// object pool under a parent, store the new instance at that id, then call its Constructor
    /// with the caller's settings. Each method keeps that order, so code run from Constructor can
    /// already find the object in the pool by its own id.
    /// </summary>
    public class ObjectFactory
    {
        /// <summary>
        /// The one sandbox whose pool receives every object made here; each new object is also
        /// handed this sandbox.
        /// </summary>
        private readonly Sandbox sandbox;

        /// <summary>
        /// Holds the sandbox without checking it, so a null sandbox only fails when the first New
        /// method reads its pool.
        /// </summary>
        public ObjectFactory(Sandbox sandbox)
        {
            // The field is readonly, so a factory cannot be moved to another sandbox after
            // construction; a second sandbox needs its own factory.
            this.sandbox = sandbox;
        }

        /// <summary>
        /// A program's new: the object is stored under its id, and the program then calls its
        /// Constructor. A program's class, or a class with no runtime type of its own, is made as
        /// the nearest class up its base chain that has one. Returns the id.
        /// </summary>
        public int New(LiquidClass liquidClass, int parentId)
        {
            // The pool entry records liquidClass itself, the class the program asked for, even
            // when the instance built below belongs to an ancestor class. For example, take a
            // program class P whose nearest base with a runtime type is B: the pool lists the id
            // as P, while the stored object is of B's runtime type.
            var id = sandbox.ObjectPool.New(parentId, liquidClass);
            // Declared outside the loop because the loop condition assigns it; once the loop ends
            // it holds the first non-null runtime type found.
            Type type;
            // The condition both looks up and tests, so the body stays empty. Each pass asks the
            // class pool for c's runtime type and, on null, moves c to the base class recorded in
            // the class pool. Tracing P with no type, its base Q with no type, and Q's base R with
            // one: the test runs for P, Q and R, and type ends as R's runtime type.
            for (var c = liquidClass; (type = sandbox.ClassPool.RuntimeType(c)) == null; c = sandbox.ClassPool[c].BaseLiquidClass)
            {
            }
            // Activator.CreateInstance picks a public constructor whose parameters match the
            // arguments, a Sandbox and an int, so any runtime type the loop reaches needs one.
            // Otherwise it throws MissingMethodException and the assignment to the pool slot never
            // happens. The cast throws InvalidCastException if that type does not derive from
            // Liquid.Object.
            sandbox.ObjectPool[id] = (Object)Activator.CreateInstance(type, sandbox, id);
            // Only the id comes back, unlike the typed methods; a caller that needs the instance
            // reads it from the pool at this id.
            return id;
        }

        /// <summary>
        /// Top-level object: the pool entry is always created under parent 0, so no caller can
        /// attach an app to another object from here.
        /// </summary>
        public BrivoZo.Liquid.App NewApp(string path, string arguments)
        {
            // The id is taken from the pool before the object exists, because the App constructor
            // needs that id.
            var id = sandbox.ObjectPool.New(0, LiquidClass.App);
            // An assignment expression yields the assigned value with the indexer's static type,
            // so the cast is needed to get the concrete type back. Storing the instance before
            // Constructor runs lets the constructor's work reach this object through the pool. If
            // Constructor throws, nothing here removes the entry.
            var app = (BrivoZo.Liquid.App)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.App(sandbox, id));
            // Settings are applied only after registration; moving this above the pool store would
            // run initialisation for an object the pool cannot yet return.
            app.Constructor(path, arguments);
            // Returned as the concrete App, so the caller needs no cast; the pool holds the same
            // reference at the reserved id.
            return app;
        }

        /// <summary>
        /// The parent defaults to 0, so an applet created without a parent sits at the same level
        /// as the top-level objects.
        /// </summary>
        public BrivoZo.Liquid.Applet NewApplet(string path, string arguments, int parentId = 0)
        {
            // Unlike NewApp, the parent is the caller's choice, so an applet can be placed under
            // another object such as an app; NewApplet(path, arguments) with the default behaves
            // exactly like passing 0.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Applet);
            var applet = (BrivoZo.Liquid.Applet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Applet(sandbox, id));
            // path and arguments pass through without any null or empty check here; what they mean
            // is left to Applet.
            applet.Constructor(path, arguments);
            return applet;
        }

        /// <summary>
        /// Width and height are handed to the Constructor as given. For example, NewAppletView(640,
        /// 480, appletId) registers an AppletView under that id and then passes 640 and 480 on. The
        /// parent has no default here, unlike NewApplet.
        /// </summary>
        public BrivoZo.Liquid.AppletView NewAppletView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.AppletView);
            var appletView = (BrivoZo.Liquid.AppletView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.AppletView(sandbox, id));
            appletView.Constructor(width, height);
            return appletView;
        }

        /// <summary>
        /// Same three steps as NewAppletView but registered as AppView; a parent must be named on
        /// every call, though the caller may pass 0.
        /// </summary>
        public BrivoZo.Liquid.AppView NewAppView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.AppView);
            var appView = (BrivoZo.Liquid.AppView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.AppView(sandbox, id));
            appView.Constructor(width, height);
            return appView;
        }

        /// <summary>
        /// The liquidClass argument is handed to the array's Constructor. The pool entry itself is
        /// always registered as Array, whatever element class is given.
        /// </summary>
        public BrivoZo.Liquid.Array NewArray(LiquidClass liquidClass, int? capacity, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Array);
            // The type is written as BrivoZo.Liquid.Array because using System makes a bare Array
            // mean System.Array.
            var array = (BrivoZo.Liquid.Array)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Array(sandbox, id));
            // A null capacity is passed through unchanged; how it is sized is left to the array's
            // Constructor.
            array.Constructor(liquidClass, capacity);
            // Returned typed as Liquid.Array rather than as the pool's base Object, so no cast is
            // needed at the call site.
            return array;
        }

        /// <summary>
        /// Same registration as the class-based overload, but the element copy, compare and free
        /// behaviour come from the caller's delegates instead of a class.
        /// </summary>
        public BrivoZo.Liquid.Array NewArray(BrivoZo.Liquid.CopyDelegate copyDelegate, BrivoZo.Liquid.CompareDelegate compareDelegate, BrivoZo.Liquid.FreeDelegate freeDelegate, int? capacity, int parentId)
        {
            // The two NewArray overloads take three and five arguments, so a call never fits both;
            // passing null for all three delegates still binds here, since only this overload has
            // five parameters.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Array);
            var array = (BrivoZo.Liquid.Array)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Array(sandbox, id));
            // The delegates reach the Constructor in copy, compare, free order, the same order as
            // the parameters; because their declared types differ, a misordered pair of delegate
            // variables fails to compile.
            array.Constructor(copyDelegate, compareDelegate, freeDelegate, capacity);
            return array;
        }

        /// <summary>
        /// The five NewAttribute overloads differ only in the value type, and C# picks the overload
        /// at compile time. For example, a literal 5 binds to the int version, while 5u binds to
        /// the uint version.
        /// </summary>
        public BrivoZo.Liquid.Attribute NewAttribute(bool value, int parentId)
        {
            // NewAttribute(true, p) binds here; bool has no implicit conversion to or from the
            // numeric types, so no numeric argument can reach this overload.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var attribute = (BrivoZo.Liquid.Attribute)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Attribute(sandbox, id));
            attribute.Constructor(value);
            return attribute;
        }

        /// <summary>
        /// An int argument matches this overload exactly. A short or sbyte widens to int, and a
        /// byte or ushort also lands here rather than on uint, because C# prefers a signed target
        /// when both conversions exist.
        /// </summary>
        public BrivoZo.Liquid.Attribute NewAttribute(int value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var attribute = (BrivoZo.Liquid.Attribute)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Attribute(sandbox, id));
            attribute.Constructor(value);
            return attribute;
        }

        /// <summary>
        /// A long argument binds here, because long converts implicitly to double but to neither
        /// int nor uint. For example, NewAttribute(5L, p) produces the double form, and so does a
        /// float argument.
        /// </summary>
        public BrivoZo.Liquid.Attribute NewAttribute(double value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var attribute = (BrivoZo.Liquid.Attribute)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Attribute(sandbox, id));
            attribute.Constructor(value);
            return attribute;
        }

        /// <summary>
        /// NewAttribute(null, p) binds here, because string is the only one of the five value types
        /// that accepts null.
        /// </summary>
        public BrivoZo.Liquid.Attribute NewAttribute(string value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var attribute = (BrivoZo.Liquid.Attribute)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Attribute(sandbox, id));
            attribute.Constructor(value);
            return attribute;
        }

        /// <summary>
        /// Only an argument already typed uint, such as 5u or a uint variable, reaches this
        /// overload; smaller unsigned types go to the int version, and an int variable has no
        /// implicit conversion to uint.
        /// </summary>
        public BrivoZo.Liquid.Attribute NewAttribute(uint value, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Attribute);
            var attribute = (BrivoZo.Liquid.Attribute)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Attribute(sandbox, id));
            attribute.Constructor(value);
            return attribute;
        }

        /// <summary>
        /// The flag is handed on unchanged. This registers BasicCode, a class separate from the
        /// Code and SqlCode entries made by NewCode and NewSQL, even though all three take the same
        /// flag.
        /// </summary>
        public BrivoZo.Liquid.BasicCode NewBasicCode(bool isSyntaxHighlighted, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicCode);
            var basicCode = (BrivoZo.Liquid.BasicCode)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.BasicCode(sandbox, id));
            basicCode.Constructor(isSyntaxHighlighted);
            return basicCode;
        }

        /// <summary>
        /// The interpreter is an existing object passed by reference; this method neither registers
        /// it nor changes its parent, and the view's parent is the caller's parentId.
        /// </summary>
        public BrivoZo.Liquid.BasicDebuggerView NewBasicDebuggerView(int width, int height, BrivoZo.Liquid.BasicInterpreter basicInterpreter, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicDebuggerView);
            var basicDebuggerView = (BrivoZo.Liquid.BasicDebuggerView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.BasicDebuggerView(sandbox, id));
            basicDebuggerView.Constructor(width, height, basicInterpreter);
            return basicDebuggerView;
        }

        /// <summary>
        /// The two NewBasicInterpreter overloads are told apart by parameter count. A call with one
        /// string and a parent id binds to the arguments-only version, not to the path version.
        /// </summary>
        public BrivoZo.Liquid.BasicInterpreter NewBasicInterpreter(string path, string arguments, int parentId = 0)
        {
            // A call with two strings binds here with parent 0, because the second string cannot
            // convert to the other overload's int parent. NewBasicInterpreter(p, a, 3) also lands
            // here, with parent 3.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicInterpreter);
            var basicInterpreter = (BrivoZo.Liquid.BasicInterpreter)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.BasicInterpreter(sandbox, id));
            basicInterpreter.Constructor(path, arguments);
            return basicInterpreter;
        }

        /// <summary>
        /// A single-string call, NewBasicInterpreter(arguments), binds here and is parented to 0 by
        /// default; NewBasicInterpreter(arguments, 4) places it under 4.
        /// </summary>
        public BrivoZo.Liquid.BasicInterpreter NewBasicInterpreter(string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicInterpreter);
            var basicInterpreter = (BrivoZo.Liquid.BasicInterpreter)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.BasicInterpreter(sandbox, id));
            basicInterpreter.Constructor(arguments);
            return basicInterpreter;
        }

        /// <summary>
        /// Registers a BasicView and hands width and height on; no interpreter or code object is
        /// attached by this method.
        /// </summary>
        public BrivoZo.Liquid.BasicView NewBasicView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BasicView);
            var basicView = (BrivoZo.Liquid.BasicView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.BasicView(sandbox, id));
            basicView.Constructor(width, height);
            return basicView;
        }

        /// <summary>
        /// Top-level factory: the object is always parented to 0 and no parentId parameter is
        /// offered.
        /// </summary>
        public BrivoZo.Liquid.Bench NewBench(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Bench);
            var bench = (BrivoZo.Liquid.Bench)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Bench(sandbox, id));
            // Only arguments reach the Constructor; unlike NewApp there is no path parameter.
            bench.Constructor(arguments);
            return bench;
        }

        /// <summary>
        /// capacity is a plain int here, unlike NewArray's nullable one, so the caller must give a
        /// number; its range, including 0 or a negative value, is left to BitArray.
        /// </summary>
        public BrivoZo.Liquid.BitArray NewBitArray(int capacity, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.BitArray);
            var bitArray = (BrivoZo.Liquid.BitArray)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.BitArray(sandbox, id));
            bitArray.Constructor(capacity);
            return bitArray;
        }

        /// <summary>
        /// The parameterless Constructor runs, so nothing here gives the bitmap a size or content.
        /// NewBitmap(0) makes such a bitmap under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Bitmap NewBitmap(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var bitmap = (BrivoZo.Liquid.Bitmap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Bitmap(sandbox, id));
            bitmap.Constructor();
            return bitmap;
        }

        /// <summary>
        /// NewBitmap(16, 16, p) binds here rather than to the path-size overload, since the first
        /// argument is an int, not a string.
        /// </summary>
        public BrivoZo.Liquid.Bitmap NewBitmap(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var bitmap = (BrivoZo.Liquid.Bitmap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Bitmap(sandbox, id));
            bitmap.Constructor(width, height);
            return bitmap;
        }

        /// <summary>
        /// The argument count decides between the two path overloads: NewBitmap(path, 7) means
        /// parent 7, while NewBitmap(path, 32, 7) means size 32 under parent 7. A literal null in
        /// place of path matches both this overload and the source-bitmap one, so it does not
        /// compile without a cast.
        /// </summary>
        public BrivoZo.Liquid.Bitmap NewBitmap(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var bitmap = (BrivoZo.Liquid.Bitmap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Bitmap(sandbox, id));
            bitmap.Constructor(path);
            return bitmap;
        }

        /// <summary>
        /// path and size go to the Constructor as one pair; what size is measured in is up to
        /// Bitmap.
        /// </summary>
        public BrivoZo.Liquid.Bitmap NewBitmap(string path, int size, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var bitmap = (BrivoZo.Liquid.Bitmap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Bitmap(sandbox, id));
            bitmap.Constructor(path, size);
            return bitmap;
        }

        /// <summary>
        /// The new bitmap gets its own pool id and the given parent, independent of where the
        /// source bitmap is registered.
        /// </summary>
        public BrivoZo.Liquid.Bitmap NewBitmap(BrivoZo.Liquid.Bitmap source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Bitmap);
            var bitmap = (BrivoZo.Liquid.Bitmap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Bitmap(sandbox, id));
            // The source object is handed to the Constructor; this method leaves the source's own
            // pool entry untouched.
            bitmap.Constructor(source);
            return bitmap;
        }

        /// <summary>
        /// Width, height and caption go to the Constructor in that order; a null or empty caption
        /// is not checked here.
        /// </summary>
        public BrivoZo.Liquid.Button NewButton(int width, int height, string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Button);
            var button = (BrivoZo.Liquid.Button)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Button(sandbox, id));
            button.Constructor(width, height, caption);
            return button;
        }

        /// <summary>
        /// Takes only a parent; the Chat Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.Chat NewChat(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Chat);
            var chat = (BrivoZo.Liquid.Chat)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Chat(sandbox, id));
            chat.Constructor();
            return chat;
        }

        /// <summary>
        /// Same parameters and order as NewButton, but the pool entry is a Checkbox.
        /// </summary>
        public BrivoZo.Liquid.Checkbox NewCheckbox(int width, int height, string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Checkbox);
            var checkbox = (BrivoZo.Liquid.Checkbox)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Checkbox(sandbox, id));
            checkbox.Constructor(width, height, caption);
            return checkbox;
        }

        /// <summary>
        /// The flag is passed through; a Code made here is the kind of object NewCodeEditor,
        /// NewCodeView and NewDatabaseView take as a parameter.
        /// </summary>
        public BrivoZo.Liquid.Code NewCode(bool isSyntaxHighlighted, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Code);
            var code = (BrivoZo.Liquid.Code)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Code(sandbox, id));
            code.Constructor(isSyntaxHighlighted);
            return code;
        }

        /// <summary>
        /// Three bools in a row reach the Constructor in the same order. So NewCodeEditor(w, h,
        /// code, true, false, false, p) sets lineNumbers true and canCompile and canDebug false,
        /// and the compiler cannot catch two swapped flags.
        /// </summary>
        public BrivoZo.Liquid.CodeEditor NewCodeEditor(int width, int height, BrivoZo.Liquid.Code code, bool lineNumbers, bool canCompile, bool canDebug, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.CodeEditor);
            var codeEditor = (BrivoZo.Liquid.CodeEditor)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.CodeEditor(sandbox, id));
            codeEditor.Constructor(width, height, code, lineNumbers, canCompile, canDebug);
            return codeEditor;
        }

        /// <summary>
        /// A reduced form of NewCodeEditor: only lineNumbers is taken, with no compile or debug
        /// flags. The Code object is passed by reference.
        /// </summary>
        public BrivoZo.Liquid.CodeView NewCodeView(int width, int height, BrivoZo.Liquid.Code code, bool lineNumbers, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.CodeView);
            var codeView = (BrivoZo.Liquid.CodeView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.CodeView(sandbox, id));
            codeView.Constructor(width, height, code, lineNumbers);
            return codeView;
        }

        /// <summary>
        /// The whole line is passed as one string; any splitting into parts is left to CommandLine.
        /// </summary>
        public BrivoZo.Liquid.CommandLine NewCommandLine(string line, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.CommandLine);
            var commandLine = (BrivoZo.Liquid.CommandLine)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.CommandLine(sandbox, id));
            commandLine.Constructor(line);
            return commandLine;
        }

        /// <summary>
        /// Top-level factory: the compositor is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Compositor NewCompositor(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Compositor);
            var compositor = (BrivoZo.Liquid.Compositor)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Compositor(sandbox, id));
            // Gets only arguments, like NewBench; there is no path parameter.
            compositor.Constructor(arguments);
            return compositor;
        }

        /// <summary>
        /// The parent defaults to 0, so NewConsole(path, arguments) creates a top-level console,
        /// while top-level factories such as NewApp do not let a parent be chosen at all.
        /// </summary>
        public BrivoZo.Liquid.Console NewConsole(string path, string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Console);
            // Written as BrivoZo.Liquid.Console because a bare Console would mean System.Console
            // through using System.
            var console = (BrivoZo.Liquid.Console)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Console(sandbox, id));
            console.Constructor(path, arguments);
            return console;
        }

        /// <summary>
        /// The Text object is passed by reference and keeps its own pool entry; only the view is
        /// registered, under parentId.
        /// </summary>
        public BrivoZo.Liquid.ConsoleView NewConsoleView(int width, int height, BrivoZo.Liquid.Text text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ConsoleView);
            var consoleView = (BrivoZo.Liquid.ConsoleView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ConsoleView(sandbox, id));
            consoleView.Constructor(width, height, text);
            return consoleView;
        }

        /// <summary>
        /// The Creator overloads both register under parent 0. The one-string form passes only
        /// arguments, and the two-string form adds a path.
        /// </summary>
        public BrivoZo.Liquid.Creator NewCreator(string arguments)
        {
            // NewCreator(arguments) and NewCreator(path, arguments) differ only in how many
            // strings they take, so a single string always means arguments, never path.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Creator);
            var creator = (BrivoZo.Liquid.Creator)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Creator(sandbox, id));
            creator.Constructor(arguments);
            return creator;
        }

        public BrivoZo.Liquid.Creator NewCreator(string path, string arguments)
        {
            // With two strings the first is the path; passing them in reverse order is not caught,
            // since both are strings.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Creator);
            var creator = (BrivoZo.Liquid.Creator)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Creator(sandbox, id));
            creator.Constructor(path, arguments);
            return creator;
        }

        /// <summary>
        /// Top-level factory: the dashboard is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Dashboard NewDashboard(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Dashboard);
            var dashboard = (BrivoZo.Liquid.Dashboard)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Dashboard(sandbox, id));
            // Gets only arguments; items and views are made separately through NewDashboardItem
            // and NewDashboardView, each with its own parent.
            dashboard.Constructor(arguments);
            return dashboard;
        }

        /// <summary>
        /// The monitor argument is a Sandbox, not a pool object, and is handed to the item as is.
        /// The item itself is still registered in this factory's own sandbox.
        /// </summary>
        public BrivoZo.Liquid.DashboardItem NewDashboardItem(int width, int height, Sandbox monitor, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DashboardItem);
            var dashboardItem = (BrivoZo.Liquid.DashboardItem)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DashboardItem(sandbox, id));
            dashboardItem.Constructor(width, height, monitor);
            return dashboardItem;
        }

        /// <summary>
        /// Registers a DashboardView and hands the size on; nothing here links it to a Dashboard.
        /// </summary>
        public BrivoZo.Liquid.DashboardView NewDashboardView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DashboardView);
            var dashboardView = (BrivoZo.Liquid.DashboardView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DashboardView(sandbox, id));
            dashboardView.Constructor(width, height);
            return dashboardView;
        }

        /// <summary>
        /// The parameterless Constructor runs; NewDatabase(path, p) is the form that passes a path.
        /// </summary>
        public BrivoZo.Liquid.Database NewDatabase(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Database);
            var database = (BrivoZo.Liquid.Database)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Database(sandbox, id));
            database.Constructor();
            return database;
        }

        /// <summary>
        /// A path and a parent bind here; NewDatabase(p) alone takes the parameterless form.
        /// </summary>
        public BrivoZo.Liquid.Database NewDatabase(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Database);
            var database = (BrivoZo.Liquid.Database)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Database(sandbox, id));
            database.Constructor(path);
            return database;
        }

        /// <summary>
        /// Both the Database and the Code object are existing references handed to the Constructor;
        /// the view is the only new pool entry.
        /// </summary>
        public BrivoZo.Liquid.DatabaseView NewDatabaseView(int width, int height, BrivoZo.Liquid.Database database, BrivoZo.Liquid.Code code, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DatabaseView);
            var databaseView = (BrivoZo.Liquid.DatabaseView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DatabaseView(sandbox, id));
            databaseView.Constructor(width, height, database, code);
            return databaseView;
        }

        /// <summary>
        /// The parent defaults to 0, so a debugger can be created at top level next to the process
        /// it is given.
        /// </summary>
        public BrivoZo.Liquid.Debugger NewDebugger(BrivoZo.Liquid.Process debugProcess, int parentId = 0)
        {
            // NewDebugger(process) with no parent puts the debugger at 0; the process's own place
            // in the pool is not consulted.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Debugger);
            var debugger = (BrivoZo.Liquid.Debugger)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Debugger(sandbox, id));
            debugger.Constructor(debugProcess);
            return debugger;
        }

        /// <summary>
        /// Unlike NewDebugger, the parent is required here, and the view also gets a size.
        /// </summary>
        public BrivoZo.Liquid.DebuggerView NewDebuggerView(int width, int height, BrivoZo.Liquid.Process debugProcess, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DebuggerView);
            var debuggerView = (BrivoZo.Liquid.DebuggerView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DebuggerView(sandbox, id));
            debuggerView.Constructor(width, height, debugProcess);
            return debuggerView;
        }

        /// <summary>
        /// Takes only a parent; the parameterless Constructor runs.
        /// </summary>
        public BrivoZo.Liquid.DefaultFramebuffer NewDefaultFramebuffer(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DefaultFramebuffer);
            var defaultFramebuffer = (BrivoZo.Liquid.DefaultFramebuffer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DefaultFramebuffer(sandbox, id));
            defaultFramebuffer.Constructor();
            return defaultFramebuffer;
        }

        /// <summary>
        /// Takes only a parent; NewDisplayList3D has the same shape but registers a separate class.
        /// </summary>
        public BrivoZo.Liquid.DisplayList NewDisplayList(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DisplayList);
            var displayList = (BrivoZo.Liquid.DisplayList)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DisplayList(sandbox, id));
            displayList.Constructor();
            return displayList;
        }

        /// <summary>
        /// Registered as DisplayList3D, a class separate from DisplayList, though both take only a
        /// parent.
        /// </summary>
        public BrivoZo.Liquid.DisplayList3D NewDisplayList3D(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.DisplayList3D);
            var displayList3D = (BrivoZo.Liquid.DisplayList3D)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DisplayList3D(sandbox, id));
            displayList3D.Constructor();
            return displayList3D;
        }

        /// <summary>
        /// The document starts from the parameterless Constructor; NewTabPage takes a Document like
        /// this one as an argument.
        /// </summary>
        public BrivoZo.Liquid.Document NewDocument(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Document);
            var document = (BrivoZo.Liquid.Document)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Document(sandbox, id));
            document.Constructor();
            return document;
        }

        /// <summary>
        /// Both DocumentKit overloads register under parent 0.
        /// </summary>
        public BrivoZo.Liquid.DocumentKit NewDocumentKit(string arguments)
        {
            // A single string means arguments only, as with NewCreator.
            var id = sandbox.ObjectPool.New(0, LiquidClass.DocumentKit);
            var documentKit = (BrivoZo.Liquid.DocumentKit)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DocumentKit(sandbox, id));
            documentKit.Constructor(arguments);
            return documentKit;
        }

        public BrivoZo.Liquid.DocumentKit NewDocumentKit(string path, string arguments)
        {
            // The two-string form adds a path ahead of the arguments.
            var id = sandbox.ObjectPool.New(0, LiquidClass.DocumentKit);
            var documentKit = (BrivoZo.Liquid.DocumentKit)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.DocumentKit(sandbox, id));
            documentKit.Constructor(path, arguments);
            return documentKit;
        }

        /// <summary>
        /// Takes only a parent; the Element Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.Element NewElement(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Element);
            var element = (BrivoZo.Liquid.Element)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Element(sandbox, id));
            element.Constructor();
            return element;
        }

        /// <summary>
        /// This shorter overload fills the source position with an empty filename and line 0.
        /// Callers that have no location therefore still reach the same five-argument Constructor.
        /// </summary>
        public BrivoZo.Liquid.ErrorReport NewErrorReport(BrivoZo.Liquid.Process crashedProcess, ErrorCode errorCode, string errorData, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ErrorReport);
            var errorReport = (BrivoZo.Liquid.ErrorReport)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ErrorReport(sandbox, id));
            errorReport.Constructor(crashedProcess, errorCode, errorData, "", 0);
            return errorReport;
        }

        /// <summary>
        /// The full overload passes filename and lineNumber straight through, so any location the
        /// caller has is kept.
        /// </summary>
        public BrivoZo.Liquid.ErrorReport NewErrorReport(BrivoZo.Liquid.Process crashedProcess, ErrorCode errorCode, string errorData, string filename, int lineNumber, int parentId)
        {
            // The crashed process is handed to the Constructor, not used as the parent; the report
            // sits under whatever parentId the caller gives.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ErrorReport);
            var errorReport = (BrivoZo.Liquid.ErrorReport)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ErrorReport(sandbox, id));
            errorReport.Constructor(crashedProcess, errorCode, errorData, filename, lineNumber);
            return errorReport;
        }

        /// <summary>
        /// The trailing underscore in event_ is needed because event is a C# keyword.
        /// </summary>
        public BrivoZo.Liquid.Event NewEvent(Object from, string type, string arguments, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Event);
            var event_ = (BrivoZo.Liquid.Event)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Event(sandbox, id));
            // from, type and arguments pass through in order. from is typed by the Object alias,
            // which names BrivoZo.Liquid.Object and not System.Object, because a using alias wins
            // over types brought in by using System.
            event_.Constructor(from, type, arguments);
            return event_;
        }

        /// <summary>
        /// defaultText reaches the Constructor unchanged; NewReplaceBox takes two such texts.
        /// </summary>
        public BrivoZo.Liquid.FindBox NewFindBox(string defaultText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FindBox);
            var findBox = (BrivoZo.Liquid.FindBox)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FindBox(sandbox, id));
            findBox.Constructor(defaultText);
            return findBox;
        }

        /// <summary>
        /// Three arguments bind here, with one tool string; four arguments, with two widget
        /// strings, pick the other overload.
        /// </summary>
        public BrivoZo.Liquid.FileAssociation NewFileAssociation(string extension, string tool, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FileAssociation);
            var fileAssociation = (BrivoZo.Liquid.FileAssociation)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FileAssociation(sandbox, id));
            fileAssociation.Constructor(extension, tool);
            return fileAssociation;
        }

        /// <summary>
        /// extension, viewWidget and editorWidget are all strings, so their order is not checked by
        /// the compiler.
        /// </summary>
        public BrivoZo.Liquid.FileAssociation NewFileAssociation(string extension, string viewWidget, string editorWidget, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FileAssociation);
            var fileAssociation = (BrivoZo.Liquid.FileAssociation)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FileAssociation(sandbox, id));
            fileAssociation.Constructor(extension, viewWidget, editorWidget);
            return fileAssociation;
        }

        /// <summary>
        /// Takes only a parent; the FileManager Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.FileManager NewFileManager(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FileManager);
            var fileManager = (BrivoZo.Liquid.FileManager)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FileManager(sandbox, id));
            fileManager.Constructor();
            return fileManager;
        }

        /// <summary>
        /// path, title and button1 go through in that order; all three are strings, so the compiler
        /// cannot catch a swap.
        /// </summary>
        public BrivoZo.Liquid.FilePicker NewFilePicker(string path, string title, string button1, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FilePicker);
            var filePicker = (BrivoZo.Liquid.FilePicker)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FilePicker(sandbox, id));
            filePicker.Constructor(path, title, button1);
            return filePicker;
        }

        /// <summary>
        /// Only a path reaches the Constructor; this method offers no mode or access flags.
        /// </summary>
        public BrivoZo.Liquid.FileStream NewFileStream(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FileStream);
            var fileStream = (BrivoZo.Liquid.FileStream)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FileStream(sandbox, id));
            fileStream.Constructor(path);
            return fileStream;
        }

        /// <summary>
        /// fontSize is passed unchanged. Each call reserves another id, with no check for a path
        /// and size already used.
        /// </summary>
        public BrivoZo.Liquid.Font NewFont(string path, int fontSize, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Font);
            var font = (BrivoZo.Liquid.Font)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Font(sandbox, id));
            font.Constructor(path, fontSize);
            return font;
        }

        /// <summary>
        /// Four strings go through as tag, name, path and fileExtension; a swap between them
        /// compiles without complaint.
        /// </summary>
        public BrivoZo.Liquid.FontFamily NewFontFamily(string tag, string name, string path, string fileExtension, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.FontFamily);
            var fontFamily = (BrivoZo.Liquid.FontFamily)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.FontFamily(sandbox, id));
            fontFamily.Constructor(tag, name, path, fileExtension);
            return fontFamily;
        }

        /// <summary>
        /// NewForm(w, h, p) passes only the visible size; the five-argument overload adds a
        /// document size.
        /// </summary>
        public BrivoZo.Liquid.Form NewForm(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Form);
            var form = (BrivoZo.Liquid.Form)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Form(sandbox, id));
            form.Constructor(width, height);
            return form;
        }

        /// <summary>
        /// For example, NewForm(300, 200, 1000, 800, p) hands a 300 by 200 size and a 1000 by 800
        /// document size to the Constructor; how the two sizes relate is left to Form.
        /// </summary>
        public BrivoZo.Liquid.Form NewForm(int width, int height, int documentWidth, int documentHeight, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Form);
            var form = (BrivoZo.Liquid.Form)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Form(sandbox, id));
            form.Constructor(width, height, documentWidth, documentHeight);
            return form;
        }

        /// <summary>
        /// Width and height go through unchanged; DefaultFramebuffer and SandboxFramebuffer have
        /// their own factories that take no size.
        /// </summary>
        public BrivoZo.Liquid.Framebuffer NewFramebuffer(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Framebuffer);
            var framebuffer = (BrivoZo.Liquid.Framebuffer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Framebuffer(sandbox, id));
            framebuffer.Constructor(width, height);
            return framebuffer;
        }

        /// <summary>
        /// Top-level factory: the GL app is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.GLApp NewGLApp(string path, string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.GLApp);
            var glApp = (BrivoZo.Liquid.GLApp)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.GLApp(sandbox, id));
            // Receives path and arguments like NewApp, under a GLApp pool entry.
            glApp.Constructor(path, arguments);
            return glApp;
        }

        /// <summary>
        /// The liquidClass argument describes the contents. The pool entry is registered as HashSet
        /// regardless.
        /// </summary>
        public BrivoZo.Liquid.HashSet NewHashSet(LiquidClass liquidClass, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.HashSet);
            var hashSet = (BrivoZo.Liquid.HashSet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.HashSet(sandbox, id));
            // liquidClass is a LiquidClass value, not a System.Type, so the contents are described
            // in the pool's own class terms.
            hashSet.Constructor(liquidClass);
            return hashSet;
        }

        /// <summary>
        /// The liquidClass argument describes the contents. The pool entry is registered as
        /// HashTable regardless.
        /// </summary>
        public BrivoZo.Liquid.HashTable NewHashTable(LiquidClass liquidClass, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.HashTable);
            var hashTable = (BrivoZo.Liquid.HashTable)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.HashTable(sandbox, id));
            // Only one LiquidClass value is passed on; the method takes nothing else to describe
            // the table's contents.
            hashTable.Constructor(liquidClass);
            return hashTable;
        }

        /// <summary>
        /// All six geometry and range values go to the Constructor unchecked. Any ordering rule
        /// between left and right, or between min and max, is left to that Constructor.
        /// </summary>
        public BrivoZo.Liquid.HSB NewHSB(int width, int height, int left, int right, int min, int max, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.HSB);
            var hsb = (BrivoZo.Liquid.HSB)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.HSB(sandbox, id));
            // For example, NewHSB(200, 16, 0, 100, 0, 1000, p) hands the Constructor width 200,
            // height 16, left 0, right 100, min 0 and max 1000, in that order.
            hsb.Constructor(width, height, left, right, min, max);
            return hsb;
        }

        /// <summary>
        /// length and thickness go through unchanged; NewVerticalDivider takes the same pair under
        /// its own class.
        /// </summary>
        public BrivoZo.Liquid.HorizontalDivider NewHorizontalDivider(int length, int thickness, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.HorizontalDivider);
            var horizontalDivider = (BrivoZo.Liquid.HorizontalDivider)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.HorizontalDivider(sandbox, id));
            horizontalDivider.Constructor(length, thickness);
            return horizontalDivider;
        }

        /// <summary>
        /// The Image is passed by reference, so a caller may hand one image to several icons;
        /// caption is a plain string.
        /// </summary>
        public BrivoZo.Liquid.Icon NewIcon(BrivoZo.Liquid.Image image, string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Icon);
            var icon = (BrivoZo.Liquid.Icon)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Icon(sandbox, id));
            icon.Constructor(image, caption);
            return icon;
        }

        /// <summary>
        /// The eight NewImage overloads share one registration and differ only in what reaches the
        /// Constructor; this one passes nothing, so the image gets no size or content here.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor();
            return image;
        }

        /// <summary>
        /// NewImage(32, 32, p) binds here; three ints cannot match the path or source overloads.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(width, height);
            return image;
        }

        /// <summary>
        /// data is a uint array passed by reference; no length check against width times height
        /// happens here.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(int width, int height, uint[] data, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(width, height, data);
            return image;
        }

        /// <summary>
        /// A literal null first argument matches both this overload and NewImage(Image source,
        /// int), so, as with NewBitmap, it does not compile without a cast.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(path);
            return image;
        }

        /// <summary>
        /// NewImage(path, 48, p) binds here: two ints after the path mean size and parent, while
        /// three mean width, height and parent.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(string path, int size, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(path, size);
            return image;
        }

        /// <summary>
        /// For example, NewImage(path, 64, 32, p) passes width 64 and height 32 along with the
        /// path.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(string path, int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(path, width, height);
            return image;
        }

        /// <summary>
        /// The source image is passed by reference; the new image has its own id and the given
        /// parent.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(BrivoZo.Liquid.Image source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(source);
            return image;
        }

        /// <summary>
        /// A source plus one int before the parent binds here, with the int as size;
        /// NewImage(source, p) without it picks the plain copy overload.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(BrivoZo.Liquid.Image source, int size, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(source, size);
            return image;
        }

        /// <summary>
        /// Width and height are passed with the source; how they combine with the source's own size
        /// is left to Image.
        /// </summary>
        public BrivoZo.Liquid.Image NewImage(BrivoZo.Liquid.Image source, int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Image);
            var image = (BrivoZo.Liquid.Image)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Image(sandbox, id));
            image.Constructor(source, width, height);
            return image;
        }

        public BrivoZo.Liquid.ImageFilter NewImageFilter(BrivoZo.Liquid.Image image, int parentId)
        {
            // The Image is handed to the Constructor; the filter is its own pool entry under
            // parentId.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageFilter);
            var imageFilter = (BrivoZo.Liquid.ImageFilter)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ImageFilter(sandbox, id));
            imageFilter.Constructor(image);
            return imageFilter;
        }

        public BrivoZo.Liquid.ImageGenerator NewImageGenerator(int parentId)
        {
            // Takes only a parent; no image is passed in.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageGenerator);
            var imageGenerator = (BrivoZo.Liquid.ImageGenerator)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ImageGenerator(sandbox, id));
            imageGenerator.Constructor();
            return imageGenerator;
        }

        /// <summary>
        /// The view size is read from the image before Constructor runs, so a null image throws
        /// here. By then the id is already reserved and the pool slot already holds the view.
        /// Scrolling and zoom are both off.
        /// </summary>
        public BrivoZo.Liquid.ImageView NewImageView(BrivoZo.Liquid.Image image, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageView);
            var imageView = (BrivoZo.Liquid.ImageView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ImageView(sandbox, id));
            // For example, a 320 by 200 image gives a 320 by 200 view that cannot scroll or zoom.
            imageView.Constructor(image.Width, image.Height, image, false, false);
            return imageView;
        }

        /// <summary>
        /// Every setting comes from the caller; NewImageView(320, 200, image, true, true, p), for
        /// example, passes both flags as true, which the one-image overload never does.
        /// </summary>
        public BrivoZo.Liquid.ImageView NewImageView(int width, int height, BrivoZo.Liquid.Image image, bool isScrollView, bool canZoom, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ImageView);
            var imageView = (BrivoZo.Liquid.ImageView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ImageView(sandbox, id));
            imageView.Constructor(width, height, image, isScrollView, canZoom);
            return imageView;
        }

        /// <summary>
        /// caption, title and defaultText go through in that order; all are strings, so the
        /// compiler does not check their order.
        /// </summary>
        public BrivoZo.Liquid.InputBox NewInputBox(string caption, string title, string defaultText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.InputBox);
            var inputBox = (BrivoZo.Liquid.InputBox)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.InputBox(sandbox, id));
            inputBox.Constructor(caption, title, defaultText);
            return inputBox;
        }

        /// <summary>
        /// The parent defaults to 0, so the inspector is top level unless a parent is given.
        /// </summary>
        public BrivoZo.Liquid.Inspector NewInspector(string arguments, int parentId = 0)
        {
            // Only arguments reach the Constructor; there is no path parameter, unlike NewWidget.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Inspector);
            var inspector = (BrivoZo.Liquid.Inspector)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Inspector(sandbox, id));
            inspector.Constructor(arguments);
            return inspector;
        }

        /// <summary>
        /// The third Constructor argument is always false from this factory; callers have no way to
        /// set it here.
        /// </summary>
        public BrivoZo.Liquid.InspectorView NewInspectorView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.InspectorView);
            var inspectorView = (BrivoZo.Liquid.InspectorView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.InspectorView(sandbox, id));
            inspectorView.Constructor(width, height, false);
            return inspectorView;
        }

        /// <summary>
        /// NewLabel(caption, font, p) passes no size; the five-argument overload adds width and
        /// height before the caption.
        /// </summary>
        public BrivoZo.Liquid.Label NewLabel(string caption, BrivoZo.Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Label);
            var label = (BrivoZo.Liquid.Label)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Label(sandbox, id));
            label.Constructor(caption, font);
            return label;
        }

        /// <summary>
        /// For example, NewLabel(120, 20, caption, font, p) passes a 120 by 20 size; the font is
        /// passed by reference.
        /// </summary>
        public BrivoZo.Liquid.Label NewLabel(int width, int height, string caption, BrivoZo.Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Label);
            var label = (BrivoZo.Liquid.Label)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Label(sandbox, id));
            label.Constructor(width, height, caption, font);
            return label;
        }

        /// <summary>
        /// The liquidClass argument describes the list's elements. The pool entry is registered as
        /// List regardless.
        /// </summary>
        public BrivoZo.Liquid.List NewList(LiquidClass liquidClass, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.List);
            var list = (BrivoZo.Liquid.List)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.List(sandbox, id));
            // The full name is needed here: the only List brought in by the using directives is
            // the generic System.Collections.Generic.List<T>, which NewProject uses for its
            // contents.
            list.Constructor(liquidClass);
            return list;
        }

        /// <summary>
        /// Width and height go through; nothing here ties the view to a List.
        /// </summary>
        public BrivoZo.Liquid.ListView NewListView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ListView);
            var listView = (BrivoZo.Liquid.ListView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ListView(sandbox, id));
            listView.Constructor(width, height);
            return listView;
        }

        /// <summary>
        /// The class, width and height go to the Constructor unchanged. The pool entry is
        /// registered as Matrix regardless.
        /// </summary>
        public BrivoZo.Liquid.Matrix NewMatrix(LiquidClass liquidClass, int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Matrix);
            var matrix = (BrivoZo.Liquid.Matrix)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Matrix(sandbox, id));
            // For example, NewMatrix(cls, 3, 4, p) passes element class cls with width 3 and
            // height 4; zero or negative sizes are not checked here.
            matrix.Constructor(liquidClass, width, height);
            return matrix;
        }

        /// <summary>
        /// Takes only a parent; the MemoryStream Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.MemoryStream NewMemoryStream(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.MemoryStream);
            var memoryStream = (BrivoZo.Liquid.MemoryStream)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.MemoryStream(sandbox, id));
            memoryStream.Constructor();
            return memoryStream;
        }

        /// <summary>
        /// caption is passed unchanged; this method does not attach the menu to a MenuBar.
        /// </summary>
        public BrivoZo.Liquid.Menu NewMenu(string caption, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Menu);
            var menu = (BrivoZo.Liquid.Menu)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Menu(sandbox, id));
            menu.Constructor(caption);
            return menu;
        }

        /// <summary>
        /// Takes only a parent; menus made by NewMenu are separate pool entries.
        /// </summary>
        public BrivoZo.Liquid.MenuBar NewMenuBar(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.MenuBar);
            var menuBar = (BrivoZo.Liquid.MenuBar)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.MenuBar(sandbox, id));
            menuBar.Constructor();
            return menuBar;
        }

        /// <summary>
        /// from and to are typed by the Object alias; the message gets its own id, independent of
        /// either endpoint's place in the pool.
        /// </summary>
        public BrivoZo.Liquid.Message NewMessage(Object from, Object to, string type, string parameters, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Message);
            var message = (BrivoZo.Liquid.Message)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Message(sandbox, id));
            message.Constructor(from, to, type, parameters);
            return message;
        }

        /// <summary>
        /// The defaultButton index is passed through unchecked against messageBoxButtons.
        /// </summary>
        public BrivoZo.Liquid.MessageBox NewMessageBox(string text, string title, BrivoZo.Liquid.MessageBoxButtons messageBoxButtons, BrivoZo.Liquid.MessageBoxIcon messageBoxIcon, int defaultButton, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.MessageBox);
            var messageBox = (BrivoZo.Liquid.MessageBox)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.MessageBox(sandbox, id));
            // text, title, buttons, icon and default index go through in that order.
            messageBox.Constructor(text, title, messageBoxButtons, messageBoxIcon, defaultButton);
            return messageBox;
        }

        /// <summary>
        /// The parent defaults to 0, as for NewDebugger.
        /// </summary>
        public BrivoZo.Liquid.Monitor NewMonitor(BrivoZo.Liquid.Process debugProcess, int parentId = 0)
        {
            // Same shape as NewDebugger, but registers a Monitor.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Monitor);
            var monitor = (BrivoZo.Liquid.Monitor)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Monitor(sandbox, id));
            monitor.Constructor(debugProcess);
            return monitor;
        }

        /// <summary>
        /// Like NewDebuggerView, the parent is required and a size is passed with the process.
        /// </summary>
        public BrivoZo.Liquid.MonitorView NewMonitorView(int width, int height, BrivoZo.Liquid.Process debugProcess, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.MonitorView);
            var monitorView = (BrivoZo.Liquid.MonitorView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.MonitorView(sandbox, id));
            monitorView.Constructor(width, height, debugProcess);
            return monitorView;
        }

        /// <summary>
        /// obj is typed by the Object alias, so any Liquid object can be passed; the info object is
        /// a separate pool entry.
        /// </summary>
        public BrivoZo.Liquid.ObjectInfo NewObjectInfo(Object obj, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ObjectInfo);
            var objectInfo = (BrivoZo.Liquid.ObjectInfo)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ObjectInfo(sandbox, id));
            objectInfo.Constructor(obj);
            return objectInfo;
        }

        /// <summary>
        /// The GL framebuffer is an OpenTK-side object, not a pool entry, and is handed to the
        /// Constructor as is.
        /// </summary>
        public BrivoZo.Liquid.Ortho NewOrtho(GLFramebuffer glFramebuffer, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Ortho);
            var ortho = (BrivoZo.Liquid.Ortho)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Ortho(sandbox, id));
            ortho.Constructor(glFramebuffer);
            return ortho;
        }

        /// <summary>
        /// Same shape as NewOrtho, but registered as Perspective.
        /// </summary>
        public BrivoZo.Liquid.Perspective NewPerspective(GLFramebuffer glFramebuffer, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Perspective);
            var perspective = (BrivoZo.Liquid.Perspective)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Perspective(sandbox, id));
            perspective.Constructor(glFramebuffer);
            return perspective;
        }

        /// <summary>
        /// Takes only a parent; the Pipe Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.Pipe NewPipe(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Pipe);
            var pipe = (BrivoZo.Liquid.Pipe)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Pipe(sandbox, id));
            pipe.Constructor();
            return pipe;
        }

        /// <summary>
        /// The parent defaults to 0, so processes are top level unless a parent is given.
        /// </summary>
        public BrivoZo.Liquid.Process NewProcess(string path, string arguments, int parentId = 0)
        {
            // path and arguments go through unchanged; NewProcessInfo, NewDebugger and NewMonitor
            // each take a Process like this one.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Process);
            var process = (BrivoZo.Liquid.Process)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Process(sandbox, id));
            process.Constructor(path, arguments);
            return process;
        }

        /// <summary>
        /// The Process is passed by reference; the info object's parent comes from parentId, not
        /// from the process.
        /// </summary>
        public BrivoZo.Liquid.ProcessInfo NewProcessInfo(BrivoZo.Liquid.Process process, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ProcessInfo);
            var processInfo = (BrivoZo.Liquid.ProcessInfo)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProcessInfo(sandbox, id));
            processInfo.Constructor(process);
            return processInfo;
        }

        /// <summary>
        /// The only factory with no required arguments at all; it is parented to 0 when called
        /// bare.
        /// </summary>
        public BrivoZo.Liquid.ProcessManager NewProcessManager(int parentId = 0)
        {
            // The Constructor takes no arguments, so the parent is the only input to this method.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ProcessManager);
            var processManager = (BrivoZo.Liquid.ProcessManager)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProcessManager(sandbox, id));
            processManager.Constructor();
            return processManager;
        }

        /// <summary>
        /// Width and height go through; nothing here links the view to a ProcessManager.
        /// </summary>
        public BrivoZo.Liquid.ProcessManagerView NewProcessManagerView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ProcessManagerView);
            var processManagerView = (BrivoZo.Liquid.ProcessManagerView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProcessManagerView(sandbox, id));
            processManagerView.Constructor(width, height);
            return processManagerView;
        }

        /// <summary>
        /// The one-path form; the four-argument overload also passes a name and a contents list.
        /// </summary>
        public BrivoZo.Liquid.Project NewProject(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Project);
            var project = (BrivoZo.Liquid.Project)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Project(sandbox, id));
            project.Constructor(path);
            return project;
        }

        /// <summary>
        /// The contents list reference is handed to the Constructor. Whether it is copied is up to
        /// Project.
        /// </summary>
        public BrivoZo.Liquid.Project NewProject(string path, string name, List<string> contents, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Project);
            var project = (BrivoZo.Liquid.Project)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Project(sandbox, id));
            // List<string> is System.Collections.Generic.List<T>, not Liquid.List; a null contents
            // list reaches the Constructor unchecked.
            project.Constructor(path, name, contents);
            return project;
        }

        /// <summary>
        /// Both ProjectApp overloads register under parent 0.
        /// </summary>
        public BrivoZo.Liquid.ProjectApp NewProjectApp(string arguments)
        {
            // A single string binds here as arguments, parented to 0.
            var id = sandbox.ObjectPool.New(0, LiquidClass.ProjectApp);
            var projectApp = (BrivoZo.Liquid.ProjectApp)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProjectApp(sandbox, id));
            projectApp.Constructor(arguments);
            return projectApp;
        }

        public BrivoZo.Liquid.ProjectApp NewProjectApp(string path, string arguments)
        {
            // Two strings bind here as path then arguments, also under 0.
            var id = sandbox.ObjectPool.New(0, LiquidClass.ProjectApp);
            var projectApp = (BrivoZo.Liquid.ProjectApp)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProjectApp(sandbox, id));
            projectApp.Constructor(path, arguments);
            return projectApp;
        }

        /// <summary>
        /// width, height and title go through; NewSolutionExplorer and NewWarehouseExplorer use the
        /// same shape.
        /// </summary>
        public BrivoZo.Liquid.ProjectExplorer NewProjectExplorer(int width, int height, string title, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ProjectExplorer);
            var projectExplorer = (BrivoZo.Liquid.ProjectExplorer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProjectExplorer(sandbox, id));
            projectExplorer.Constructor(width, height, title);
            return projectExplorer;
        }

        /// <summary>
        /// Top-level factory: the project kit is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.ProjectKit NewProjectKit(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.ProjectKit);
            var projectKit = (BrivoZo.Liquid.ProjectKit)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ProjectKit(sandbox, id));
            // Gets only arguments; there is no path parameter for ProjectKit.
            projectKit.Constructor(arguments);
            return projectKit;
        }

        /// <summary>
        /// The liquidClass argument describes the queue's elements. The pool entry is registered as
        /// Queue regardless.
        /// </summary>
        public BrivoZo.Liquid.Queue NewQueue(LiquidClass liquidClass, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Queue);
            var queue = (BrivoZo.Liquid.Queue)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Queue(sandbox, id));
            // Only one LiquidClass value describes the contents; nothing here limits the queue's
            // size.
            queue.Constructor(liquidClass);
            return queue;
        }

        /// <summary>
        /// url is passed as a string with no format check here.
        /// </summary>
        public BrivoZo.Liquid.Radio NewRadio(string url, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Radio);
            var radio = (BrivoZo.Liquid.Radio)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Radio(sandbox, id));
            radio.Constructor(url);
            return radio;
        }

        /// <summary>
        /// Only a size is passed; there is no caption parameter, unlike NewCheckbox and NewButton.
        /// </summary>
        public BrivoZo.Liquid.RadioButton NewRadioButton(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RadioButton);
            var radioButton = (BrivoZo.Liquid.RadioButton)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RadioButton(sandbox, id));
            radioButton.Constructor(width, height);
            return radioButton;
        }

        /// <summary>
        /// The two default texts go through in order; NewFindBox takes just one.
        /// </summary>
        public BrivoZo.Liquid.ReplaceBox NewReplaceBox(string defaultText1, string defaultText2, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ReplaceBox);
            var replaceBox = (BrivoZo.Liquid.ReplaceBox)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ReplaceBox(sandbox, id));
            replaceBox.Constructor(defaultText1, defaultText2);
            return replaceBox;
        }

        /// <summary>
        /// Top-level factory: the retro app is always created under parent 0, while its applets and
        /// views take a parent.
        /// </summary>
        public BrivoZo.Liquid.RetroApp NewRetroApp(string path, string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.RetroApp);
            var retroApp = (BrivoZo.Liquid.RetroApp)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RetroApp(sandbox, id));
            // Receives path and arguments under a RetroApp pool entry.
            retroApp.Constructor(path, arguments);
            return retroApp;
        }

        /// <summary>
        /// Width and height go through under a RetroAppView entry; the parent is required.
        /// </summary>
        public BrivoZo.Liquid.RetroAppView NewRetroAppView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RetroAppView);
            var retroAppView = (BrivoZo.Liquid.RetroAppView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RetroAppView(sandbox, id));
            retroAppView.Constructor(width, height);
            return retroAppView;
        }

        /// <summary>
        /// Mirrors NewApplet: the parent defaults to 0, so NewRetroApplet(path, arguments) is top
        /// level.
        /// </summary>
        public BrivoZo.Liquid.RetroApplet NewRetroApplet(string path, string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RetroApplet);
            var retroApplet = (BrivoZo.Liquid.RetroApplet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RetroApplet(sandbox, id));
            retroApplet.Constructor(path, arguments);
            return retroApplet;
        }

        /// <summary>
        /// Width and height go through under a RetroAppletView entry.
        /// </summary>
        public BrivoZo.Liquid.RetroAppletView NewRetroAppletView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RetroAppletView);
            var retroAppletView = (BrivoZo.Liquid.RetroAppletView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RetroAppletView(sandbox, id));
            retroAppletView.Constructor(width, height);
            return retroAppletView;
        }

        /// <summary>
        /// Takes only a parent; the RichText Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.RichText NewRichText(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RichText);
            var richText = (BrivoZo.Liquid.RichText)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RichText(sandbox, id));
            richText.Constructor();
            return richText;
        }

        /// <summary>
        /// The RichText is passed by reference, so an editor and a view made with NewRichTextView
        /// can be given the same object.
        /// </summary>
        public BrivoZo.Liquid.RichTextEditor NewRichTextEditor(int width, int height, BrivoZo.Liquid.RichText richText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RichTextEditor);
            var richTextEditor = (BrivoZo.Liquid.RichTextEditor)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RichTextEditor(sandbox, id));
            richTextEditor.Constructor(width, height, richText);
            return richTextEditor;
        }

        /// <summary>
        /// Same arguments as NewRichTextEditor, registered as RichTextView.
        /// </summary>
        public BrivoZo.Liquid.RichTextView NewRichTextView(int width, int height, BrivoZo.Liquid.RichText richText, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.RichTextView);
            var richTextView = (BrivoZo.Liquid.RichTextView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.RichTextView(sandbox, id));
            richTextView.Constructor(width, height, richText);
            return richTextView;
        }

        /// <summary>
        /// Top-level factory: the root is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Root NewRoot(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Root);
            var root = (BrivoZo.Liquid.Root)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Root(sandbox, id));
            // Gets only arguments, under a Root pool entry at 0.
            root.Constructor(arguments);
            return root;
        }

        /// <summary>
        /// Top-level factory: the router is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Router NewRouter(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Router);
            var router = (BrivoZo.Liquid.Router)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Router(sandbox, id));
            // Gets only arguments, under a Router pool entry at 0.
            router.Constructor(arguments);
            return router;
        }

        /// <summary>
        /// Takes only a parent; the SandBar Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.SandBar NewSandBar(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SandBar);
            var sandBar = (BrivoZo.Liquid.SandBar)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.SandBar(sandbox, id));
            sandBar.Constructor();
            return sandBar;
        }

        /// <summary>
        /// Takes only a parent; unlike NewFramebuffer, no size is passed.
        /// </summary>
        public BrivoZo.Liquid.SandboxFramebuffer NewSandboxFramebuffer(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SandboxFramebuffer);
            var sandboxFramebuffer = (BrivoZo.Liquid.SandboxFramebuffer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.SandboxFramebuffer(sandbox, id));
            sandboxFramebuffer.Constructor();
            return sandboxFramebuffer;
        }

        /// <summary>
        /// Both Schema overloads register under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Schema NewSchema(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Schema);
            var schema = (BrivoZo.Liquid.Schema)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Schema(sandbox, id));
            // A single string binds here as arguments.
            schema.Constructor(arguments);
            return schema;
        }

        public BrivoZo.Liquid.Schema NewSchema(string path, string arguments)
        {
            // Two strings bind here as path then arguments.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Schema);
            var schema = (BrivoZo.Liquid.Schema)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Schema(sandbox, id));
            schema.Constructor(path, arguments);
            return schema;
        }

        /// <summary>
        /// No size is passed; NewScreen(640, 480, p) picks the sized overload.
        /// </summary>
        public BrivoZo.Liquid.Screen NewScreen(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Screen);
            var screen = (BrivoZo.Liquid.Screen)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Screen(sandbox, id));
            screen.Constructor();
            return screen;
        }

        /// <summary>
        /// For example, NewScreen(640, 480, p) hands 640 and 480 to the Constructor.
        /// </summary>
        public BrivoZo.Liquid.Screen NewScreen(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Screen);
            var screen = (BrivoZo.Liquid.Screen)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Screen(sandbox, id));
            screen.Constructor(width, height);
            return screen;
        }

        /// <summary>
        /// The one-path overload supplies only a fragment shader path; what vertex stage is used
        /// then is decided by Shader.
        /// </summary>
        public BrivoZo.Liquid.Shader NewShader(string fragmentPath, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Shader);
            var shader = (BrivoZo.Liquid.Shader)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Shader(sandbox, id));
            // Only the fragment path reaches the Constructor here.
            shader.Constructor(fragmentPath);
            return shader;
        }

        public BrivoZo.Liquid.Shader NewShader(string vertexPath, string fragmentPath, int parentId)
        {
            // With two paths the first is the vertex path and the second the fragment path; both
            // are strings, so a swap compiles.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Shader);
            var shader = (BrivoZo.Liquid.Shader)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Shader(sandbox, id));
            shader.Constructor(vertexPath, fragmentPath);
            return shader;
        }

        /// <summary>
        /// The parent defaults to 0, so the shell is top level unless a parent is given.
        /// </summary>
        public BrivoZo.Liquid.Shell NewShell(string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Shell);
            var shell = (BrivoZo.Liquid.Shell)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Shell(sandbox, id));
            // Gets only arguments; buffers and views come from NewShellBuffer and NewShellView.
            shell.Constructor(arguments);
            return shell;
        }

        /// <summary>
        /// maxLines goes to the Constructor unchecked, so zero or a negative value is handled, if
        /// at all, by ShellBuffer.
        /// </summary>
        public BrivoZo.Liquid.ShellBuffer NewShellBuffer(int maxLines, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ShellBuffer);
            var shellBuffer = (BrivoZo.Liquid.ShellBuffer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ShellBuffer(sandbox, id));
            // maxLines is the only setting passed.
            shellBuffer.Constructor(maxLines);
            return shellBuffer;
        }

        /// <summary>
        /// Registered and built as ShellOutput but returned typed as ShellBuffer, which compiles
        /// only because ShellOutput converts implicitly to ShellBuffer. A caller that needs
        /// ShellOutput members must cast back. The result can be passed to NewShellView, which
        /// takes a ShellBuffer.
        /// </summary>
        public BrivoZo.Liquid.ShellBuffer NewShellOutput(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ShellOutput);
            var shellOutput = (BrivoZo.Liquid.ShellOutput)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ShellOutput(sandbox, id));
            shellOutput.Constructor();
            return shellOutput;
        }

        /// <summary>
        /// Any ShellBuffer reference works here, including the ShellOutput returned by
        /// NewShellOutput.
        /// </summary>
        public BrivoZo.Liquid.ShellView NewShellView(int width, int height, BrivoZo.Liquid.ShellBuffer shellBuffer, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ShellView);
            var shellView = (BrivoZo.Liquid.ShellView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ShellView(sandbox, id));
            shellView.Constructor(width, height, shellBuffer);
            return shellView;
        }

        /// <summary>
        /// The one-path form; the four-argument overload adds a name and a contents list.
        /// </summary>
        public BrivoZo.Liquid.Solution NewSolution(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Solution);
            var solution = (BrivoZo.Liquid.Solution)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Solution(sandbox, id));
            solution.Constructor(path);
            return solution;
        }

        /// <summary>
        /// The contents list reference is handed to the Constructor. Whether it is copied is up to
        /// Solution.
        /// </summary>
        public BrivoZo.Liquid.Solution NewSolution(string path, string name, List<string> contents, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Solution);
            var solution = (BrivoZo.Liquid.Solution)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Solution(sandbox, id));
            // path, name and contents go through in that order.
            solution.Constructor(path, name, contents);
            return solution;
        }

        /// <summary>
        /// Same shape as NewProjectExplorer, under a SolutionExplorer entry.
        /// </summary>
        public BrivoZo.Liquid.SolutionExplorer NewSolutionExplorer(int width, int height, string title, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SolutionExplorer);
            var solutionExplorer = (BrivoZo.Liquid.SolutionExplorer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.SolutionExplorer(sandbox, id));
            solutionExplorer.Constructor(width, height, title);
            return solutionExplorer;
        }

        /// <summary>
        /// No path; NewSound(path, p) is the form that passes one.
        /// </summary>
        public BrivoZo.Liquid.Sound NewSound(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sound);
            var sound = (BrivoZo.Liquid.Sound)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Sound(sandbox, id));
            sound.Constructor();
            return sound;
        }

        /// <summary>
        /// A path and a parent bind here; NewSound(p) alone uses the parameterless Constructor.
        /// </summary>
        public BrivoZo.Liquid.Sound NewSound(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sound);
            var sound = (BrivoZo.Liquid.Sound)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Sound(sandbox, id));
            sound.Constructor(path);
            return sound;
        }

        /// <summary>
        /// NewSprite(32, 32, p) binds here; an Image as the first argument picks the other
        /// overload.
        /// </summary>
        public BrivoZo.Liquid.Sprite NewSprite(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sprite);
            var sprite = (BrivoZo.Liquid.Sprite)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Sprite(sandbox, id));
            sprite.Constructor(width, height);
            return sprite;
        }

        /// <summary>
        /// The image is passed by reference, with no width or height alongside it.
        /// </summary>
        public BrivoZo.Liquid.Sprite NewSprite(BrivoZo.Liquid.Image image, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Sprite);
            var sprite = (BrivoZo.Liquid.Sprite)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Sprite(sandbox, id));
            sprite.Constructor(image);
            return sprite;
        }

        /// <summary>
        /// The method is named NewSQL, but the registered and returned class is SqlCode.
        /// </summary>
        public BrivoZo.Liquid.SqlCode NewSQL(bool isSyntaxHighlighted, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SqlCode);
            var sqlCode = (BrivoZo.Liquid.SqlCode)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.SqlCode(sandbox, id));
            sqlCode.Constructor(isSyntaxHighlighted);
            return sqlCode;
        }

        /// <summary>
        /// Takes only a parent; the Switcher Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.Switcher NewSwitcher(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Switcher);
            var switcher = (BrivoZo.Liquid.Switcher)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Switcher(sandbox, id));
            switcher.Constructor();
            return switcher;
        }

        /// <summary>
        /// Width and height go through under a SwitcherView entry.
        /// </summary>
        public BrivoZo.Liquid.SwitcherView NewSwitcherView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SwitcherView);
            var switcherView = (BrivoZo.Liquid.SwitcherView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.SwitcherView(sandbox, id));
            switcherView.Constructor(width, height);
            return switcherView;
        }

        /// <summary>
        /// Takes only a parent; this method does not attach the highlighter to any code object.
        /// </summary>
        public BrivoZo.Liquid.SyntaxHighlighter NewSyntaxHighlighter(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.SyntaxHighlighter);
            var syntaxHighlighter = (BrivoZo.Liquid.SyntaxHighlighter)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.SyntaxHighlighter(sandbox, id));
            syntaxHighlighter.Constructor();
            return syntaxHighlighter;
        }

        /// <summary>
        /// Width and height go through; tab pages come from NewTabPage.
        /// </summary>
        public BrivoZo.Liquid.TabControl NewTabControl(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TabControl);
            var tabControl = (BrivoZo.Liquid.TabControl)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TabControl(sandbox, id));
            tabControl.Constructor(width, height);
            return tabControl;
        }

        /// <summary>
        /// The document and view are existing pool objects. They are passed by reference and are
        /// not re-parented by this method.
        /// </summary>
        public BrivoZo.Liquid.TabPage NewTabPage(int width, int height, string caption, BrivoZo.Liquid.Document document, BrivoZo.Liquid.View view, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TabPage);
            var tabPage = (BrivoZo.Liquid.TabPage)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TabPage(sandbox, id));
            // width, height, caption, document and view go through in that order.
            tabPage.Constructor(width, height, caption, document, view);
            return tabPage;
        }

        /// <summary>
        /// folderURL is passed as a string with no format check here.
        /// </summary>
        public BrivoZo.Liquid.TemplateItem NewTemplateItem(int width, int height, string folderURL, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TemplateItem);
            var templateItem = (BrivoZo.Liquid.TemplateItem)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TemplateItem(sandbox, id));
            templateItem.Constructor(width, height, folderURL);
            return templateItem;
        }

        /// <summary>
        /// Same arguments as NewTemplateItem, under a TemplateView entry.
        /// </summary>
        public BrivoZo.Liquid.TemplateView NewTemplateView(int width, int height, string folderURL, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TemplateView);
            var templateView = (BrivoZo.Liquid.TemplateView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TemplateView(sandbox, id));
            templateView.Constructor(width, height, folderURL);
            return templateView;
        }

        /// <summary>
        /// Takes only a parent; NewTextEditor, NewTextView and NewConsoleView each take a Text like
        /// this one.
        /// </summary>
        public BrivoZo.Liquid.Text NewText(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Text);
            var text = (BrivoZo.Liquid.Text)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Text(sandbox, id));
            text.Constructor();
            return text;
        }

        /// <summary>
        /// The Text is passed by reference, so an editor and a view can be given the same Text.
        /// </summary>
        public BrivoZo.Liquid.TextEditor NewTextEditor(int width, int height, BrivoZo.Liquid.Text text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextEditor);
            var textEditor = (BrivoZo.Liquid.TextEditor)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextEditor(sandbox, id));
            textEditor.Constructor(width, height, text);
            return textEditor;
        }

        /// <summary>
        /// text here is a string, not a Liquid.Text as in NewTextEditor.
        /// </summary>
        public BrivoZo.Liquid.TextField NewTextField(int width, int height, string text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextField);
            var textField = (BrivoZo.Liquid.TextField)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextField(sandbox, id));
            textField.Constructor(width, height, text);
            return textField;
        }

        /// <summary>
        /// For example, NewTextMap(80, 25, tileSet, p) passes 80 columns and 25 rows, with the tile
        /// set by reference.
        /// </summary>
        public BrivoZo.Liquid.TextMap NewTextMap(int columns, int rows, BrivoZo.Liquid.TileSet tileSet, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextMap);
            var textMap = (BrivoZo.Liquid.TextMap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextMap(sandbox, id));
            textMap.Constructor(columns, rows, tileSet);
            return textMap;
        }

        /// <summary>
        /// The TextMap is passed by reference; the sprite gets its own id and parent.
        /// </summary>
        public BrivoZo.Liquid.TextMapSprite NewTextMapSprite(BrivoZo.Liquid.TextMap textMap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextMapSprite);
            var textMapSprite = (BrivoZo.Liquid.TextMapSprite)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextMapSprite(sandbox, id));
            textMapSprite.Constructor(textMap);
            return textMapSprite;
        }

        /// <summary>
        /// Only the map is passed; unlike NewTileMapView, there is no overload with an explicit
        /// size.
        /// </summary>
        public BrivoZo.Liquid.TextMapView NewTextMapView(BrivoZo.Liquid.TextMap textMap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextMapView);
            var textMapView = (BrivoZo.Liquid.TextMapView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextMapView(sandbox, id));
            textMapView.Constructor(textMap);
            return textMapView;
        }

        /// <summary>
        /// The stream is passed by reference; NewTextWriter takes the same kind of argument.
        /// </summary>
        public BrivoZo.Liquid.TextReader NewTextReader(BrivoZo.Liquid.Stream stream, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextReader);
            var textReader = (BrivoZo.Liquid.TextReader)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextReader(sandbox, id));
            textReader.Constructor(stream);
            return textReader;
        }

        /// <summary>
        /// caption and font go through; NewLabel's short overload takes the same pair.
        /// </summary>
        public BrivoZo.Liquid.TextSprite NewTextSprite(string caption, BrivoZo.Liquid.Font font, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextSprite);
            var textSprite = (BrivoZo.Liquid.TextSprite)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextSprite(sandbox, id));
            textSprite.Constructor(caption, font);
            return textSprite;
        }

        /// <summary>
        /// Takes only a parent; the Texture Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.Texture NewTexture(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Texture);
            var texture = (BrivoZo.Liquid.Texture)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Texture(sandbox, id));
            texture.Constructor();
            return texture;
        }

        /// <summary>
        /// Same arguments as NewTextEditor, registered as TextView.
        /// </summary>
        public BrivoZo.Liquid.TextView NewTextView(int width, int height, BrivoZo.Liquid.Text text, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextView);
            var textView = (BrivoZo.Liquid.TextView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextView(sandbox, id));
            textView.Constructor(width, height, text);
            return textView;
        }

        /// <summary>
        /// Mirrors NewTextReader, registered as TextWriter.
        /// </summary>
        public BrivoZo.Liquid.TextWriter NewTextWriter(BrivoZo.Liquid.Stream stream, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TextWriter);
            var textWriter = (BrivoZo.Liquid.TextWriter)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TextWriter(sandbox, id));
            textWriter.Constructor(stream);
            return textWriter;
        }

        /// <summary>
        /// Same argument shape as NewTextMap, registered as TileMap.
        /// </summary>
        public BrivoZo.Liquid.TileMap NewTileMap(int columns, int rows, BrivoZo.Liquid.TileSet tileSet, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMap);
            var tileMap = (BrivoZo.Liquid.TileMap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMap(sandbox, id));
            tileMap.Constructor(columns, rows, tileSet);
            return tileMap;
        }

        /// <summary>
        /// A path and a parent bind here; a TileMap as the first argument picks the copy overload.
        /// </summary>
        public BrivoZo.Liquid.TileMap NewTileMap(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMap);
            var tileMap = (BrivoZo.Liquid.TileMap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMap(sandbox, id));
            tileMap.Constructor(path);
            return tileMap;
        }

        /// <summary>
        /// The source map is passed by reference; the copy gets its own id and the given parent.
        /// </summary>
        public BrivoZo.Liquid.TileMap NewTileMap(BrivoZo.Liquid.TileMap source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMap);
            var tileMap = (BrivoZo.Liquid.TileMap)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMap(sandbox, id));
            tileMap.Constructor(source);
            return tileMap;
        }

        /// <summary>
        /// Only the map is passed; the four-argument overload adds width and height.
        /// </summary>
        public BrivoZo.Liquid.TileMapSprite NewTileMapSprite(BrivoZo.Liquid.TileMap tileMap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMapSprite);
            var tileMapSprite = (BrivoZo.Liquid.TileMapSprite)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMapSprite(sandbox, id));
            tileMapSprite.Constructor(tileMap);
            return tileMapSprite;
        }

        /// <summary>
        /// For example, NewTileMapSprite(64, 64, map, p) passes a 64 by 64 size with the map.
        /// </summary>
        public BrivoZo.Liquid.TileMapSprite NewTileMapSprite(int width, int height, BrivoZo.Liquid.TileMap tileMap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMapSprite);
            var tileMapSprite = (BrivoZo.Liquid.TileMapSprite)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMapSprite(sandbox, id));
            tileMapSprite.Constructor(width, height, tileMap);
            return tileMapSprite;
        }

        /// <summary>
        /// Only the map is passed; no size is given here.
        /// </summary>
        public BrivoZo.Liquid.TileMapView NewTileMapView(BrivoZo.Liquid.TileMap tileMap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMapView);
            var tileMapView = (BrivoZo.Liquid.TileMapView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMapView(sandbox, id));
            tileMapView.Constructor(tileMap);
            return tileMapView;
        }

        /// <summary>
        /// Width and height come before the map, matching NewTileMapSprite's sized overload.
        /// </summary>
        public BrivoZo.Liquid.TileMapView NewTileMapView(int width, int height, BrivoZo.Liquid.TileMap tileMap, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileMapView);
            var tileMapView = (BrivoZo.Liquid.TileMapView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileMapView(sandbox, id));
            tileMapView.Constructor(width, height, tileMap);
            return tileMapView;
        }

        /// <summary>
        /// Takes only a parent; the parameterless Constructor runs.
        /// </summary>
        public BrivoZo.Liquid.TileSet NewTileSet(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileSet);
            var tileSet = (BrivoZo.Liquid.TileSet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileSet(sandbox, id));
            tileSet.Constructor();
            return tileSet;
        }

        /// <summary>
        /// This overload always passes 0 and 0 for the last two Constructor arguments, so only
        /// callers using the full Constructor directly can set them.
        /// </summary>
        public BrivoZo.Liquid.TileSet NewTileSet(BrivoZo.Liquid.Image image, int tileWidth, int tileHeight, int pixelWidth, int pixelHeight, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileSet);
            var tileSet = (BrivoZo.Liquid.TileSet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileSet(sandbox, id));
            tileSet.Constructor(image, tileWidth, tileHeight, pixelWidth, pixelHeight, 0, 0);
            return tileSet;
        }

        public BrivoZo.Liquid.TileSet NewTileSet(string path, int parentId)
        {
            // A path and a parent bind here; a literal null first argument matches both this and
            // the source overload, so it needs a cast.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileSet);
            var tileSet = (BrivoZo.Liquid.TileSet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileSet(sandbox, id));
            tileSet.Constructor(path);
            return tileSet;
        }

        /// <summary>
        /// The copy gets a fresh id under the given parent, independent of the source's own
        /// registration.
        /// </summary>
        public BrivoZo.Liquid.TileSet NewTileSet(BrivoZo.Liquid.TileSet source, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TileSet);
            var tileSet = (BrivoZo.Liquid.TileSet)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TileSet(sandbox, id));
            tileSet.Constructor(source);
            return tileSet;
        }

        /// <summary>
        /// minWidth is only a lower bound given to the Constructor; the bar's final width is
        /// decided by ToolBar.
        /// </summary>
        public BrivoZo.Liquid.ToolBar NewToolBar(int minWidth, int height, HorizontalAlignment horizontalAlignment, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.ToolBar);
            var toolBar = (BrivoZo.Liquid.ToolBar)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.ToolBar(sandbox, id));
            // minWidth, height and alignment go through in that order.
            toolBar.Constructor(minWidth, height, horizontalAlignment);
            return toolBar;
        }

        /// <summary>
        /// Both Trainer overloads register under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Trainer NewTrainer(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Trainer);
            var trainer = (BrivoZo.Liquid.Trainer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Trainer(sandbox, id));
            // A single string binds here as arguments, under 0.
            trainer.Constructor(arguments);
            return trainer;
        }

        public BrivoZo.Liquid.Trainer NewTrainer(string path, string arguments)
        {
            // Two strings bind here as path then arguments.
            var id = sandbox.ObjectPool.New(0, LiquidClass.Trainer);
            var trainer = (BrivoZo.Liquid.Trainer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Trainer(sandbox, id));
            trainer.Constructor(path, arguments);
            return trainer;
        }

        /// <summary>
        /// The double and uint overloads are chosen at compile time. For example, 1.0 binds to the
        /// double version and 1u binds to the uint version.
        /// </summary>
        public BrivoZo.Liquid.Transition NewTransition(double value, int duration, int parentId)
        {
            // An int argument matches neither type exactly. A non-negative int constant such as 5
            // converts implicitly to uint, and uint wins because it converts to double but not
            // back, so NewTransition(5, 300, p) binds to the uint overload. An int variable or a
            // negative constant has no implicit conversion to uint and binds here.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Transition);
            var transition = (BrivoZo.Liquid.Transition)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Transition(sandbox, id));
            transition.Constructor(value, duration);
            return transition;
        }

        public BrivoZo.Liquid.Transition NewTransition(uint value, int duration, int parentId)
        {
            // Both overloads pass value and duration in the same order.
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Transition);
            var transition = (BrivoZo.Liquid.Transition)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Transition(sandbox, id));
            transition.Constructor(value, duration);
            return transition;
        }

        /// <summary>
        /// Width and height go through under a TreeView entry.
        /// </summary>
        public BrivoZo.Liquid.TreeView NewTreeView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.TreeView);
            var treeView = (BrivoZo.Liquid.TreeView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.TreeView(sandbox, id));
            treeView.Constructor(width, height);
            return treeView;
        }

        /// <summary>
        /// The undo and redo delegates are stored by the manager's Constructor. This method does
        /// not check them for null.
        /// </summary>
        public BrivoZo.Liquid.UndoManager NewUndoManager(BrivoZo.Liquid.UndoDelegate undoDelegate, BrivoZo.Liquid.RedoDelegate redoDelegate, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.UndoManager);
            var undoManager = (BrivoZo.Liquid.UndoManager)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.UndoManager(sandbox, id));
            undoManager.Constructor(undoDelegate, redoDelegate);
            return undoManager;
        }

        /// <summary>
        /// A single string binds here as function; the three-argument overload also passes
        /// parameters.
        /// </summary>
        public BrivoZo.Liquid.Validator NewValidator(string function, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Validator);
            var validator = (BrivoZo.Liquid.Validator)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Validator(sandbox, id));
            validator.Constructor(function);
            return validator;
        }

        /// <summary>
        /// function and parameters are both strings, so the compiler does not check their order.
        /// </summary>
        public BrivoZo.Liquid.Validator NewValidator(string function, string parameters, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Validator);
            var validator = (BrivoZo.Liquid.Validator)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Validator(sandbox, id));
            validator.Constructor(function, parameters);
            return validator;
        }

        /// <summary>
        /// Same pair as NewHorizontalDivider, registered as VerticalDivider.
        /// </summary>
        public BrivoZo.Liquid.VerticalDivider NewVerticalDivider(int length, int thickness, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.VerticalDivider);
            var verticalDivider = (BrivoZo.Liquid.VerticalDivider)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.VerticalDivider(sandbox, id));
            verticalDivider.Constructor(length, thickness);
            return verticalDivider;
        }

        /// <summary>
        /// NewView(w, h, p) passes only the visible size.
        /// </summary>
        public BrivoZo.Liquid.View NewView(int width, int height, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.View);
            var view = (BrivoZo.Liquid.View)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.View(sandbox, id));
            view.Constructor(width, height);
            return view;
        }

        /// <summary>
        /// For example, NewView(400, 300, 1600, 1200, p) passes a 400 by 300 size and a 1600 by
        /// 1200 document size; Form has the same pair of overloads.
        /// </summary>
        public BrivoZo.Liquid.View NewView(int width, int height, int documentWidth, int documentHeight, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.View);
            var view = (BrivoZo.Liquid.View)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.View(sandbox, id));
            view.Constructor(width, height, documentWidth, documentHeight);
            return view;
        }

        /// <summary>
        /// All six values go to the Constructor unchecked, as for NewHSB.
        /// </summary>
        public BrivoZo.Liquid.VSB NewVSB(int width, int height, int top, int bottom, int min, int max, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.VSB);
            var vsb = (BrivoZo.Liquid.VSB)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.VSB(sandbox, id));
            // For example, NewVSB(16, 200, 0, 100, 0, 1000, p) passes top 0 and bottom 100 in the
            // places where NewHSB takes left and right.
            vsb.Constructor(width, height, top, bottom, min, max);
            return vsb;
        }

        /// <summary>
        /// Takes only a parent; the Voice Constructor runs with no arguments.
        /// </summary>
        public BrivoZo.Liquid.Voice NewVoice(int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Voice);
            var voice = (BrivoZo.Liquid.Voice)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Voice(sandbox, id));
            voice.Constructor();
            return voice;
        }

        /// <summary>
        /// The one-path form, like NewProject and NewSolution.
        /// </summary>
        public BrivoZo.Liquid.Warehouse NewWarehouse(string path, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Warehouse);
            var warehouse = (BrivoZo.Liquid.Warehouse)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Warehouse(sandbox, id));
            warehouse.Constructor(path);
            return warehouse;
        }

        /// <summary>
        /// The contents list reference is handed to the Constructor. Whether it is copied is up to
        /// Warehouse.
        /// </summary>
        public BrivoZo.Liquid.Warehouse NewWarehouse(string path, string name, List<string> contents, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Warehouse);
            var warehouse = (BrivoZo.Liquid.Warehouse)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Warehouse(sandbox, id));
            // path, name and contents go through in that order.
            warehouse.Constructor(path, name, contents);
            return warehouse;
        }

        /// <summary>
        /// Same shape as NewProjectExplorer, under a WarehouseExplorer entry.
        /// </summary>
        public BrivoZo.Liquid.WarehouseExplorer NewWarehouseExplorer(int width, int height, string title, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WarehouseExplorer);
            var warehouseExplorer = (BrivoZo.Liquid.WarehouseExplorer)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WarehouseExplorer(sandbox, id));
            warehouseExplorer.Constructor(width, height, title);
            return warehouseExplorer;
        }

        /// <summary>
        /// The parent defaults to 0, so a widget is top level unless a parent is given.
        /// </summary>
        public BrivoZo.Liquid.Widget NewWidget(string path, string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Widget);
            var widget = (BrivoZo.Liquid.Widget)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Widget(sandbox, id));
            // path and arguments go through unchanged; NewWidgetDocument and NewWidgetView take a
            // Widget like this one.
            widget.Constructor(path, arguments);
            return widget;
        }

        /// <summary>
        /// The widget is passed by reference; the document gets its own id under parentId.
        /// </summary>
        public BrivoZo.Liquid.WidgetDocument NewWidgetDocument(BrivoZo.Liquid.Widget widget, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WidgetDocument);
            var widgetDocument = (BrivoZo.Liquid.WidgetDocument)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WidgetDocument(sandbox, id));
            widgetDocument.Constructor(widget);
            return widgetDocument;
        }

        /// <summary>
        /// The parent defaults to 0, so a widget host is top level unless a parent is given.
        /// </summary>
        public BrivoZo.Liquid.WidgetHost NewWidgetHost(string path, string arguments, int parentId = 0)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WidgetHost);
            var widgetHost = (BrivoZo.Liquid.WidgetHost)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WidgetHost(sandbox, id));
            // Same arguments as NewWidget, registered as WidgetHost.
            widgetHost.Constructor(path, arguments);
            return widgetHost;
        }

        /// <summary>
        /// The widget comes after the size; the six-argument overload adds a document size.
        /// </summary>
        public BrivoZo.Liquid.WidgetView NewWidgetView(int width, int height, BrivoZo.Liquid.Widget widget, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WidgetView);
            var widgetView = (BrivoZo.Liquid.WidgetView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WidgetView(sandbox, id));
            widgetView.Constructor(width, height, widget);
            return widgetView;
        }

        /// <summary>
        /// For example, NewWidgetView(200, 100, 800, 600, widget, p) passes the view size, then the
        /// document size, then the widget.
        /// </summary>
        public BrivoZo.Liquid.WidgetView NewWidgetView(int width, int height, int documentWidth, int documentHeight, BrivoZo.Liquid.Widget widget, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WidgetView);
            var widgetView = (BrivoZo.Liquid.WidgetView)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WidgetView(sandbox, id));
            widgetView.Constructor(width, height, documentWidth, documentHeight, widget);
            return widgetView;
        }

        /// <summary>
        /// This overload uses Default for both flag sets. Like the full overload, it always passes
        /// false as the last Constructor argument.
        /// </summary>
        public BrivoZo.Liquid.Window NewWindow(string title, BrivoZo.Liquid.View view, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Window);
            var window = (BrivoZo.Liquid.Window)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Window(sandbox, id));
            window.Constructor(title, view, BrivoZo.Liquid.WindowKitBitFlag.Default, BrivoZo.Liquid.WindowBitFlag.Default, false);
            return window;
        }

        /// <summary>
        /// The caller chooses both flag sets, but the last Constructor argument is still always
        /// false from this factory.
        /// </summary>
        public BrivoZo.Liquid.Window NewWindow(string title, BrivoZo.Liquid.View view, BrivoZo.Liquid.WindowKitBitFlag windowKitFlags, BrivoZo.Liquid.WindowBitFlag windowFlags, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.Window);
            var window = (BrivoZo.Liquid.Window)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Window(sandbox, id));
            window.Constructor(title, view, windowKitFlags, windowFlags, false);
            return window;
        }

        /// <summary>
        /// This overload uses Default window-kit flags.
        /// </summary>
        public BrivoZo.Liquid.WindowKit NewWindowKit(string title, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WindowKit);
            var windowKit = (BrivoZo.Liquid.WindowKit)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WindowKit(sandbox, id));
            // Only the title is chosen by the caller here.
            windowKit.Constructor(title, BrivoZo.Liquid.WindowKitBitFlag.Default);
            return windowKit;
        }

        /// <summary>
        /// The caller's flags replace Default; NewWindow takes the same WindowKitBitFlag type.
        /// </summary>
        public BrivoZo.Liquid.WindowKit NewWindowKit(string title, BrivoZo.Liquid.WindowKitBitFlag windowKitFlags, int parentId)
        {
            var id = sandbox.ObjectPool.New(parentId, LiquidClass.WindowKit);
            var windowKit = (BrivoZo.Liquid.WindowKit)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.WindowKit(sandbox, id));
            windowKit.Constructor(title, windowKitFlags);
            return windowKit;
        }

        /// <summary>
        /// Top-level factory: the workbench is always created under parent 0.
        /// </summary>
        public BrivoZo.Liquid.Workbench NewWorkbench(string arguments)
        {
            var id = sandbox.ObjectPool.New(0, LiquidClass.Workbench);
            var workbench = (BrivoZo.Liquid.Workbench)(sandbox.ObjectPool[id] = new BrivoZo.Liquid.Workbench(sandbox, id));
            // Gets only arguments, under a Workbench pool entry at 0, like NewBench and NewRoot.
            workbench.Constructor(arguments);
            return workbench;
        }
    }
}
