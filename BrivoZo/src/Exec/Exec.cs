/*
 * Schedules a set of sandboxes in time slices and routes keyboard, mouse and wheel input to the
 * objects inside the sandbox the render engine is showing. Each Load method builds a sandbox
 * around one process, runs it, registers it with the render engine and makes it the shown sandbox,
 * and AddSandbox also puts it in the run queue. Epoch first runs the admin sandbox, then gives
 * each queued sandbox a burst in turn until the epoch's time runs out, removing sandboxes that
 * finish. Input handlers record which sandbox a key or button press started in, in static fields,
 * so that the matching release is delivered only when it happens in that same sandbox.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BrivoZo.DSL;
using BrivoZo.Sprockets;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public class Exec
    {
        /// <summary>
        /// AtomicClock value taken at construction and at the start of each Epoch; it marks where
        /// the epoch's time budget begins.
        /// </summary>
        private long time;
        public long Time { get { return time; } }

        /// <summary>
        /// Set whenever a sandbox is added or removed, and stays set until ResetWorkloadChanged is
        /// called.
        /// </summary>
        private bool workloadChanged;
        public bool WorkloadChanged { get { return workloadChanged; } }

        private List<Sandbox> sandboxes;
        public List<Sandbox> Sandboxes { get { return sandboxes; } }

        /// <summary>
        /// thisQueue holds the sandboxes still to run in the current epoch and waitQueue those that
        /// have already had their turn; Epoch moves waitQueue into thisQueue at its start.
        /// </summary>
        private LinkedQueue<Sandbox> thisQueue;
        private LinkedQueue<Sandbox> waitQueue;

        private Sandbox admin;
        public Sandbox Admin { get { return admin; } }
        private Dashboard dashboard;

        private Sandbox home;
        public Sandbox Home { get { return home; } }
        private Workbench workbench;

        private BasicInterpreter basicInterpreter;
        public BasicInterpreter BasicInterpreter { get { return basicInterpreter; } }

        /// <summary>
        /// Static fields, so they are shared by every Exec instance; they tie a key or button
        /// release to the sandbox and object that got the press.
        /// </summary>
        private static Sandbox keySandbox;
        public Sandbox KeySandbox { get { return keySandbox; } }

        private static Sandbox mouseSandbox;
        public Sandbox MouseSandbox { get { return mouseSandbox; } }

        private static Liquid.Object keyFocus;
        public Liquid.Object KeyFocus { get { return keyFocus; } set { keyFocus = value; } }

        /// <summary>
        /// SystemClock values of the last left release, the last right release and the last
        /// delivered wheel event; a value of 0 marks the click timers as reset.
        /// </summary>
        private static int mouseUpEventTime;
        private static int mouseRightUpEventTime;
        private static int mouseWheelEventTime;

        public Exec()
        {
            time = Program.AtomicClock;
            sandboxes = new List<Sandbox>();
            thisQueue = new LinkedQueue<Sandbox>();
            waitQueue = new LinkedQueue<Sandbox>();
        }

        /// <summary>
        /// Enqueuing into thisQueue lets a new sandbox run in the current epoch if time remains in
        /// it.
        /// </summary>
        public void AddSandbox(Sandbox sandbox)
        {
            sandboxes.Add(sandbox);
            Program.RenderEngine.AddSandbox(sandbox);
            thisQueue.Enqueue(sandbox);
            workloadChanged = true;
        }

        /// <summary>
        /// Removes the sandbox from both run queues as well as the list, so Epoch cannot dequeue it
        /// afterwards.
        /// </summary>
        public void RemoveSandbox(Sandbox sandbox)
        {
            thisQueue.Remove(sandbox);
            waitQueue.Remove(sandbox);
            sandboxes.Remove(sandbox);
            Program.RenderEngine.RemoveSandbox(sandbox);
            workloadChanged = true;
        }

        public void ResetWorkloadChanged()
        {
            workloadChanged = false;
        }

        /// <summary>
        /// The admin sandbox is not passed to AddSandbox, so it is not in the sandbox list or the
        /// run queues and is not registered with the render engine; Epoch runs it directly.
        /// LoadAdmin must be called before Epoch or Kill.
        /// </summary>
        public void LoadAdmin(string arguments)
        {
            admin = new Sandbox("Admin");
            dashboard = admin.ObjectFactory.NewDashboard(arguments);
            admin.AddProcess(dashboard);
            dashboard.Run();
        }

        public bool LoadBasicInterpreter(string arguments)
        {
            home = new Sandbox("Home");
            basicInterpreter = home.ObjectFactory.NewBasicInterpreter(arguments);
            // The interpreter's working directory is always Program.LiquidBasicPath, whichever
            // overload is used.
            basicInterpreter.SetCurrentDirectory(Program.LiquidBasicPath);
            home.AddProcess(basicInterpreter);
            basicInterpreter.Run();
            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);
            return true;
        }

        public bool LoadBasicInterpreter(string path, string arguments)
        {
            home = new Sandbox("Home");
            basicInterpreter = home.ObjectFactory.NewBasicInterpreter(path, arguments);
            basicInterpreter.SetCurrentDirectory(Program.LiquidBasicPath);
            home.AddProcess(basicInterpreter);
            basicInterpreter.Run();
            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);
            return true;
        }

        public bool LoadHome(string arguments)
        {
            home = new Sandbox("Home");
            workbench = home.ObjectFactory.NewWorkbench(arguments);
            home.AddProcess(workbench);
            workbench.Run();
            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);
            return true;
        }

        public bool LoadHome(string path, string arguments)
        {
            home = new Sandbox("Home");
            Liquid.Process process = home.Root.Load(path, arguments);
            // Returns false when the loaded process is not an AppKit; the home field then already
            // holds the new sandbox, but it was never added to the scheduler or shown.
            if (!home.ObjectPool.IsA(process.ThisId, LiquidClass.AppKit)) return false;
            // The process runs with the directory of the file it was loaded from as its current
            // directory.
            string directory = Path.GetDirectoryName(path);
            process.SetCurrentDirectory(directory);
            home.AddProcess(process);
            process.Run();
            AddSandbox(home);
            Program.RenderEngine.GotoSandbox(home);
            return true;
        }

        public void LoadBench(string arguments)
        {
            Sandbox sandbox = new Sandbox("Sandbox");
            Bench bench = sandbox.ObjectFactory.NewBench(arguments);
            sandbox.AddProcess(bench);
            bench.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void LoadProjectApp(string arguments)
        {
            Sandbox sandbox = new Sandbox("ProjectApp");
            ProjectApp projectApp = sandbox.ObjectFactory.NewProjectApp(arguments);
            sandbox.AddProcess(projectApp);
            projectApp.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void LoadProjectApp(string path, string arguments)
        {
            Sandbox sandbox = new Sandbox("ProjectApp");
            ProjectApp projectApp = sandbox.ObjectFactory.NewProjectApp(path, arguments);
            sandbox.AddProcess(projectApp);
            projectApp.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void LoadCreator(string arguments)
        {
            Sandbox sandbox = new Sandbox("Creator");
            Creator creator = sandbox.ObjectFactory.NewCreator(arguments);
            sandbox.AddProcess(creator);
            creator.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void LoadCreator(string path, string arguments)
        {
            Sandbox sandbox = new Sandbox("Creator");
            Creator creator = sandbox.ObjectFactory.NewCreator(path, arguments);
            sandbox.AddProcess(creator);
            creator.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void LoadSchema(string arguments)
        {
            Sandbox sandbox = new Sandbox("Schema");
            Schema schema = sandbox.ObjectFactory.NewSchema(arguments);
            sandbox.AddProcess(schema);
            schema.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public void LoadSchema(string path, string arguments)
        {
            Sandbox sandbox = new Sandbox("Schema");
            Schema schema = sandbox.ObjectFactory.NewSchema(path, arguments);
            sandbox.AddProcess(schema);
            schema.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
        }

        public Trainer LoadTrainer(string arguments)
        {
            Sandbox sandbox = new Sandbox("Trainer");
            Trainer trainer = sandbox.ObjectFactory.NewTrainer(arguments);
            sandbox.AddProcess(trainer);
            trainer.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
            return trainer;
        }

        public Trainer LoadTrainer(string path, string arguments)
        {
            Sandbox sandbox = new Sandbox("Trainer");
            Trainer trainer = sandbox.ObjectFactory.NewTrainer(path, arguments);
            sandbox.AddProcess(trainer);
            trainer.Run();
            AddSandbox(sandbox);
            Program.RenderEngine.GotoSandbox(sandbox);
            return trainer;
        }

        /// <summary>
        /// Records the shown sandbox as the key sandbox even when its signal is lost, but only
        /// updates the key focus and sends "keyDown" when the signal is not lost.
        /// </summary>
        public void KeyDown(int key)
        {
            Input.KeyDown(key);
            Sandbox sandbox = Program.RenderEngine.ActualSandbox;
            if (sandbox != null)
            {
                keySandbox = sandbox;
                if (!sandbox.Compositor.SignalLost)
                {
                    keyFocus = sandbox.Focus;
                    if (keyFocus != null)
                    {
                        Liquid.Process parentProcess = keyFocus.GetParentProcess();
                        if (parentProcess != null)
                        {
                            // The message goes through the focused object's parent process, and
                            // the key code is sent as its decimal text.
                            parentProcess.SendMessage(keyFocus, "keyDown", string.Format("{0}", key));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A release is delivered only if the shown sandbox is the one that got the press, and it
        /// goes to the object that had focus at key down, not to the current focus.
        /// </summary>
        public void KeyUp(int key)
        {
            Input.KeyUp(key);
            Sandbox sandbox = Program.RenderEngine.ActualSandbox;
            if ((sandbox != null) && (sandbox == keySandbox))
            {
                if (!sandbox.Compositor.SignalLost)
                {
                    if (keyFocus != null)
                    {
                        Liquid.Process parentProcess = keyFocus.GetParentProcess();
                        if (parentProcess != null)
                        {
                            parentProcess.SendMessage(keyFocus, "keyUp", string.Format("{0}", key));
                        }
                    }
                }
                else
                {
                    // While the signal is lost, releasing Space restores it, and the early return
                    // keeps keySandbox set for this release.
                    if (key == (int)LiquidKey.Space)
                    {
                        sandbox.Compositor.SignalLost = false;
                    }
                    return;
                }
            }
            // Reached after a delivered release or when the sandbox changed since the press, so
            // the press is forgotten in both cases.
            keySandbox = null;
        }

        public void MouseMove(int x, int y)
        {
            Sandbox sandbox = Program.RenderEngine.ActualSandbox;
            if (sandbox != null)
            {
                // Hover values are read before Input.MouseMove updates input, so the message goes
                // to the object that was under the pointer before this move.
                int mouseHover = sandbox.MouseHover;
                int mouseHoverRegion = sandbox.MouseHoverRegion;
                Input.MouseMove(x, y);
                // Only hover values other than -1 and 0 are looked up in the object pool and get a
                // message.
                if (mouseHover != -1)
                {
                    if (mouseHover != 0)
                    {
                        mouseSandbox = sandbox;
                        Liquid.Object movedObject = sandbox.ObjectPool[mouseHover];
                        if (movedObject != null)
                        {
                            Liquid.Process parentProcess = movedObject.Process;
                            if (parentProcess != null)
                            {
                                parentProcess.SendMessage(movedObject, "mouseMove", string.Format("{0}", mouseHoverRegion));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Button 0 is the left button and 1 the right; any other button value updates neither
        /// Input state but still records the click and is sent "mouseRightDown".
        /// </summary>
        public void MouseDown(bool isPressed, int button = 0)
        {
            Sandbox sandbox = Program.RenderEngine.ActualSandbox;
            if (sandbox != null)
            {
                int mouseHover = sandbox.MouseHover;
                int mouseHoverRegion = sandbox.MouseHoverRegion;
                if (button == 0)
                {
                    Sprockets.Input.MouseDown(isPressed);
                }
                else if (button == 1)
                {
                    Sprockets.Input.MouseRightDown(isPressed);
                }
                // Records the hovered object and region as the pressed target that MouseUp will
                // compare against.
                sandbox.SetMouseClicked(mouseHover, mouseHoverRegion);
                if (mouseHover != -1)
                {
                    if (mouseHover != 0)
                    {
                        mouseSandbox = sandbox;
                        Liquid.Object clickedObject = sandbox.ObjectPool[mouseHover];
                        if (clickedObject != null)
                        {
                            Liquid.Process parentProcess = clickedObject.Process;
                            if (parentProcess != null)
                            {
                                if (button == 0)
                                {
                                    parentProcess.SendMessage(clickedObject, "mouseDown", string.Format("{0}", mouseHoverRegion));
                                    // A left press sends "mouseDown" followed by "focus" to the
                                    // same object, both carrying the hovered region.
                                    parentProcess.SendMessage(clickedObject, "focus", string.Format("{0}", mouseHoverRegion));
                                }
                                else
                                {
                                    parentProcess.SendMessage(clickedObject, "mouseRightDown", string.Format("{0}", mouseHoverRegion));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The pressed target is read and then cleared before anything is sent, so each press is
        /// matched by at most one release.
        /// </summary>
        public void MouseUp(bool isPressed, int button = 0)
        {
            Sandbox sandbox = Program.RenderEngine.ActualSandbox;
            if (sandbox != null)
            {
                int mouseHover = sandbox.MouseHover;
                int mouseHoverRegion = sandbox.MouseHoverRegion;
                int mouseClicked = sandbox.MouseClicked;
                int mouseClickedRegion = sandbox.MouseClickedRegion;
                if (button == 0)
                {
                    Sprockets.Input.MouseUp(isPressed);
                }
                else
                {
                    Sprockets.Input.MouseRightUp(isPressed);
                }
                sandbox.ClearMouseClicked();
                // When the press was on hover value -1 and the release is on the same value and
                // region, two releases of one button within 500 SystemClock units minimize the
                // game window. Example: last release at 1000, this one at 1400, so the window is
                // minimized and the timer reset to 0; at 1600 the timer is set to 1600 instead.
                if (mouseClicked == -1)
                {
                    if ((mouseHover == mouseClicked) && (mouseHoverRegion == mouseClickedRegion))
                    {
                        // Each button checks and resets its own timer.
                        int lastUpEventTime = (button == 0) ? mouseUpEventTime : mouseRightUpEventTime;
                        if ((lastUpEventTime != 0) && (Program.SystemClock <= (lastUpEventTime + 500)))
                        {
                            Program.GameWindow.WindowState = OpenTK.WindowState.Minimized;
                            if (button == 0)
                            {
                                mouseUpEventTime = 0;
                            }
                            else
                            {
                                mouseRightUpEventTime = 0;
                            }
                        }
                        else if (button == 0)
                        {
                            mouseUpEventTime = Program.SystemClock;
                        }
                        else
                        {
                            mouseRightUpEventTime = Program.SystemClock;
                        }
                    }
                }
                else if (mouseClicked != 0)
                {
                    // A release is delivered only when the sandbox is the one recorded at the
                    // press (or at the last mouse move), and it always goes to the pressed object
                    // with the pressed region.
                    if (sandbox == mouseSandbox)
                    {
                        Liquid.Object clickedObject = sandbox.ObjectPool[mouseClicked];
                        if (clickedObject != null)
                        {
                            Liquid.Process parentProcess = clickedObject.Process;
                            if (parentProcess != null)
                            {
                                if (button == 0)
                                {
                                    parentProcess.SendMessage(clickedObject, "mouseUp", string.Format("{0}", mouseClickedRegion));
                                }
                                else
                                {
                                    parentProcess.SendMessage(clickedObject, "mouseRightUp", string.Format("{0}", mouseClickedRegion));
                                }
                                // A click counts only if the pointer is still over the same object
                                // and region as at the press.
                                if ((mouseHover == mouseClicked) && (mouseHoverRegion == mouseClickedRegion))
                                {
                                    int lastUpEventTime = (button == 0) ? mouseUpEventTime : mouseRightUpEventTime;
                                    // A second click within 500 clock units becomes a double click
                                    // if the sandbox accepts double clicks for that object; the
                                    // timer is then reset to 0, so a third quick click starts a
                                    // new single click.
                                    if (sandbox.AcceptDoubleClick(mouseClicked) && (lastUpEventTime != 0) && (Program.SystemClock <= (lastUpEventTime + 500)))
                                    {
                                        if (button == 0)
                                        {
                                            parentProcess.SendMessage(clickedObject, "doubleClicked", string.Format("{0}", mouseClickedRegion));
                                            mouseUpEventTime = 0;
                                        }
                                        else
                                        {
                                            parentProcess.SendMessage(clickedObject, "doubleRightClicked", string.Format("{0}", mouseClickedRegion));
                                            mouseRightUpEventTime = 0;
                                        }
                                    }
                                    else if (button == 0)
                                    {
                                        parentProcess.SendMessage(clickedObject, "clicked", string.Format("{0}", mouseClickedRegion));
                                        mouseUpEventTime = Program.SystemClock;
                                    }
                                    else
                                    {
                                        parentProcess.SendMessage(clickedObject, "rightClicked", string.Format("{0}", mouseClickedRegion));
                                        mouseRightUpEventTime = Program.SystemClock;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Cleared after every release, including when no sandbox is shown.
            mouseSandbox = null;
        }

        /// <summary>
        /// At most one wheel event is delivered per SystemClock value; the rest are dropped.
        /// </summary>
        public void MouseWheel(int delta)
        {
            if (mouseWheelEventTime != Program.SystemClock)
            {
                Sandbox sandbox = Program.RenderEngine.ActualSandbox;
                if (sandbox != null)
                {
                    int mouseHover = sandbox.MouseHover;
                    if (mouseHover != -1)
                    {
                        if (mouseHover != 0)
                        {
                            Liquid.Object wheeledObject = sandbox.ObjectPool[mouseHover];
                            if (wheeledObject != null)
                            {
                                Liquid.Process parentProcess = wheeledObject.Process;
                                if (parentProcess != null)
                                {
                                    parentProcess.SendMessage(wheeledObject, "mouseWheel", string.Format("{0}", delta));
                                }
                            }
                        }
                        // The timestamp is updated only when the hover value is not -1, so wheel
                        // events over -1 do not block the next one.
                        mouseWheelEventTime = Program.SystemClock;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the first sandbox in the list finishes during this epoch.
        /// </summary>
        public bool Epoch()
        {
            bool done = false;

            time = Program.AtomicClock;

            // The admin sandbox gets a fixed 3333 cycles every epoch before any other sandbox
            // runs, and this does not depend on the time budget.
            admin.Evolve(3333);
            admin.Sweep();

            long stopTime = time;

            // Sandboxes that had their turn last epoch go behind any that were not reached, so
            // unreached sandboxes run first this epoch.
            while (waitQueue.Count != 0)
            {
                Sandbox back = waitQueue.Dequeue();
                thisQueue.Enqueue(back);
            }

            // Round-robin until Program.EPOCH AtomicClock units have passed since the epoch began
            // or no sandbox is left to run. Each sandbox gets at most one burst per epoch, because
            // after running it goes to waitQueue.
            while (Program.AtomicClock < (stopTime + Program.EPOCH))
            {
                if (thisQueue.Count == 0)
                {
                    break;
                }
                Sandbox sandbox = thisQueue.Dequeue();
                // The sandbox the render engine reports as active gets QUANTUM_ACTIVE_SANDBOX
                // cycles and every other sandbox gets QUANTUM_INACTIVE_SANDBOX cycles.
                int burstCycles = sandbox == Program.RenderEngine.ActiveSandbox ? Program.QUANTUM_ACTIVE_SANDBOX : Program.QUANTUM_INACTIVE_SANDBOX;
                sandbox.Evolve(burstCycles);
                sandbox.Sweep();
                if (sandbox.IsDone)
                {
                    // Compared before RemoveSandbox, since removing it shifts the list and
                    // sandboxes[0] would name a different sandbox.
                    bool mainDone = sandbox == sandboxes[0];
                    RemoveSandbox(sandbox);
                    sandbox.Kill();
                    if (mainDone)
                    {
                        done = true;
                        break;
                    }
                }
                else
                {
                    waitQueue.Enqueue(sandbox);
                }
            }

            return done;
        }

        /// <summary>
        /// Removing sandboxes[0] each time shrinks the list, so the loop ends once every sandbox
        /// has been removed and killed. The static input fields are cleared as well, and this
        /// instance can't be used after Kill.
        /// </summary>
        public void Kill()
        {
            while (sandboxes.Count != 0)
            {
                Sandbox sandbox = sandboxes[0];
                RemoveSandbox(sandbox);
                sandbox.Kill();
            }
            admin.Kill();
            sandboxes = null;
            thisQueue = null;
            waitQueue = null;
            admin = null;
            dashboard = null;
            home = null;
            workbench = null;
            basicInterpreter = null;
            keySandbox = null;
            mouseSandbox = null;
            keyFocus = null;
        }
    }
}
