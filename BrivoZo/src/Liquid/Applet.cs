/*
 * Builds an applet process on top of AppletKit, sized from its width, height and autoopen
 * properties, and adds calls that a hosted program uses to pace itself through the process states.
 * Evolve and EvolveOnce drain and dispatch the queued messages, while WaitMessage and
 * DequeueMessage hand single messages to the caller instead. Both Open overloads follow
 * AppletKit's two-phase pattern. The first call, made while Running, starts the window opening,
 * sets alarmClock and switches to Waiting. Later calls return early until clock reaches
 * alarmClock, then focus the view and go back to Running.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class Applet : AppletKit
    {
        /// <summary>
        /// Built in initView from the size properties. view is set to what ObjectPool.Copy returns
        /// for it, and shutdown frees this reference here while AppletKit.shutdown frees view.
        /// </summary>
        protected AppletView appletView;

        public Applet(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "Applet " + name;

        /// <summary>
        /// The base call runs AppletKit.init, which calls the overridden initView before
        /// initWindow, so the properties are read before the window that shows the view exists.
        /// </summary>
        public new void Constructor(string path, string arguments)
        {
            base.Constructor(path, arguments);
            init();
        }

        protected override void setLiquidClass()
        {
            name = "Applet";
        }

        private void init()
        {
        }

        protected override void initView()
        {
            // Defaults used when a property is absent: with only width=800 set, the view is 800 by
            // 480. Only an autoopen value of exactly "0" clears autoOpen; any other value leaves
            // it true.
            int width = 640;
            int height = 480;
            if (properties.ContainsKey("autoopen") && properties["autoopen"] == "0")
            {
                autoOpen = false;
            }
            if (properties.ContainsKey("width"))
            {
                width = Util.Int(properties["width"]);
            }
            if (properties.ContainsKey("height"))
            {
                height = Util.Int(properties["height"]);
            }
            appletView = sandbox.ObjectFactory.NewAppletView(width, height, thisId);
            view = sandbox.ObjectPool.Copy(appletView) as View;
        }

        public override void Next()
        {
            // Focus on the process, its window, its view or either scrollbar moves the sandbox
            // focus back to the view before the base step runs.
            if (hasFocus())
            {
                sandbox.Focus = view;
            }
            base.Next();
        }

        /// <summary>
        /// Each message is freed to the pool without being dispatched.
        /// </summary>
        public void ClearMessageQueue()
        {
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                sandbox.ObjectPool.Free(message);
            }
        }

        /// <summary>
        /// Returns null on an empty queue. A message it returns is not freed here, so it is the
        /// caller's to release.
        /// </summary>
        public Message DequeueMessage()
        {
            if (messageQueue.Count == 0)
            {
                return null;
            }
            return messageQueue.Dequeue();
        }

        /// <summary>
        /// A Running process is parked in Waiting first, so a closed window or a queue that
        /// dispatchMessages stops early still ends in Running without Update. Only a fully drained
        /// queue leads to Running plus Update.
        /// </summary>
        public void Evolve()
        {
            if (IsYielding)
            {
                Update();
                return;
            }
            if (IsRunning)
            {
                SetState(ProcessState.Waiting);
            }
            if (window.IsClosed)
            {
                SetState(ProcessState.Running);
                return;
            }
            if (dispatchMessages())
            {
                SetState(ProcessState.Running);
                Update();
            }
        }

        /// <summary>
        /// The only difference from Evolve is the first check. A call that finds the process
        /// Waiting just switches it back to Running and returns, without dispatching anything.
        /// </summary>
        public void EvolveOnce()
        {
            if (IsWaiting)
            {
                SetState(ProcessState.Running);
                return;
            }
            if (IsYielding)
            {
                Update();
                return;
            }
            if (IsRunning)
            {
                SetState(ProcessState.Waiting);
            }
            if (window.IsClosed)
            {
                SetState(ProcessState.Running);
                return;
            }
            if (dispatchMessages())
            {
                SetState(ProcessState.Running);
                Update();
            }
        }

        /// <summary>
        /// Messages are dispatched in queue order and each is freed after dispatch. A keyDown whose
        /// parameters are "27" is freed undispatched, sets Running and returns false, leaving any
        /// later messages queued. An empty queue returns true.
        /// </summary>
        private bool dispatchMessages()
        {
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                if (message.Type == "keyDown" && message.Parameters == "27")
                {
                    sandbox.ObjectPool.Free(message);
                    SetState(ProcessState.Running);
                    return false;
                }
                message.Dispatch();
                sandbox.ObjectPool.Free(message);
            }
            return true;
        }

        public bool IsMessageQueueEmpty() =>
            messageQueue.Count == 0;

        /// <summary>
        /// Hides AppletKit.Open. It does not call base.Open and ignores autoOpen, so the window
        /// opens on every first-phase call.
        /// </summary>
        public new void Open()
        {
            if (IsRunning)
            {
                open();
                alarmClock = clock + 500000L;
                SetState(ProcessState.Waiting);
                return;
            }
            if (clock < alarmClock)
            {
                return;
            }
            sandbox.Focus = view;
            alarmClock = 0L;
            SetState(ProcessState.Running);
        }

        /// <summary>
        /// On the first phase, a different view replaces the current one. The old view is freed,
        /// the pool copy is stored, the new view's border and background colours are zeroed, and
        /// the view is installed in the window and focused. A null view raises NullObject and
        /// leaves the state unchanged.
        /// </summary>
        public void Open(View view, bool unlimitedXY = false)
        {
            if (IsRunning)
            {
                if (view == null)
                {
                    ((Object)this).RaiseError(BrivoZo.ErrorCode.NullObject, "");
                    return;
                }
                if (this.view != view)
                {
                    sandbox.ObjectPool.Free(this.view);
                    this.view = null;
                    this.view = sandbox.ObjectPool.Copy(view) as View;
                    view.SetBorderColor(0u);
                    view.SetBackgroundColor(0u);
                    window.SetView(view, unlimitedXY);
                    sandbox.Focus = view;
                }
                open();
                alarmClock = clock + 500000L;
                SetState(ProcessState.Waiting);
                return;
            }
            if (clock < alarmClock)
            {
                return;
            }
            sandbox.Focus = view;
            alarmClock = 0L;
            SetState(ProcessState.Running);
        }

        public Message PeekMessage()
        {
            // The message stays in the queue. On an empty queue this yields null, which is still
            // passed to ObjectPool.Copy.
            Message message = messageQueue.Count != 0 ? messageQueue.Peek() : null;
            sandbox.ObjectPool.Copy(message);
            return message;
        }

        /// <summary>
        /// Same view swap as the first phase of Open(view), but without recolouring, opening or any
        /// state change.
        /// </summary>
        public void SetView(View view, bool unlimitedXY = false)
        {
            if (view == null)
            {
                ((Object)this).RaiseError(BrivoZo.ErrorCode.NullObject, "");
                return;
            }
            if (this.view != view)
            {
                sandbox.ObjectPool.Free(this.view);
                this.view = null;
                this.view = sandbox.ObjectPool.Copy(view) as View;
                window.SetView(view, unlimitedXY);
                sandbox.Focus = view;
            }
        }

        /// <summary>
        /// Opens another window outside the render tree without touching this process's state or
        /// alarm.
        /// </summary>
        public void ShowModeless(Window window)
        {
            window.IncludeInRenderTree = false;
            window.Open();
        }

        /// <summary>
        /// The first call made while Running discards everything already queued, so only messages
        /// that arrive afterwards are returned. An empty queue runs the pump, goes Running, calls
        /// Update and yields null. Otherwise the next message is dequeued and returned unfreed.
        /// </summary>
        public Message WaitMessage()
        {
            if (IsYielding)
            {
                Update();
                return null;
            }
            if (IsRunning)
            {
                ClearMessageQueue();
                SetState(ProcessState.Waiting);
            }
            if (IsMessageQueueEmpty())
            {
                RunMessagePump();
                SetState(ProcessState.Running);
                Update();
                return null;
            }
            SetState(ProcessState.Running);
            return DequeueMessage();
        }

        /// <summary>
        /// Only appletView is released here; the base shutdown frees menuBar, window and view.
        /// </summary>
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(appletView);
            appletView = null;
            base.shutdown();
        }
    }
}
