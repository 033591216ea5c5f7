using System;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        /// <summary>
        /// The arguments of a view, window or dialog routine: by position, or "this" for the
        /// object it runs on.
        /// </summary>
        internal class FunctionArguments
        {
            private readonly NativeCall call;

            public FunctionArguments(NativeCall call)
            {
                this.call = call;
            }

            public FunctionArgument this[int i] => new FunctionArgument(call, call.Int(i));
            public FunctionArgument this[string name] => new FunctionArgument(call, call.ThisId);
        }

        /// <summary>
        /// One argument as its stack value, or a routine's result (Sandbox.push).
        /// </summary>
        internal class FunctionArgument
        {
            public readonly object Value;
            private readonly NativeCall call;

            public FunctionArgument(NativeCall call, int value)
            {
                this.call = call;
                Value = value;
            }

            public FunctionArgument(object value)
            {
                Value = value;
            }

            public int getId() => (int)Value;
            public int getInt() => (int)Value;
            public bool getBool() => (int)Value != 0;
            public uint getColor() => (uint)(int)Value;
            public string getString() => call.Sandbox.StringPool[(int)Value];
        }

        /// <summary>
        /// What the running view, window or dialog routine pushed: its result.
        /// </summary>
        internal object pushed;

        private FunctionDelegate viewRoutine(LiquidClass returnClass, Action<FunctionArguments> routine)
        {
            return native(returnClass, call =>
            {
                pushed = null;
                routine(new FunctionArguments(call));
                return pushed;
            });
        }

        private void addMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<FunctionArguments> routine)
        {
            addMethod(liquidClass, name, parameters, returnClass, returnSubclass, viewRoutine(returnClass, routine));
        }

        private void addVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<FunctionArguments> routine)
        {
            addVirtualMethod(liquidClass, name, parameters, returnClass, returnSubclass, viewRoutine(returnClass, routine));
        }
    }

    /// <summary>
    /// The sandbox members the view, window and dialog routines (StandardLibrary.ViewsAndWindows)
    /// reach their objects through: get* finds an object by its id; add* gives the id a routine
    /// hands on.
    /// </summary>
    internal static class SandboxViews
    {
        public static TileMap getMap(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as TileMap;
        public static TextMap getTextMap(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as TextMap;
        public static Text getText(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as Text;
        public static Widget getWidget(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as Widget;
        public static View getView(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as View;
        public static TileMapView getTileMapView(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as TileMapView;
        public static TextMapView getTextMapView(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as TextMapView;
        public static TextField getTextField(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as TextField;
        public static ListView getListView(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as ListView;
        public static TreeView getTreeView(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as TreeView;
        public static WindowKit getWindowKit(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as WindowKit;
        public static Window getWindow(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as Window;
        public static Menu getMenu(this Sandbox sandbox, int id) => sandbox.ObjectPool[id] as Menu;

        /// <summary>
        /// An object the program made with New is in the pool already: its id.
        /// </summary>
        public static int addView(this Sandbox sandbox, Liquid.Object obj) => obj.ThisId;
        public static int addWindow(this Sandbox sandbox, Liquid.Object obj) => obj.ThisId;
        public static int addMenu(this Sandbox sandbox, Liquid.Object obj) => obj.ThisId;

        /// <summary>
        /// An object handed on to the program: a new reference to it.
        /// </summary>
        public static int addMap(this Sandbox sandbox, Liquid.Object obj) => sandbox.ObjectPool.Copy(obj.ThisId);
        public static int addTextMap(this Sandbox sandbox, Liquid.Object obj) => sandbox.ObjectPool.Copy(obj.ThisId);

        /// <summary>
        /// Nests the view in this one, the current view of its program; with none (or another
        /// program's) it stays where New put it, under its process.
        /// </summary>
        public static void childAdd(this View parent, Liquid.Object child)
        {
            if (parent != null && parent.Process == child.Process) parent.Sandbox.ObjectPool.SetParent(child.ThisId, parent.ThisId);
        }

        public static void push(this Sandbox sandbox, object value)
        {
            sandbox.StandardLibrary.pushed = (value as StandardLibrary.FunctionArgument)?.Value ?? value;
        }
    }
}
