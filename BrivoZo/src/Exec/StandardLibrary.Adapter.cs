using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;
using Process = BrivoZo.Liquid.Process;

namespace BrivoZo.Exec
{
    // The handlers the process kits' bodies (StandardLibrary.cs) look up by name with Process.Find.
    public delegate void OnAboutBox(Process p, string line1, string line2, string line3);
    public delegate void OnAddMenu(Process p, int menu);
    public delegate void OnAddToolBarButton(Process p, string key, string unused, string tag, string messageBody);
    public delegate void OnAddToolBarSeparator(Process p);
    public delegate void OnAutoClose(Process p);
    public delegate void OnAutoOpen(Process p);
    public delegate void OnAwait(Process p);
    public delegate void OnBackground(Process p, string color, string unused);
    public delegate void OnBackgroundImage(Process p, int image, int fit);
    public delegate void OnBackgroundShader(Process p, int shader);
    public delegate void OnBorder(Process p, string color, string unused);
    public delegate void OnClearDepth(Process p, float depth);
    public delegate void OnClearKeyboardBuffer(Process p);
    public delegate void OnClearMessageQueue(Process p);
    public delegate void OnCloseWindow(Process p);
    public delegate void OnConstructor(Process p, string path, string arguments);
    public delegate Liquid.Bitmap OnCreateBitmap(Process p, int width, int height, bool snap);
    public delegate void OnExitBox(Process p, string closeCaption);
    public delegate int OnExitCode(Process p);
    public delegate uint OnGetBackground(Process p);
    public delegate uint OnGetBackgroundColor(Process p);
    public delegate Liquid.Image OnGetBackgroundImage(Process p);
    public delegate Liquid.Shader OnGetBackgroundShader(Process p);
    public delegate uint OnGetBorder(Process p);
    public delegate string OnGetCurrentDirectory(Process p);
    public delegate int OnGetFileAssociation(Process p, string extension);
    public delegate int OnGetFileManager(Process p);
    public delegate int OnGetInt(Process p);
    public delegate int OnGetKey(Process p);
    public delegate string OnGetProcessName(Process p);
    public delegate int OnGetScreenHeight(Process p);
    public delegate int OnGetScreenWidth(Process p);
    public delegate int OnGetStandardInput(Process p);
    public delegate int OnGetStandardOutput(Process p);
    public delegate long OnGetStartTime(Process p);
    public delegate long OnGetTime(Process p);
    public delegate bool OnIsClosed(Process p);
    public delegate bool OnIsKeyboardBufferEmpty(Process p);
    public delegate bool OnIsMessageQueueEmpty(Process p);
    public delegate void OnLaunch(Process p, string path);
    public delegate void OnLoadApplet(Process p, string path, string arguments);
    public delegate void OnNativeLaunch(Process p, string path);
    public delegate Message OnNextMessage(Process p);
    public delegate int OnPeekKey(Process p);
    public delegate int OnPipeOpen(Process p, int leftProcess, int rightProcess);
    public delegate string OnReadErrorStream(Process p);
    public delegate void OnResize(Process p, int width, int height);
    public delegate void OnResume(Process p);
    public delegate void OnRun(Process p);
    public delegate int OnShowWindowModal(Process p, int window);
    public delegate void OnShowWindowModeless(Process p, int window);
    public delegate void OnSleep(Process p, int time);
    public delegate void OnStart(Process p);
    public delegate void OnSuspend(Process p);
    public delegate void OnSyncToView(Process p, int view);
    public delegate void OnUpdate(Process p);
    public delegate int OnWaitKey(Process p);
    public delegate void OnWaitTicks(Process p, int key);

    /// <summary>
    /// An error a process kit's body throws; the call raises it on the running process.
    /// </summary>
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public static class Global
    {
        /// <summary>
        /// Evolve steps between two garbage notices (ProcessHeap.Evolve takes one step only).
        /// </summary>
        public const int GarbageNoticeStep = 16;
    }

    /// <summary>
    /// A colour argument as the kits' bodies read it: colours travel as their value.
    /// </summary>
    public class LiquidIntColor
    {
        private readonly uint value;

        public LiquidIntColor(uint value)
        {
            this.value = value;
        }

        public string RawColor => Color.Cast(value);
        public byte Red => Color.GetRed(value);
        public byte Green => Color.GetGreen(value);
        public byte Blue => Color.GetBlue(value);
    }

