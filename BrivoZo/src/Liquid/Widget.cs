/*
 * Gives a widget process its message-loop operations on top of WidgetKit. Evolve and EvolveOnce
 * move the process between running and waiting, drain the queue by dispatching and freeing each
 * message, and then call Update. WaitMessage instead hands a single message back to the caller.
 * Messages are pooled objects, so the ones the widget consumes itself are freed through the
 * sandbox pool.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid
{
public class Widget : WidgetKit
{
    public Widget(Sandbox sandbox, int id)
        : base(sandbox, id)
    { }

    public override string Inspect() { return "Widget \"" + name + "\""; }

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

    protected override void setLiquidClass() { name = "Widget"; }

    void init()
    {
    }

    public void ClearMessageQueue()
    {
        while (messageQueue.Count != 0)
        {
            Message msg = messageQueue.Dequeue();
            sandbox.ObjectPool.Free(msg);
        }
    }

    /// <summary>
    /// Returns null on an empty queue. Unlike ClearMessageQueue, it does not free the dequeued
    /// message.
    /// </summary>
    public Message DequeueMessage()
    {
        if (messageQueue.Count == 0)
            return null;
        return messageQueue.Dequeue();
    }

    public void Evolve()
    {
        // A yielding process only updates. A running process is put into waiting while the queue
        // drains, and each later exit sets it back to running.
        if (IsYielding)
        {
            Update();
            return;
        }
        else if (IsRunning)
            SetState(ProcessState.Waiting);

        // When the window is closed, queued messages are left untouched.
        if (view.Window != null && view.Window.IsClosed)
        {
            SetState(ProcessState.Running);
            return;
        }

        while (messageQueue.Count != 0)
        {
            Message msg = messageQueue.Dequeue();
            // A keyDown message whose parameters are "27" is freed without being dispatched and
            // ends the drain, leaving any later messages in the queue.
            if (msg.Type == "keyDown" && msg.Parameters == "27")
            {
                sandbox.ObjectPool.Free(msg);
                SetState(ProcessState.Running);
                return;
            }
            msg.Dispatch();
            sandbox.ObjectPool.Free(msg);
        }
        SetState(ProcessState.Running);
        Update();
    }

    public void EvolveOnce()
    {
        // Differs from Evolve only here: a waiting process is just set back to running, and
        // nothing is dispatched.
        if (IsWaiting)
        {
            SetState(ProcessState.Running);
            return;
        }
        else if (IsYielding)
        {
            Update();
            return;
        }
        else if (IsRunning)
            SetState(ProcessState.Waiting);

        if (view.Window != null && view.Window.IsClosed)
        {
            SetState(ProcessState.Running);
            return;
        }
        while (messageQueue.Count != 0)
        {
            Message msg = messageQueue.Dequeue();
            if (msg.Type == "keyDown" && msg.Parameters == "27")
            {
                sandbox.ObjectPool.Free(msg);
                SetState(ProcessState.Running);
                return;
            }
            msg.Dispatch();
            sandbox.ObjectPool.Free(msg);
        }
        SetState(ProcessState.Running);
        Update();
    }

    public bool IsMessageQueueEmpty()
    {
        if (messageQueue.Count == 0)
            return true;
        return false;
    }

    /// <summary>
    /// Leaves the message in the queue and takes an extra pool reference on it for the caller.
    /// </summary>
    public Message PeekMessage()
    {
        Message msg = messageQueue.Count != 0 ? messageQueue.Peek() : null;
        sandbox.ObjectPool.Copy(msg);
        return msg;
    }

    /// <summary>
    /// Messages pending when a running process starts to wait are discarded. With an empty queue
    /// the message pump runs and null is returned, so callers loop until a message arrives;
    /// otherwise the next message is dequeued.
    /// </summary>
    public Message WaitMessage()
    {
        if (IsYielding)
        {
            Update();
            return null;
        }
        else if (IsRunning)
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
}
}
