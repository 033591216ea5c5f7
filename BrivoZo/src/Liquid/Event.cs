/*
 * Records one event: the object it came from plus free-form type and parameter strings, set once
 * by Constructor after the base initialisation.
 */
using System;

namespace BrivoZo.Liquid { 

public class Event : Object {
    protected Object from = null;
    protected string type;
    protected string parameters;

    public Object From {
        get { return from; }
    }

    public string Type {
        get { return type; }
    }

    public string Parameters {
        get { return parameters; }
    }

    public Event(Exec.Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
        return "Event (Type: \"" + type + "\", Parameters: \"" + parameters + "\")";
    }

    public void Constructor(Object from, string type, string parameters) {
        Constructor();

        this.from = from;
        this.type = type;
        this.parameters = parameters;
    }

    protected override void shutdown() {
        // Releasing the source object here keeps a finished event from holding a reference to it.
        from = null;
        base.shutdown();
    }
}

}
