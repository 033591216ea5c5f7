/*
 * Wires the scripting runtime's process, window and app classes to host code. Each bind method
 * looks up a class in the sandbox class pool, sets its base class with Extends, and registers
 * native members as lambdas that receive the running Process. Arguments are read from heap slots
 * 2, 3 and 4, and a result is written back to slot 2, replacing the first argument. Objects handed
 * back to scripts are built under the id found in local 0. Most members only fetch a host callback
 * by name through p.Find and do nothing when none is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bitmap = BrivoZo.Liquid.Bitmap;
using DirectoryProxy = System.IO.Directory;
using FileProxy = System.IO.File;
using Image = BrivoZo.Liquid.Image;
using IntColor = System.UInt32;
using MessageProxy = BrivoZo.Liquid.Message;
using Process = BrivoZo.Liquid.Process;
using Shader = BrivoZo.Liquid.Shader;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {

        /*
         * Process
         */

        private void bindProcess()
        {
            // The class is looked up by name rather than created here, so it must already exist in
            // the pool. Extends then gives it Object as its base, and the members added below are
            // layered on top.
            LiquidClass liquidClass = sandbox.ClassPool.Find("Process");

            sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);

            // The two string arguments sit in slots 2 and 3. Slot 2 reaches the host as the path
            // and slot 3 as the argument string. Without an OnConstructor callback, constructing
            // the object runs nothing beyond the lookup.
            addMethod(liquidClass, "Constructor", "(string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                String arguments = p.HeapGetString(3);
                String path = p.HeapGetString(2);
                OnConstructor fun = (OnConstructor)p.Find("OnConstructor");
                if (fun != null)
                {
                    fun(p, path, arguments);
                }
            });
            // Auto-Open and Auto-Close are registered through addVirtualMethod rather than
            // addMethod. Their bodies only forward to the host callbacks of the same name.
            addVirtualMethod(liquidClass, "Auto-Open", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAutoOpen fun = (OnAutoOpen)p.Find("OnAutoOpen");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addVirtualMethod(liquidClass, "Auto-Close", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAutoClose fun = (OnAutoClose)p.Find("OnAutoClose");
                if (fun != null)
                {
                    fun(p);
                }
            });

            // Slot 2 is the file path and slot 3 the text, so a script call AppendTextFile(path,
            // text) appends text to path.
            addMethod(liquidClass, "AppendTextFile", "(string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                string text = p.HeapGetString(3);
                string path = p.HeapGetString(2);
                // File.AppendAllText creates the file when it does not exist and otherwise appends
                // at its end, encoding the text as UTF-8.
                FileProxy.AppendAllText(path, text, Encoding.UTF8);
            });

            // Await, like many members below, is a pure forwarder. Whatever blocking or waiting
            // happens is decided by the host's OnAwait callback, not here.
            addMethod(liquidClass, "Await", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAwait fun = (OnAwait)p.Find("OnAwait");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "ErrorOut", "(string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                String message = p.HeapGetString(2);

                // ErrorOut on the process receives the script's message unchanged. Unlike
                // RaiseError further down, no error code is attached.
                p.ErrorOut(message);
            });

            // The returned int replaces slot 2. When no OnExitCode handler is registered the slot
            // is not written, so the script reads whatever slot 2 already held; the same holds for
            // every getter here that is guarded by a null check.
            addMethod(liquidClass, "ExitCode", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnExitCode fun = (OnExitCode)p.Find("OnExitCode");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetCommandLine", "()", LiquidClass.CommandLine, LiquidClass.None, (Process p) =>
            {
                // The member is declared to return the CommandLine class, yet the body stores the
                // process's CommandLine value with HeapSetString.
                p.HeapSetString(2, p.CommandLine);
            });

            addMethod(liquidClass, "GetCurrentDirectory", "()", LiquidClass.String, LiquidClass.None, (Process p) =>
            {
                // Environment.CurrentDirectory is the working directory of the whole host process,
                // not of this script process, so every script in the sandbox sees the same value.
                p.HeapSetString(2, Environment.CurrentDirectory);
            });

            // The fifth argument is LiquidClass.String for this List-returning member, while
            // members that return a single value pass None there.
            addMethod(liquidClass, "GetDirectoryList", "(string)", LiquidClass.List, LiquidClass.String, (Process p) =>
            {
                LiquidClass liquidList = p.ClassPool.Find(LiquidClass.List);
                string path = p.HeapGetString(2);
                // Directory.GetDirectories throws when the path does not exist; unlike GetFileList
                // there is no existence check first, so the .NET exception surfaces instead of a
                // RuntimeException.
                var directories = DirectoryProxy.GetDirectories(path);
                int i = 0;
                // Local 0 holds the id that the new list is known by. The same id ties every node
                // to the list and is finally handed back to the script.
                int id = p.LocalGetInt(0);
                foreach (var directory in directories)
                {
                    // Each entry gets its own ListNode created against the list id and named with
                    // its index. For a directory holding a and b, two nodes are made, for i = 0
                    // and i = 1.
                    var node = (ListNode)p.ClassPool.NewObject(p, liquidList, id, $"ListNode[{i})]");
                    var heap = p.HeapFind(node.HeapHandle);
                    // The node is appended to the heap reached through its own HeapHandle before
                    // its value is set, so entries keep the order GetDirectories returned them in.
                    heap.ListAdd(node);
                    node.SetValue(directory);
                    i++;
                }
                // The list id is returned even when there are no entries, so an empty directory
                // yields an empty list rather than a failure.
                p.HeapSetInt(2, id);
            });

            addMethod(liquidClass, "GetFileAssociation", "(string)", LiquidClass.FileAssociation, LiquidClass.None, (Process p) =>
            {
                OnGetFileAssociation fun = (OnGetFileAssociation)p.Find("OnGetFileAssociation");
                if (fun != null)
                {
                    string extension = p.HeapGetString(2);
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.FileAssociation);
                    int id = p.LocalGetInt(0);
                    // The host callback returns a heap handle. HeapFind turns it into a
                    // HeapManager, and ClassPool.New wraps that heap as a FileAssociation object
                    // under the id from local 0.
                    HeapManager heap = p.HeapFind(fun(p, extension));
                    p.ClassPool.New(p, resultClass, id, heap);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetFileList", "(string)", LiquidClass.List, LiquidClass.String, (Process p) =>
            {
                string path = p.HeapGetString(2);
                // The existence check turns a missing directory into a RuntimeException that names
                // the path, before any list object is created.
                if (!DirectoryProxy.Exists(path))
                {
                    throw new RuntimeException("Can't find directory: " + path);
                }

                LiquidClass resultClass = p.ClassPool.Find(LiquidClass.List);
                int id = p.LocalGetInt(0);
                Console.WriteLine("GetFileList = #" + id);
                // Directory.GetFiles lists only files, not subdirectories. Each entry is the path
                // as combined with the argument, so a relative argument gives relative entries.
                var files = DirectoryProxy.GetFiles(path);
                int i = 0;
                foreach (var file in files)
                {
                    // Node creation matches GetDirectoryList: one ListNode per file, bound to the
                    // list id, appended in enumeration order and then given the path string.
                    var node = (ListNode)p.ClassPool.NewObject(p, resultClass, id, $"ListNode[{i})]");
                    var heap = p.HeapFind(node.HeapHandle);
                    heap.ListAdd(node);
                    node.SetValue(file);
                    i++;
                }
                p.HeapSetInt(2, id);
            });

            addMethod(liquidClass, "GetFileManager", "()", LiquidClass.FileManager, LiquidClass.None, (Process p) =>
            {
                OnGetFileManager fun = (OnGetFileManager)p.Find("OnGetFileManager");
                if (fun != null)
                {
                    // This member finds its result class by the literal "FileManager", whereas
                    // GetFileAssociation uses the LiquidClass constant.
                    LiquidClass resultClass = p.ClassPool.Find("FileManager");
                    int id = p.LocalGetInt(0);
                    // The callback returns a heap handle, which is resolved and wrapped exactly as
                    // in GetFileAssociation.
                    HeapManager heap = p.HeapFind(fun(p));
                    p.ClassPool.New(p, resultClass, id, heap);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetHomeDirectory", "()", LiquidClass.String, LiquidClass.None, (Process p) =>
            {
                // The callback is looked up under the key OnGetProcessDirectory and cast to
                // OnGetCurrentDirectory. The lookup key, not the member's name, decides which host
                // callback answers.
                OnGetCurrentDirectory fun = (OnGetCurrentDirectory)p.Find("OnGetProcessDirectory");
                if (fun != null)
                {
                    p.HeapSetString(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetProcessName", "()", LiquidClass.String, LiquidClass.None, (Process p) =>
            {
                OnGetProcessName fun = (OnGetProcessName)p.Find("OnGetProcessName");
                if (fun != null)
                {
                    p.HeapSetString(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetStartTime", "()", LiquidClass.Long, LiquidClass.None, (Process p) =>
            {
                OnGetStartTime fun = (OnGetStartTime)p.Find("OnGetStartTime");
                if (fun != null)
                {
                    // GetStartTime and GetTime are declared with the Long class but store the
                    // callback result through HeapSetInt.
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetTime", "()", LiquidClass.Long, LiquidClass.None, (Process p) =>
            {
                OnGetTime fun = (OnGetTime)p.Find("OnGetTime");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "HasErrors", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                // HasErrors reports the process's own error flag directly, without any host
                // callback.
                p.HeapSetBool(2, p.HasErrors);
            });

            addMethod(liquidClass, "IsDone", "(Process)", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                int processId = p.HeapGetInt(2);
                // Slot 2 holds an id into the sandbox object pool. The cast throws
                // InvalidCastException when that id names an object that is not a Process.
                Process process = (Process)sandbox.ObjectPool[processId];
                // The boolean replaces the process id in slot 2, so the argument cannot be read
                // after the call.
                p.HeapSetBool(2, process.IsFinished);
            });

            addMethod(liquidClass, "Launch", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnLaunch fun = (OnLaunch)p.Find("OnLaunch");
                if (fun != null)
                {
                    // The parameterless overload launches with the process's own Arguments, while
                    // the string overload below passes slot 2 instead. Both use the same OnLaunch
                    // callback.
                    fun(p, p.Arguments);
                }
            });

            addMethod(liquidClass, "Launch", "(string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                String path = p.HeapGetString(2);
                OnLaunch fun = (OnLaunch)p.Find("OnLaunch");
                if (fun != null)
                {
                    fun(p, path);
                }
            });

            addMethod(liquidClass, "NativeLaunch", "(string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnNativeLaunch fun = (OnNativeLaunch)p.Find("OnNativeLaunch");
                if (fun != null)
                {
                    // NativeLaunch has its own callback key, so the host can handle native
                    // launches separately from Launch.
                    fun(p, p.HeapGetString(2));
                }
            });

            addMethod(liquidClass, "OpenBasicInterpreter", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // This member only reports an error through ErrorOut and starts nothing.
                p.ErrorOut("OpenBasic is deprecated. Use football instead!");
            });

            addMethod(liquidClass, "OpenShell", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // OpenShell is served by the host's OnStart callback, not by a callback named
                // after the member.
                OnStart fun = (OnStart)p.Find("OnStart");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "PipeTogether", "(Process,Process)", LiquidClass.Pipe, LiquidClass.None, (Process p) =>
            {
                OnPipeOpen fun = (OnPipeOpen)p.Find("OnPipeOpen");
                if (fun != null)
                {
                    // Both Process ids are read before the call, from slots 2 and 3. The
                    // callback's int result then overwrites slot 2.
                    p.HeapSetInt(2, fun(p, p.HeapGetInt(2), p.HeapGetInt(3)));
                }
            });

            addMethod(liquidClass, "RaiseError", "(string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                String message = p.HeapGetString(2);

                // RaiseError always tags the message with ErrorCode.InternalError, whatever the
                // script passes.
                p.RaiseError(ErrorCode.InternalError, message);
            });

            addMethod(liquidClass, "ReadErrorStream", "()", LiquidClass.String, LiquidClass.None, (Process p) =>
            {
                OnReadErrorStream fun = (OnReadErrorStream)p.Find("OnReadErrorStream");
                if (fun != null)
                {
                    p.HeapSetString(2, fun(p));
                }
            });

            addMethod(liquidClass, "ReadTextFile", "(string)", LiquidClass.String, LiquidClass.None, (Process p) =>
            {
                string path = p.HeapGetString(2);
                // File.ReadAllText reads the whole file at once and detects the encoding from a
                // byte-order mark. The text replaces the path in slot 2.
                p.HeapSetString(2, FileProxy.ReadAllText(path));
            });

            addMethod(liquidClass, "Resume", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnResume fun = (OnResume)p.Find("OnResume");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "Run", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnRun fun = (OnRun)p.Find("OnRun");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "SetCurrentDirectory", "(string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                string path = p.HeapGetString(2);
                // Setting Environment.CurrentDirectory changes the host process's working
                // directory for all scripts. It throws when the directory does not exist.
                Environment.CurrentDirectory = path;
            });

            addMethod(liquidClass, "Sleep", "(int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                int time = p.HeapGetInt(2);
                // Zero or negative durations skip the callback lookup entirely, so Sleep(0) and
                // Sleep(-5) return at once.
                if (time > 0)
                {
                    OnSleep fun = (OnSleep)p.Find("OnSleep");
                    // The null-conditional call makes a missing OnSleep handler a no-op, the same
                    // as the explicit null checks elsewhere.
                    fun?.Invoke(p, time);
                }
            });

            addMethod(liquidClass, "Stop", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Stop, Tick and Tock act on the process itself rather than through a host
                // callback.
                p.Stop();
            });

            addMethod(liquidClass, "Suspend", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnSuspend fun = (OnSuspend)p.Find("OnSuspend");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "StandardInput", "()", LiquidClass.Pipe, LiquidClass.None, (Process p) =>
            {
                OnGetStandardInput fun = (OnGetStandardInput)p.Find("OnGetStandardInput");
                if (fun != null)
                {
                    LiquidClass resultClass = p.ClassPool.Find("Pipe");
                    int id = p.LocalGetInt(0);
                    // The handle from OnGetStandardInput is resolved with HeapFind and wrapped as
                    // a Pipe object under the id from local 0, which is then returned in slot 2.
                    HeapManager heap = p.HeapFind(fun(p));
                    p.ClassPool.New(p, resultClass, id, heap);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "StandardOutput", "()", LiquidClass.Pipe, LiquidClass.None, (Process p) =>
            {
                OnGetStandardOutput fun = (OnGetStandardOutput)p.Find("OnGetStandardOutput");
                if (fun != null)
                {
                    // StandardOutput mirrors StandardInput and differs only in the callback key.
                    LiquidClass resultClass = p.ClassPool.Find("Pipe");
                    int id = p.LocalGetInt(0);
                    HeapManager heap = p.HeapFind(fun(p));
                    p.ClassPool.New(p, resultClass, id, heap);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "Tick", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                p.Tick();
            });

            addMethod(liquidClass, "Tock", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                // Tock is always called with the fixed argument 10, and its boolean result becomes
                // the return value.
                p.HeapSetBool(2, p.Tock(10));
            });

            addMethod(liquidClass, "Update", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnUpdate fun = (OnUpdate)p.Find("OnUpdate");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "WriteTextFile", "(string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Slot 3 is the text and slot 2 the path, the same argument layout as
                // AppendTextFile.
                string text = p.HeapGetString(3);
                string path = p.HeapGetString(2);
                // FileMode.Create makes a new file or truncates an existing one, so earlier
                // contents are replaced. The using block disposes the stream even when an
                // exception is thrown.
                using (var fs = FileProxy.Open(path, FileMode.Create, FileAccess.Write))
                {
                    // A stream whose handle is zero is turned into a RuntimeException that names
                    // the path.
                    if (fs.Handle == IntPtr.Zero)
                    {
                        throw new RuntimeException("Can't create file: " + path);
                    }

                    fs.Write(text);
                    // Close runs before the using block ends; the Dispose that follows then has
                    // nothing left to release.
                    fs.Close();
                }
            });
        }



        /*
         * ProcessInfo
         */

        private void bindProcessInfo()
        {
            // ProcessInfo is based on ObjectInfo rather than Object, and it receives only one
            // member.
            LiquidClass liquidClass = sandbox.ClassPool.Find("ProcessInfo");

            sandbox.ClassPool.Extends(liquidClass, LiquidClass.ObjectInfo);

            // GetProcessList is the only member in this file registered through addFunction. Its
            // fifth argument is ProcessInfo even though the list holds process names.
            addFunction(liquidClass, "GetProcessList", "()", LiquidClass.List, LiquidClass.ProcessInfo, (Process p) =>
            {
                LiquidClass resultClass = p.ClassPool.Find(LiquidClass.List);

                List<string> list = new List<string>();
                // Names are first copied into a local list, skipping null slots in
                // sandbox.Processes, so the nodes are built from this copy rather than from the
                // live collection.
                foreach (var item in sandbox.Processes)
                {
                    if (item != null)
                    {
                        list.Add(item.Name);
                    }
                }

                // As with the other list builders, local 0 supplies the id used both to attach
                // nodes and as the returned value. An empty process table gives an empty list.
                int id = p.LocalGetInt(0);
                for (int i = 0; i < list.Count; i++)
                {
                    // String.Format produces the same node name pattern as the interpolated
                    // strings in GetDirectoryList and GetFileList.
                    ListNode node = (ListNode)p.ClassPool.NewObject(p, resultClass, id, String.Format("ListNode[{0})]", i));
                    HeapManager heap = p.HeapFind(node.HeapHandle);
                    heap.ListAdd(node);
                    node.SetValue(list[i]);
                }

                p.HeapSetInt(2, id);
            });
        }



        /*
         * BackgroundProcess
         */

        private void bindBackgroundProcess()
        {
            // BackgroundProcess adds no members of its own; everything it offers comes from
            // Process through Extends.
            LiquidClass liquidClass = sandbox.ClassPool.Find("BackgroundProcess");

            sandbox.ClassPool.Extends(liquidClass, LiquidClass.Process);
        }



        /*
         * WidgetKit
         */

        private void bindWidgetKit()
        {
            // WidgetKit builds on Process and adds menu, toolbar, colour and sizing members, all
            // forwarded to host callbacks.
            LiquidClass liquidClass = sandbox.ClassPool.Find("WidgetKit");

            sandbox.ClassPool.Extends(liquidClass, LiquidClass.Process);

            addMethod(liquidClass, "AddMenu", "(Menu)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAddMenu fun = (OnAddMenu)p.Find("OnAddMenu");
                if (fun != null)
                {
                    // The Menu argument is passed to the host as an int handle read from slot 2,
                    // not as a resolved object.
                    int menu = p.HeapGetInt(2);
                    fun(p, menu);
                }
            });

            addMethod(liquidClass, "AddToolBarButton", "(string,string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAddToolBarButton fun = (OnAddToolBarButton)p.Find("OnAddToolBarButton");
                if (fun != null)
                {
                    string key = p.HeapGetString(2);
                    string tag = p.HeapGetString(3);
                    string messageBody = p.HeapGetString(4);
                    // Three script strings from slots 2 to 4 are forwarded, with a fixed empty
                    // string placed in the callback's second position between key and tag.
                    fun(p, key, "", tag, messageBody);
                }
            });

            addMethod(liquidClass, "AddToolBarSeparator", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAddToolBarSeparator fun = (OnAddToolBarSeparator)p.Find("OnAddToolBarSeparator");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "Background", "(color)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnBackground fun = (OnBackground)p.Find("OnBackground");
                if (fun != null)
                {
                    // Slot 2 holds the index of the colour object, which is then fetched from the
                    // heap with that index.
                    int n = p.HeapGetInt(2);
                    // The heap lock is held only while the object is fetched; the type tests and
                    // the callback run after it is released.
                    p.HeapLockAcquire();
                    Object obj = p.HeapGetObject(n);
                    p.HeapLockRelease();

                    // The comparison uses exact runtime types, so a subclass of either colour type
                    // matches neither branch. Any other type falls through and the callback is
                    // never called.
                    if (obj.GetType() == typeof(LiquidIntColor))
                    {
                        LiquidIntColor color = (LiquidIntColor)obj;
                        // Both integer and real colours pass their RawColor to the same
                        // OnBackground callback, unlike AppKit's Background, which builds a
                        // string.
                        fun(p, color.RawColor, "");
                    }
                    else if (obj.GetType() == typeof(LiquidRealColor))
                    {
                        LiquidRealColor color = (LiquidRealColor)obj;
                        fun(p, color.RawColor, "");
                    }
                }
            });

            addMethod(liquidClass, "GetBackground", "()", LiquidClass.Color, LiquidClass.None, (Process p) =>
            {
                OnGetBackground fun = (OnGetBackground)p.Find("OnGetBackground");
                if (fun != null)
                {
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Color);
                    // The host returns a raw IntColor, which ClassPool.New wraps as a Color object
                    // under the id from local 0.
                    IntColor color = fun(p);
                    int id = p.LocalGetInt(0);
                    p.ClassPool.New(p, resultClass, id, color);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetDocumentHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                // The document, view and window getters all share the OnGetInt delegate type; only
                // the lookup key tells them apart.
                OnGetInt fun = (OnGetInt)p.Find("OnGetDocumentHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetDocumentWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetDocumentWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });


            addMethod(liquidClass, "GetViewHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetViewHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetViewWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetViewWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetWindowHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetWindowHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetWindowWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetWindowWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "ResizeWidget", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // ResizeWidget and ResizeWindow share the OnResize delegate type but use separate
                // keys, so the host can size the widget and its window independently.
                OnResize fun = (OnResize)p.Find("OnResizeWidget");
                if (fun != null)
                {
                    // Width comes from slot 2 and height from slot 3 and reach the host unchanged;
                    // no range checks are made here.
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "ResizeWindow", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnResize fun = (OnResize)p.Find("OnResizeWindow");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "SetWindowMaxSize", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // The max and min size setters use separate keys on the same OnResize delegate
                // type.
                OnResize fun = (OnResize)p.Find("OnSetWindowMaxSize");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "SetWindowMinSize", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnResize fun = (OnResize)p.Find("OnSetWindowMinSize");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "SyncToView", "(View)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnSyncToView fun = (OnSyncToView)p.Find("OnSyncToView");
                if (fun != null)
                {
                    // The View argument is forwarded as its int handle from slot 2.
                    int view = p.HeapGetInt(2);
                    fun(p, view);
                }
            });

            addMethod(liquidClass, "UnlimitedMaxSize", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // This reuses the OnSetWindowMaxSize callback and passes int.MaxValue, 2147483647,
                // for both width and height instead of taking arguments.
                OnResize fun = (OnResize)p.Find("OnSetWindowMaxSize");
                if (fun != null)
                {
                    int w = int.MaxValue;
                    int h = int.MaxValue;
                    fun(p, w, h);
                }
            });

        }



        /*
         * Widget
         */

        private void bindWidget()
        {
            LiquidClass liquidClass = sandbox.ClassPool.Find("Widget");

            // Widget is based on WidgetKit, so it has the sizing and toolbar members above plus
            // the message queue and evolution members below.
            sandbox.ClassPool.Extends(liquidClass, LiquidClass.WidgetKit);

            addMethod(liquidClass, "Constructor", "(string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Slot 2 is the command string. Slot 3 is fetched directly as a heap object,
                // whereas Background first reads an index from slot 2.
                String cmd = p.HeapGetString(2);
                p.HeapLockAcquire();
                Object obj = p.HeapGetObject(3);
                p.HeapLockRelease();
                // A string colour is passed through verbatim as the header text. A colour of any
                // type other than string or integer matches neither branch, so OnConstructor is
                // never called.
                if (obj.GetType() == typeof(LiquidStringColor))
                {
                    LiquidStringColor color = (LiquidStringColor)obj;
                    String header = color.RawColor;
                    OnConstructor fun = (OnConstructor)p.Find("OnConstructor");
                    if (fun != null)
                    {
                        // The header goes where Process.Constructor passes the path and the
                        // command goes where it passes the arguments, matching the shared
                        // OnConstructor parameter order.
                        fun(p, header, cmd);
                    }
                }
                else if (obj.GetType() == typeof(LiquidIntColor))
                {
                    LiquidIntColor color = (LiquidIntColor)obj;
                    // Integer colours are rendered as CSS-style text: Red 255, Green 128, Blue 0
                    // becomes "rgb(255, 128, 0)".
                    String header = "rgb(" + color.Red + ", " + color.Green + ", " + color.Blue + ")";
                    OnConstructor fun = (OnConstructor)p.Find("OnConstructor");
                    if (fun != null)
                    {
                        fun(p, header, cmd);
                    }
                }

            });

            addMethod(liquidClass, "ClearMessageQueue", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnClearMessageQueue fun = (OnClearMessageQueue)p.Find("OnClearMessageQueue");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "DequeueMessage", "()", LiquidClass.Message, LiquidClass.None, (Process p) =>
            {
                // DequeueMessage, PeekMessage and WaitMessage share the OnNextMessage delegate
                // type and differ only in the key. Each wraps the returned message as a Message
                // object under local 0's id.
                OnNextMessage fun = (OnNextMessage)p.Find("OnDequeueMessage");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Message);
                    int id = p.LocalGetInt(0);
                    MessageProxy message = fun(p);
                    p.ClassPool.New(p, resultClass, id, message);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "Evolve", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Clearing the error first means errors seen after this call come from this
                // evolution run.
                p.ClearError();
                int i = 0;
                // Evolve is called while it returns true, with i counting successes. Once i
                // exceeds twice Global.GarbageNoticeStep the loop stops, so a step of 100 allows
                // at most 201 true results per call.
                while (p.Evolve())
                {
                    i++;
                    if (i > Global.GarbageNoticeStep * 2)
                    {
                        break;
                    }
                }

                // After evolving, the garbage notice is updated, and the collector runs repeatedly
                // until it returns false, i.e. until a pass reports nothing further.
                p.UpdateGarbageNotice();
                while (p.HeapGarbageCollector())
                {
                }
            });

            addMethod(liquidClass, "EvolveOnce", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                p.ClearError();
                // EvolveOnce runs a single Evolve step regardless of its result, then performs the
                // same garbage notice update and full collection as Evolve.
                p.Evolve();
                p.UpdateGarbageNotice();
                while (p.HeapGarbageCollector())
                {
                }
            });

            addMethod(liquidClass, "IsMessageQueueEmpty", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                OnIsMessageQueueEmpty fun = (OnIsMessageQueueEmpty)p.Find("OnIsMessageQueueEmpty");
                if (fun != null)
                {
                    p.HeapSetBool(2, fun(p));
                }
            });

            addMethod(liquidClass, "PeekMessage", "()", LiquidClass.Message, LiquidClass.None, (Process p) =>
            {
                OnNextMessage fun = (OnNextMessage)p.Find("OnPeekMessage");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Message);
                    int id = p.LocalGetInt(0);
                    MessageProxy message = fun(p);
                    p.ClassPool.New(p, resultClass, id, message);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "WaitMessage", "()", LiquidClass.Message, LiquidClass.None, (Process p) =>
            {
                OnNextMessage fun = (OnNextMessage)p.Find("OnWaitMessage");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Message);
                    int id = p.LocalGetInt(0);
                    MessageProxy message = fun(p);
                    p.ClassPool.New(p, resultClass, id, message);
                    p.HeapSetInt(2, id);
                }
            });
        }



        /*
         * AppKit
         */

        private void bindAppKit()
        {
            LiquidClass liquidClass = sandbox.ClassPool.Find("AppKit");

            // AppKit builds directly on Process; App and RetroApp extend it further below.
            sandbox.ClassPool.Extends(liquidClass, LiquidClass.Process);

            addMethod(liquidClass, "AboutBox", "(string,string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAboutBox fun = (OnAboutBox)p.Find("OnAboutBox");
                if (fun != null)
                {
                    string line1 = p.HeapGetString(2);
                    string line2 = p.HeapGetString(3);
                    string line3 = p.HeapGetString(4);
                    fun(p, line1, line2, line3);
                }
            });

            addMethod(liquidClass, "AddMenu", "(Menu)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnAddMenu fun = (OnAddMenu)p.Find("OnAddMenu");
                if (fun != null)
                {
                    int menu = p.HeapGetInt(2);
                    fun(p, menu);
                }
            });

            addMethod(liquidClass, "Background", "(color)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // This Background accepts string and integer colours and always hands the host a
                // string, either the raw text or the "rgb(r, g, b)" form. Real colours match
                // neither branch and are ignored.
                OnBackground fun = (OnBackground)p.Find("OnBackground");
                if (fun != null)
                {
                    int n = p.HeapGetInt(2);
                    p.HeapLockAcquire();
                    Object obj = p.HeapGetObject(n);
                    p.HeapLockRelease();
                    if (obj.GetType() == typeof(LiquidStringColor))
                    {
                        LiquidStringColor color = (LiquidStringColor)obj;
                        String header = color.RawColor;
                        fun(p, header, "");
                    }
                    else if (obj.GetType() == typeof(LiquidIntColor))
                    {
                        LiquidIntColor color = (LiquidIntColor)obj;
                        String header = "rgb(" + color.Red + ", " + color.Green + ", " + color.Blue + ")";
                        fun(p, header, "");
                    }
                }
            });

            addMethod(liquidClass, "Background", "(Image)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnBackgroundImage fun = (OnBackgroundImage)p.Find("OnBackgroundImage");
                if (fun != null)
                {
                    // The single-argument image overload passes 0 as the third callback argument;
                    // the two-argument overload below passes slot 3 instead.
                    fun(p, p.HeapGetInt(2), 0);
                }
            });

            addMethod(liquidClass, "Background", "(Image,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnBackgroundImage fun = (OnBackgroundImage)p.Find("OnBackgroundImage");
                if (fun != null)
                {
                    fun(p, p.HeapGetInt(2), p.HeapGetInt(3));
                }
            });

            addMethod(liquidClass, "Background", "(Shader)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnBackgroundShader fun = (OnBackgroundShader)p.Find("OnBackgroundShader");
                if (fun != null)
                {
                    // The Shader argument is forwarded as its int handle from slot 2.
                    fun(p, p.HeapGetInt(2));
                }
            });

            addMethod(liquidClass, "Border", "(color)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Border handles integer and real colours through RawColor, like WidgetKit's
                // Background, rather than building a string like AppKit's Background.
                OnBorder fun = (OnBorder)p.Find("OnBorder");
                if (fun != null)
                {
                    int n = p.HeapGetInt(2);
                    p.HeapLockAcquire();
                    Object obj = p.HeapGetObject(n);
                    p.HeapLockRelease();

                    if (obj.GetType() == typeof(LiquidIntColor))
                    {
                        LiquidIntColor color = (LiquidIntColor)obj;
                        fun(p, color.RawColor, "");
                    }
                    else if (obj.GetType() == typeof(LiquidRealColor))
                    {
                        LiquidRealColor color = (LiquidRealColor)obj;
                        fun(p, color.RawColor, "");
                    }
                }
            });

            addMethod(liquidClass, "ClearDepth", "(float)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnClearDepth fun = (OnClearDepth)p.Find("OnClearDepth");
                if (fun != null)
                {
                    // The depth is read as a float from slot 2 and passed on without range checks.
                    float depth = p.HeapGetFloat(2);
                    fun(p, depth);
                }
            });

            addMethod(liquidClass, "ExitBox", "(string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnExitBox fun = (OnExitBox)p.Find("OnExitBox");
                if (fun != null)
                {
                    // ExitBox forwards a single caption string from slot 2.
                    string closeCaption = p.HeapGetString(2);
                    fun(p, closeCaption);
                }
            });

            addMethod(liquidClass, "GetBackgroundColor", "()", LiquidClass.Color, LiquidClass.None, (Process p) =>
            {
                OnGetBackgroundColor fun = (OnGetBackgroundColor)p.Find("OnGetBackgroundColor");
                if (fun != null)
                {
                    // GetBackgroundColor and GetBorder both wrap the host's raw IntColor as a
                    // Color object under local 0's id.
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Color);
                    IntColor color = fun(p);
                    int id = p.LocalGetInt(0);
                    p.ClassPool.New(p, resultClass, id, color);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetBackgroundImage", "()", LiquidClass.Image, LiquidClass.None, (Process p) =>
            {
                OnGetBackgroundImage fun = (OnGetBackgroundImage)p.Find("OnGetBackgroundImage");
                if (fun != null)
                {
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Image);

                    // The Image returned by the host is wrapped as a script Image object under the
                    // id from local 0.
                    Image image = fun(p);

                    int id = p.LocalGetInt(0);
                    p.ClassPool.New(p, resultClass, id, image);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetBackgroundShader", "()", LiquidClass.Shader, LiquidClass.None, (Process p) =>
            {
                OnGetBackgroundShader fun = (OnGetBackgroundShader)p.Find("OnGetBackgroundShader");
                if (fun != null)
                {
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Shader);

                    // The host's Shader is wrapped the same way as the background image.
                    Shader shader = fun(p);

                    int id = p.LocalGetInt(0);
                    p.ClassPool.New(p, resultClass, id, shader);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetBorder", "()", LiquidClass.Color, LiquidClass.None, (Process p) =>
            {
                OnGetBorder fun = (OnGetBorder)p.Find("OnGetBorder");
                if (fun != null)
                {
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Color);

                    IntColor color = fun(p);

                    int id = p.LocalGetInt(0);
                    p.ClassPool.New(p, resultClass, id, color);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetScreenHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetScreenHeight fun = (OnGetScreenHeight)p.Find("OnGetScreenHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetScreenWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetScreenWidth fun = (OnGetScreenWidth)p.Find("OnGetScreenWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "IsClosed", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                OnIsClosed fun = (OnIsClosed)p.Find("OnIsClosed");
                if (fun != null)
                {
                    p.HeapSetBool(2, fun(p));
                }
            });

            addMethod(liquidClass, "LoadApplet", "(string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnLoadApplet fun = (OnLoadApplet)p.Find("OnLoadApplet");
                if (fun != null)
                {
                    // The applet name is taken from slot 2 and its argument string from slot 3.
                    string name = p.HeapGetString(2);
                    string args = p.HeapGetString(3);
                    fun(p, name, args);
                }
            });

            addMethod(liquidClass, "ResizeScreen", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // ResizeScreen uses its own OnResizeScreen key with the shared OnResize delegate
                // type.
                OnResize fun = (OnResize)p.Find("OnResizeScreen");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });
        }



        /*
         * App
         */

        private void bindApp()
        {
            LiquidClass liquidClass = sandbox.ClassPool.Find("App");

            // App extends AppKit and adds the same message queue and evolution members as Widget,
            // plus modal and modeless window display.
            sandbox.ClassPool.Extends(liquidClass, LiquidClass.AppKit);

            addMethod(liquidClass, "ClearMessageQueue", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnClearMessageQueue fun = (OnClearMessageQueue)p.Find("OnClearMessageQueue");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "DequeueMessage", "()", LiquidClass.Message, LiquidClass.None, (Process p) =>
            {
                OnNextMessage fun = (OnNextMessage)p.Find("OnDequeueMessage");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Message);
                    int id = p.LocalGetInt(0);
                    MessageProxy message = fun(p);
                    p.ClassPool.New(p, resultClass, id, message);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "Evolve", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                p.ClearError();
                int i = 0;
                // The same capped loop as Widget.Evolve: at most twice GarbageNoticeStep plus one
                // successful steps before the garbage notice and collection run.
                while (p.Evolve())
                {
                    i++;
                    if (i > Global.GarbageNoticeStep * 2)
                    {
                        break;
                    }
                }

                p.UpdateGarbageNotice();
                while (p.HeapGarbageCollector())
                {
                }
            });

            addMethod(liquidClass, "EvolveOnce", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                p.ClearError();
                // A single step, then the same garbage notice update and full collection as
                // Evolve.
                p.Evolve();
                p.UpdateGarbageNotice();
                while (p.HeapGarbageCollector())
                {
                }
            });

            addMethod(liquidClass, "IsMessageQueueEmpty", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                OnIsMessageQueueEmpty fun = (OnIsMessageQueueEmpty)p.Find("OnIsMessageQueueEmpty");
                if (fun != null)
                {
                    p.HeapSetBool(2, fun(p));
                }
            });

            addMethod(liquidClass, "PeekMessage", "()", LiquidClass.Message, LiquidClass.None, (Process p) =>
            {
                OnNextMessage fun = (OnNextMessage)p.Find("OnPeekMessage");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Message);
                    int id = p.LocalGetInt(0);
                    MessageProxy message = fun(p);
                    p.ClassPool.New(p, resultClass, id, message);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "ShowModal", "(Window)", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnShowWindowModal fun = (OnShowWindowModal)p.Find("OnShowWindowModal");
                if (fun != null)
                {
                    int window = p.HeapGetInt(2);
                    // The modal result returned by the host replaces the window handle in slot 2.
                    p.HeapSetInt(2, fun(p, window));
                }
            });

            addMethod(liquidClass, "ShowModeless", "(Window)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnShowWindowModeless fun = (OnShowWindowModeless)p.Find("OnShowWindowModeless");
                if (fun != null)
                {
                    int window = p.HeapGetInt(2);
                    // ShowModeless forwards the window handle and returns nothing to the script.
                    fun(p, window);
                }
            });

            addMethod(liquidClass, "WaitMessage", "()", LiquidClass.Message, LiquidClass.None, (Process p) =>
            {
                OnNextMessage fun = (OnNextMessage)p.Find("OnWaitMessage");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Message);
                    int id = p.LocalGetInt(0);
                    MessageProxy message = fun(p);
                    p.ClassPool.New(p, resultClass, id, message);
                    p.HeapSetInt(2, id);
                }
            });
        }



        /*
         * RetroApp
         */

        private void bindRetroApp()
        {
            LiquidClass liquidClass = sandbox.ClassPool.Find("RetroApp");

            // RetroApp extends AppKit with keyboard buffer and bitmap members.
            sandbox.ClassPool.Extends(liquidClass, LiquidClass.AppKit);


            addMethod(liquidClass, "ClearKeyboardBuffer", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnClearKeyboardBuffer fun = (OnClearKeyboardBuffer)p.Find("OnClearKeyboardBuffer");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "CreateBitmap", "()", LiquidClass.Bitmap, LiquidClass.None, (Process p) =>
            {
                OnCreateBitmap fun = (OnCreateBitmap)p.Find("OnCreateBitmap");
                if (fun != null)
                {
                    var resultClass = p.ClassPool.Find(LiquidClass.Bitmap);
                    int id = p.LocalGetInt(0);
                    // The parameterless overload always asks the host for a bitmap with 0, 0 and
                    // false.
                    Bitmap bitmap = fun(p, 0, 0, false);
                    p.ClassPool.New(p, resultClass, id, bitmap);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "CreateBitmap", "(int,int,bool)", LiquidClass.Bitmap, LiquidClass.None, (Process p) =>
            {
                OnCreateBitmap fun = (OnCreateBitmap)p.Find("OnCreateBitmap");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    // The width, height and flag are read from slots 2 to 4 and passed on
                    // unchecked.
                    bool singleLineHeight = p.HeapGetBool(4);
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Bitmap);
                    int id = p.LocalGetInt(0);
                    Bitmap bitmap = fun(p, w, h, singleLineHeight);
                    p.ClassPool.New(p, resultClass, id, bitmap);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetKey", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetKey fun = (OnGetKey)p.Find("OnGetKey");
                if (fun != null)
                {
                    // GetKey, PeekKey and WaitKey each return the host's int in slot 2, with
                    // separate keys so the host can treat each one differently.
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "IsKeyboardBufferEmpty", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                OnIsKeyboardBufferEmpty fun = (OnIsKeyboardBufferEmpty)p.Find("OnIsKeyboardBufferEmpty");
                if (fun != null)
                {
                    p.HeapSetBool(2, fun(p));
                }
            });

            addMethod(liquidClass, "PeekKey", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnPeekKey fun = (OnPeekKey)p.Find("OnPeekKey");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "WaitKey", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnWaitKey fun = (OnWaitKey)p.Find("OnWaitKey");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "WaitKey", "(int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // The int overload of WaitKey is served by OnWaitTicks, not OnWaitKey, and it
                // returns nothing to the script.
                int ticks = p.HeapGetInt(2);

                OnWaitTicks fun = (OnWaitTicks)p.Find("OnWaitTicks");
                if (fun != null)
                {
                    fun(p, ticks);
                }
            });
        }


        /*
         * AppletKit
         */

        private void bindAppletKit()
        {
            LiquidClass liquidClass = sandbox.ClassPool.Find("AppletKit");

            // AppletKit extends Process directly rather than WidgetKit or AppKit, so it declares
            // its own copies of the colour, sizing and applet members.
            sandbox.ClassPool.Extends(liquidClass, LiquidClass.Process);

            addMethod(liquidClass, "Background", "(color)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnBackground fun = (OnBackground)p.Find("OnBackground");
                if (fun != null)
                {
                    // Colour handling matches AppKit's Background: string colours pass through and
                    // integer colours become "rgb(r, g, b)"; any other type is ignored.
                    int n = p.HeapGetInt(2);
                    p.HeapLockAcquire();
                    Object obj = p.HeapGetObject(n);
                    p.HeapLockRelease();


                    if (obj.GetType() == typeof(LiquidStringColor))
                    {
                        LiquidStringColor color = (LiquidStringColor)obj;
                        String header = color.RawColor;
                        fun(p, header, "");
                    }
                    else if (obj.GetType() == typeof(LiquidIntColor))
                    {
                        LiquidIntColor color = (LiquidIntColor)obj;
                        String header = "rgb(" + color.Red + ", " + color.Green + ", " + color.Blue + ")";
                        fun(p, header, "");
                    }
                }
            });

            addMethod(liquidClass, "Close", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Close is served by the OnCloseWindow callback.
                OnCloseWindow fun = (OnCloseWindow)p.Find("OnCloseWindow");
                if (fun != null)
                {
                    fun(p);
                }
            });

            addMethod(liquidClass, "GetBackground", "()", LiquidClass.Color, LiquidClass.None, (Process p) =>
            {
                OnGetBackground fun = (OnGetBackground)p.Find("OnGetBackground");
                if (fun != null)
                {
                    LiquidClass resultClass = p.ClassPool.Find(LiquidClass.Color);
                    // The host's raw IntColor is wrapped as a Color object under local 0's id, as
                    // in WidgetKit.GetBackground.
                    IntColor color = fun(p);
                    int id = p.LocalGetInt(0);
                    p.ClassPool.New(p, resultClass, id, color);
                    p.HeapSetInt(2, id);
                }
            });

            addMethod(liquidClass, "GetDocumentHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetDocumentHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetDocumentWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetDocumentWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetViewHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetViewHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetViewWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetViewWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetWindowHeight", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetWindowHeight");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "GetWindowWidth", "()", LiquidClass.Int, LiquidClass.None, (Process p) =>
            {
                OnGetInt fun = (OnGetInt)p.Find("OnGetWindowWidth");
                if (fun != null)
                {
                    p.HeapSetInt(2, fun(p));
                }
            });

            addMethod(liquidClass, "IsClosed", "()", LiquidClass.Bool, LiquidClass.None, (Process p) =>
            {
                OnIsClosed fun = (OnIsClosed)p.Find("OnIsClosed");
                if (fun != null)
                {
                    p.HeapSetBool(2, fun(p));
                }
            });

            addMethod(liquidClass, "LoadApplet", "(string,string)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnLoadApplet fun = (OnLoadApplet)p.Find("OnLoadApplet");
                if (fun != null)
                {
                    string name = p.HeapGetString(2);
                    string args = p.HeapGetString(3);
                    fun(p, name, args);
                }
            });

            addMethod(liquidClass, "ResizeWindow", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // Width from slot 2 and height from slot 3 go to the OnResizeWindow callback.
                OnResize fun = (OnResize)p.Find("OnResizeWindow");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "SetWindowMaxSize", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnResize fun = (OnResize)p.Find("OnSetWindowMaxSize");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "SetWindowMinSize", "(int,int)", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                OnResize fun = (OnResize)p.Find("OnSetWindowMinSize");
                if (fun != null)
                {
                    int w = p.HeapGetInt(2);
                    int h = p.HeapGetInt(3);
                    fun(p, w, h);
                }
            });

            addMethod(liquidClass, "UnlimitedMaxSize", "()", LiquidClass.None, LiquidClass.None, (Process p) =>
            {
                // As in WidgetKit, this reuses OnSetWindowMaxSize with int.MaxValue for both
                // dimensions.
                OnResize fun = (OnResize)p.Find("OnSetWindowMaxSize");
                if (fun != null)
                {
                    int w = int.MaxValue;
                    int h = int.MaxValue;
                    fun(p, w, h);
                }
            });
        }
    }
}
