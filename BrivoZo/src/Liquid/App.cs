/*
 * Runs a process whose view is a full-screen AppView and whose work comes from a queue of Message
 * objects. initView builds the view and gives it focus. Next hands focus back to that view before
 * each base step. Evolve, EvolveOnce, ShowModal and WaitMessage choose a path by process state:
 * Yielding only calls Update, and Running does the setup and moves to Waiting. Messages that are
 * dispatched or cleared go back to sandbox.ObjectPool, while DequeueMessage and WaitMessage hand
 * theirs to the caller.
 */
using LiquidCompiler;
using BrivoZo.Exec;
namespace BrivoZo.Liquid
{
    public class App : AppKit
    {
        protected AppView appView;
        public App(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }
        public override string Inspect()
        {
            return "App " + name;
        }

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

        protected override void setLiquidClass()
        {
            name = "App";
        }
        private void init()
        {
        }
        protected override void initView()
        {
            // The size comes from screen.Width and screen.Height, so the view covers the screen.
            // It is kept out of the render tree, then centred and focused.
            appView = sandbox.ObjectFactory.NewAppView(screen.Width, screen.Height, thisId);
            view = sandbox.ObjectPool.Copy(appView) as View;
            view.IncludeInRenderTree = false;
            view.Show();
            view.Center();
            sandbox.Focus = view;
        }
        public override void Next()
        {
            // Focus is set to view only when hasFocus() reports true, and always before the base
            // step.
            if (hasFocus()) sandbox.Focus = view;
            base.Next();
        }

        // Message Queue Methods

        public void ClearMessageQueue()
        {
            // Every queued message is removed and freed to the pool. WaitMessage calls this when
            // it starts waiting, so messages that arrived earlier are dropped.
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                sandbox.ObjectPool.Free(message);
            }
        }

        public Message DequeueMessage()
        {
            // Returns null on an empty queue, where Queue.Dequeue would throw. The message is not
            // freed here; the caller gets it.
            if (messageQueue.Count == 0) return null;
            return messageQueue.Dequeue();
        }

        /// <summary>
        /// Drains the whole queue in one call, dispatching each message and then freeing it. A
        /// keyDown message with Parameters "27" is freed without dispatch and ends the drain,
        /// leaving any later messages queued. A closed screen skips the drain.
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
            if (screen.IsClosed)
            {
                SetState(ProcessState.Running);
                return;
            }
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                if (message.Type == "keyDown" &&
                    message.Parameters == "27")
                {
                    sandbox.ObjectPool.Free(message);
                    SetState(ProcessState.Running);
                    return;
                }
                message.Dispatch();
                sandbox.ObjectPool.Free(message);
            }
            SetState(ProcessState.Running);
            Update();
        }

        public void EvolveOnce()
        {
            // Unlike Evolve, a call made while Waiting only switches back to Running and returns,
            // without draining.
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
            if (screen.IsClosed)
            {
                SetState(ProcessState.Running);
                return;
            }
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                if (message.Type == "keyDown" &&
                    message.Parameters == "27")
                {
                    sandbox.ObjectPool.Free(message);
                    SetState(ProcessState.Running);
                    return;
                }
                message.Dispatch();
                sandbox.ObjectPool.Free(message);
            }
            SetState(ProcessState.Running);
            Update();
        }

        public bool IsMessageQueueEmpty()
        {
            return messageQueue.Count == 0;
        }

        public Message PeekMessage()
        {
            Message message = messageQueue.Count != 0 ?
                messageQueue.Peek() :
                null;
            sandbox.ObjectPool.Copy(message);
            return message;
        }

        /// <summary>
        /// The Running call shows the window through InternalShowModal and moves to Waiting. While
        /// modalWindow is non-null the result is 0 and the state stays Waiting. Once it is null,
        /// the state returns to Running and the result is window.ReturnValue.
        /// </summary>
        public int ShowModal(Window window)
        {
            if (IsYielding)
            {
                Update();
                return 0;
            }
            if (IsRunning)
            {
                InternalShowModal(window, true, null, null);
                SetState(ProcessState.Waiting);
            }
            if (screen.IsClosed)
            {
                SetState(ProcessState.Running);
                return 0;
            }
            if (modalWindow != null) return 0;
            SetState(ProcessState.Running);
            return window.ReturnValue;
        }

        public void ShowModeless(Window window)
        {
            window.Open();
        }

        public Message WaitMessage()
        {
            if (IsYielding)
            {
                Update();
                return null;
            }
            // Clearing first means only messages that arrive after the wait starts are returned.
            if (IsRunning)
            {
                ClearMessageQueue();
                SetState(ProcessState.Waiting);
            }
            if (screen.IsClosed)
            {
                SetState(ProcessState.Running);
                return null;
            }
            // With nothing queued, the pump runs, the state goes back to Running and null is
            // returned.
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
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(appView);
            appView = null;
            base.shutdown();
        }
    }
} 