    // The other colour forms the bodies test for; no colour argument arrives in them.
    public class LiquidStringColor { public string RawColor; }
    public class LiquidRealColor { public string RawColor; }

    /// <summary>
    /// A result object a body makes through ClassPool.New/NewObject (a list it fills, or an object
    /// a handler gives by id).
    /// </summary>
    public class HeapManager
    {
        public readonly Liquid.Object Object;

        public HeapManager(Liquid.Object obj)
        {
            Object = obj;
        }

        /// <summary>
        /// Gives the node the list's next item; its value follows with SetValue.
        /// </summary>
        public void ListAdd(ListNode node)
        {
            node.List = (List)Object;
            node.Index = node.List.Count;
            node.List.Add(0);
        }
    }

    public class ListNode
    {
        public readonly int HeapHandle;
        internal List List;
        internal int Index;

        public ListNode(int heapHandle)
        {
            HeapHandle = heapHandle;
        }

        public void SetValue(string value)
        {
            List.SetItem(Index, List.Sandbox.NewString(List.ThisId, value));
        }
    }

    /// <summary>
    /// What the process kits' bodies read and write on the process, over the native call in hand:
    /// heap slot 2 + i is argument i and slot 2 the result; local i is an object the body makes for
    /// its result, named by the handle ~i until ClassPool.New/NewObject gives it.
    /// </summary>
    public static class ProcessHeap
    {
        private class Frame
        {
            public NativeCall Call;
            public object Result;
            public readonly Dictionary<int, object> Locals = new Dictionary<int, object>();
        }

        [ThreadStatic]
        private static Frame frame;

        /// <summary>
        /// Runs a body on p for the call; its result as the call pushes it. An error the body
        /// throws is raised on the running process.
        /// </summary>
        internal static object Run(NativeCall call, Process p, Action<Process> body)
        {
            Frame outer = frame;
            frame = new Frame { Call = call };
            try
            {
                body(p);
                return frame.Result;
            }
            catch (Exception e) when (e is RuntimeException || e is IOException || e is UnauthorizedAccessException)
            {
                call.Process.RaiseError(e is FileNotFoundException ? ErrorCode.FileNotFound :
                    e is DirectoryNotFoundException ? ErrorCode.DirectoryNotFound : ErrorCode.Denied, e.Message);
                return null;
            }
            finally
            {
                frame = outer;
            }
        }

        public static string HeapGetString(this Process p, int slot) => frame.Call.String(slot - 2);
        public static int HeapGetInt(this Process p, int slot) => frame.Call.Int(slot - 2);
        public static bool HeapGetBool(this Process p, int slot) => frame.Call.Bool(slot - 2);
        public static float HeapGetFloat(this Process p, int slot) => frame.Call.Float(slot - 2);
        public static object HeapGetObject(this Process p, int color) => new LiquidIntColor((uint)color);

        public static void HeapSetInt(this Process p, int slot, object value) => setResult(value);
        public static void HeapSetBool(this Process p, int slot, object value) => setResult(value);
        public static void HeapSetString(this Process p, int slot, object value) => setResult(value);

        // A local's handle stands for the object given to it; a list the body made is handed on as is.
        private static void setResult(object value)
        {
            frame.Result = value is int handle && frame.Locals.TryGetValue(~handle, out object local) ?
                (local is List list ? list.ThisId : local) : value;
        }

        public static int LocalGetInt(this Process p, int local) => ~local;

        public static void HeapLockAcquire(this Process p) => System.Threading.Monitor.Enter(frame);
        public static void HeapLockRelease(this Process p) => System.Threading.Monitor.Exit(frame);

        /// <summary>
        /// The object a handle names: a local of the body, or an object id.
        /// </summary>
        public static HeapManager HeapFind(this Process p, int handle)
        {
            return new HeapManager(frame.Locals.TryGetValue(~handle, out object local) ? (Liquid.Object)local : p.Sandbox.ObjectPool[handle]);
        }

