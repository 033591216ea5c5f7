/*
 * Carries a typed message from a sender to a recipient object and delivers it with Dispatch.
 * Delivery walks from the recipient up through its parents, and a process ends the walk.
 */
using System;

namespace BrivoZo.Liquid {

public class Message : Object {
    protected Object from = null, to = null;
    protected string type, parameters;

    public Object From {
        get { return from; }
    }

    public Object To {
        get { return to; }
    }

    public string Type {
        get { return type; }
    }

    public string Parameters {
        get { return parameters; }
    }

    public Message(Exec.Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
        return "Message (Type: \"" + type + "\", Parameters: \"" + parameters + "\")";
    }

    public void Constructor(Object from, Object to, string type, string parameters) {
        Constructor();

        this.from = from;
        this.to = to;
        this.type = type;
        this.parameters = parameters;
    }

    // Go up for anyone feeling like eavesdropping :-)
    public void Dispatch() {
        // The walk stops at the first dead object (Died nonzero) or when the parent chain ends.
        // Each live ancestor that accepts messages has its handler invoked with its own
        // LiquidClass. Because the process check sits inside the MessagesAccepted test, a process
        // that does not accept messages is passed through and the walk carries on above it.
        for (var o = to; o != null && o.Died == 0; o = o.GetParent()) {
            if (o.MessagesAccepted) {
                o.VMessageHandler(o.LiquidClass, this);

                // Stop at the first process: it provides isolation!
                if (o.IsA(LiquidClass.Process)) {
                    break;
                }
            }
        }
    }

    protected override void shutdown() {
        from = null;
        to = null;
        base.shutdown();
    }
}

}