        /// <summary>
        /// The text into a file, in UTF-8 as AppendTextFile writes it.
        /// </summary>
        public static void Write(this System.IO.FileStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        // A built-in class is its own runtime class.
        public static LiquidClass Find(this ClassPool classPool, LiquidClass liquidClass) => liquidClass;

        /// <summary>
        /// Gives the local the object (or colour) value stands for. A message comes off the queue
        /// with the queue's reference, which passes on to the program.
        /// </summary>
        public static void New(this ClassPool classPool, Process p, LiquidClass liquidClass, int local, object value)
        {
            frame.Locals[~local] = value is HeapManager heap ? heap.Object : value is Message message ? message.ThisId : value;
        }

        /// <summary>
        /// A node of the list of strings the local names, made with the list on its first node.
        /// </summary>
        public static ListNode NewObject(this ClassPool classPool, Process p, LiquidClass liquidClass, int local, string name)
        {
            if (!frame.Locals.ContainsKey(~local))
            {
                frame.Locals[~local] = p.Sandbox.ObjectFactory.NewList(LiquidClass.String, p.ThisId);
            }
            return new ListNode(local);
        }

        /// <summary>
        /// One step of the App's or Widget's Evolve, which dispatches every queued message at once:
        /// nothing is left for a next step.
        /// </summary>
        public static bool Evolve(this Process p)
        {
            if (p is App app)
            {
                app.Evolve();
            }
            else
            {
                ((Widget)p).Evolve();
            }
            return false;
        }

        // Objects are noticed as garbage when they are freed (ObjectPool.Free queues them).
        public static void UpdateGarbageNotice(this Process p)
        {
        }

        /// <summary>
        /// Sweeps the freed objects; one run takes them all.
        /// </summary>
        public static bool HeapGarbageCollector(this Process p)
        {
            p.Sandbox.GarbageCollector.Run();
            return false;
        }

        /// <summary>
        /// The process's own method for a handler name; null where the class has none.
        /// </summary>
        public static Delegate Find(this Process p, string name) => handlers.TryGetValue(name, out Delegate handler) ? handler : null;

        private static T get<T>(Process p, int id) where T : Liquid.Object => p.Sandbox.ObjectPool[id] as T;

        private static View view(Process p) => p is WidgetKit widgetKit ? widgetKit.View : ((AppletKit)p).View;

        /// <summary>
        /// "rgb(r, g, b)" as the kits' bodies write a colour, or a colour's "#RRGGBBAA".
        /// </summary>
        private static uint color(string text)
        {
            if (!text.StartsWith("rgb("))
            {
                return Color.Cast(text);
            }
            string[] rgb = text.Substring(4, text.Length - 5).Split(',');
            return Color.Cast(byte.Parse(rgb[0]), byte.Parse(rgb[1]), byte.Parse(rgb[2]), 1f);
        }

        private static readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>
        {
            // Process
            ["OnConstructor"] = (OnConstructor)((p, path, arguments) => p.Constructor(path, arguments)),
            ["OnAutoOpen"] = (OnAutoOpen)(p => p.Open()),
            ["OnAutoClose"] = (OnAutoClose)(p => p.Close()),
            ["OnExitCode"] = (OnExitCode)(p => p.ExitCode),
            ["OnGetFileAssociation"] = (OnGetFileAssociation)((p, extension) => p.Sandbox.Root.GetFileAssociation(extension)?.ThisId ?? 0),
            ["OnGetFileManager"] = (OnGetFileManager)(p => p.FileManager.ThisId),
            ["OnGetProcessDirectory"] = (OnGetCurrentDirectory)(p => p.HomeDirectory),
            ["OnGetProcessName"] = (OnGetProcessName)(p => p.Name),
            ["OnGetStartTime"] = (OnGetStartTime)(p => p.StartTime),
            ["OnGetTime"] = (OnGetTime)(p => p.Clock),
            ["OnLaunch"] = (OnLaunch)((p, path) => p.Sandbox.Root.Launch(path, "")),
            ["OnNativeLaunch"] = (OnNativeLaunch)((p, path) => p.Sandbox.Root.NativeLaunch(path, "")),
            ["OnStart"] = (OnStart)(p => p.Sandbox.Root.OpenShell()),
            ["OnPipeOpen"] = (OnPipeOpen)((p, left, right) => p.PipeTogether(get<Process>(p, left), get<Process>(p, right)).ThisId),
            ["OnReadErrorStream"] = (OnReadErrorStream)(p => p.ReadErrorStream()),
            ["OnResume"] = (OnResume)(p => p.Resume()),
            ["OnRun"] = (OnRun)(p => p.Run()),
            ["OnSleep"] = (OnSleep)((p, time) => p.Sleep(time)),
            ["OnSuspend"] = (OnSuspend)(p => p.Suspend()),
            ["OnGetStandardInput"] = (OnGetStandardInput)(p => p.StandardInput.ThisId),
            ["OnGetStandardOutput"] = (OnGetStandardOutput)(p => p.StandardOutput.ThisId),
            ["OnUpdate"] = (OnUpdate)(p => p.Update()),

            // WidgetKit, AppletKit
            ["OnAddMenu"] = (OnAddMenu)((p, menu) => { if (p is AppKit appKit) appKit.AddMenu(get<Menu>(p, menu)); else ((WidgetKit)p).AddMenu(get<Menu>(p, menu)); }),
            ["OnAddToolBarButton"] = (OnAddToolBarButton)((p, key, unused, tag, messageBody) => ((WidgetKit)p).AddToolBarButton(key, tag, messageBody)),
            ["OnAddToolBarSeparator"] = (OnAddToolBarSeparator)(p => ((WidgetKit)p).AddToolBarSeparator()),
            ["OnBackground"] = (OnBackground)((p, text, unused) =>
            {
                if (p is AppKit appKit) appKit.Background(color(text));
                else if (p is AppletKit appletKit) appletKit.Background(color(text));
                else ((WidgetKit)p).Background(color(text));
            }),
            ["OnGetBackground"] = (OnGetBackground)(p => p is WidgetKit widgetKit ? widgetKit.GetBackground() : ((AppletKit)p).GetBackground()),
            ["OnGetDocumentHeight"] = (OnGetInt)(p => view(p).DocumentHeight),
            ["OnGetDocumentWidth"] = (OnGetInt)(p => view(p).DocumentWidth),
            ["OnGetViewHeight"] = (OnGetInt)(p => view(p).ViewHeight),
            ["OnGetViewWidth"] = (OnGetInt)(p => view(p).ViewWidth),
            ["OnGetWindowHeight"] = (OnGetInt)(p => p is WidgetKit widgetKit ? widgetKit.GetWindowHeight() : ((AppletKit)p).Window.WindowHeight),
            ["OnGetWindowWidth"] = (OnGetInt)(p => p is WidgetKit widgetKit ? widgetKit.GetWindowWidth() : ((AppletKit)p).Window.WindowWidth),
            ["OnResizeWidget"] = (OnResize)((p, width, height) => ((WidgetKit)p).ResizeWidget(width, height)),
            ["OnResizeWindow"] = (OnResize)((p, width, height) => { if (p is WidgetKit widgetKit) widgetKit.ResizeWindow(width, height); else ((AppletKit)p).ResizeWindow(width, height); }),
            ["OnSetWindowMaxSize"] = (OnResize)((p, width, height) => { if (p is WidgetKit widgetKit) widgetKit.SetWindowMaxSize(width, height); else ((AppletKit)p).SetWindowMaxSize(width, height); }),
            ["OnSetWindowMinSize"] = (OnResize)((p, width, height) => { if (p is WidgetKit widgetKit) widgetKit.SetWindowMinSize(width, height); else ((AppletKit)p).SetWindowMinSize(width, height); }),
            ["OnSyncToView"] = (OnSyncToView)((p, view) => ((WidgetKit)p).SyncToView(get<View>(p, view))),
            ["OnCloseWindow"] = (OnCloseWindow)(p => p.Close()),
            ["OnIsClosed"] = (OnIsClosed)(p => p is AppKit appKit ? appKit.Screen.IsClosed : ((AppletKit)p).Window.IsClosed),
            ["OnLoadApplet"] = (OnLoadApplet)((p, path, arguments) => { if (p is AppKit appKit) appKit.LoadApplet(path, arguments); else ((AppletKit)p).LoadApplet(path, arguments); }),

            // AppKit
            ["OnAboutBox"] = (OnAboutBox)((p, line1, line2, line3) => ((AppKit)p).AboutBox(line1, line2, line3)),
            ["OnBackgroundImage"] = (OnBackgroundImage)((p, image, fit) => ((AppKit)p).Background(get<Liquid.Image>(p, image), (Fit)fit)),
            ["OnBackgroundShader"] = (OnBackgroundShader)((p, shader) => ((AppKit)p).Background(get<Liquid.Shader>(p, shader))),
            ["OnBorder"] = (OnBorder)((p, text, unused) => ((AppKit)p).Border(color(text))),
            ["OnClearDepth"] = (OnClearDepth)((p, depth) => ((AppKit)p).ClearDepth(depth)),
            ["OnExitBox"] = (OnExitBox)((p, closeCaption) => ((AppKit)p).ExitBox(closeCaption)),
            ["OnGetBackgroundColor"] = (OnGetBackgroundColor)(p => ((AppKit)p).Screen.BackgroundColor),
            ["OnGetBackgroundImage"] = (OnGetBackgroundImage)(p => ((AppKit)p).Screen.GetBackgroundImage()),
            ["OnGetBackgroundShader"] = (OnGetBackgroundShader)(p => ((AppKit)p).Screen.GetBackgroundShader()),
            ["OnGetBorder"] = (OnGetBorder)(p => ((AppKit)p).Screen.BorderColor),
            ["OnGetScreenHeight"] = (OnGetScreenHeight)(p => ((AppKit)p).Screen.Height),
            ["OnGetScreenWidth"] = (OnGetScreenWidth)(p => ((AppKit)p).Screen.Width),
            ["OnResizeScreen"] = (OnResize)((p, width, height) => ((AppKit)p).ResizeScreen(width, height)),

            // App, Widget
            ["OnClearMessageQueue"] = (OnClearMessageQueue)(p => { if (p is App app) app.ClearMessageQueue(); else ((Widget)p).ClearMessageQueue(); }),
            ["OnDequeueMessage"] = (OnNextMessage)(p => p is App app ? app.DequeueMessage() : ((Widget)p).DequeueMessage()),
            ["OnPeekMessage"] = (OnNextMessage)(p => p is App app ? app.PeekMessage() : ((Widget)p).PeekMessage()),
            ["OnWaitMessage"] = (OnNextMessage)(p => p is App app ? app.WaitMessage() : ((Widget)p).WaitMessage()),
            ["OnIsMessageQueueEmpty"] = (OnIsMessageQueueEmpty)(p => p is App app ? app.IsMessageQueueEmpty() : ((Widget)p).IsMessageQueueEmpty()),
            ["OnShowWindowModal"] = (OnShowWindowModal)((p, window) => ((App)p).ShowModal(get<Window>(p, window))),
            ["OnShowWindowModeless"] = (OnShowWindowModeless)((p, window) => ((App)p).ShowModeless(get<Window>(p, window))),

            // RetroApp: a bitmap of no size is the screen's
            ["OnClearKeyboardBuffer"] = (OnClearKeyboardBuffer)(p => ((RetroApp)p).ClearKeyboardBuffer()),
            ["OnCreateBitmap"] = (OnCreateBitmap)((p, width, height, snap) => width == 0 ? ((RetroApp)p).CreateBitmap() : ((RetroApp)p).CreateBitmap(width, height, snap)),
            ["OnGetKey"] = (OnGetKey)(p => ((RetroApp)p).GetKey()),
            ["OnIsKeyboardBufferEmpty"] = (OnIsKeyboardBufferEmpty)(p => ((RetroApp)p).IsKeyboardBufferEmpty),
            ["OnPeekKey"] = (OnPeekKey)(p => ((RetroApp)p).PeekKey()),
            ["OnWaitKey"] = (OnWaitKey)(p => ((RetroApp)p).WaitKey()),
            ["OnWaitTicks"] = (OnWaitTicks)((p, key) => ((RetroApp)p).WaitKey(key)),
        };
    }

    public partial class StandardLibrary
    {
        // Registrations whose bodies run on the process (the object in a0, or the running process
        // for a function) through ProcessHeap.
        private void addMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<Process> body)
        {
            addMethod(liquidClass, name, parameters, returnClass, returnSubclass, heap(returnClass, body, false));
        }

        private void addVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<Process> body)
        {
            addVirtualMethod(liquidClass, name, parameters, returnClass, returnSubclass, heap(returnClass, body, false));
        }

        private void addFunction(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, Action<Process> body)
        {
            addFunction(liquidClass, name, parameters, returnClass, returnSubclass, heap(returnClass, body, true));
        }

        private static FunctionDelegate heap(LiquidClass returnClass, Action<Process> body, bool isFunction)
        {
            return native(returnClass, call =>
            {
                object result = ProcessHeap.Run(call, isFunction ? call.Process : call.This as Process ?? call.Process, body);
                // a list is made on its first item: a body that found none hands on only its handle
                return returnClass == LiquidClass.List && result is int handle && handle < 0 ?
                    call.Sandbox.ObjectFactory.NewList(LiquidClass.String, call.Process.ThisId).ThisId : result;
            });
        }
    }
}
