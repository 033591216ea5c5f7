/*
 * Exposes a snapshot of another object's identity and lifetime as named fields, filled in by
 * Refresh from the target stored in Constructor.
 */
using System;

namespace BrivoZo.Liquid {

public class ObjectInfo : Info {
    Object target;

    public ObjectInfo(Exec.Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
        return "ObjectInfo";
    }

    public void Constructor(Object target) {
        // A null target raises NullObject and returns before the parameterless Constructor runs,
        // so this info object stays uninitialised with no target.
        if (target == null) {
            RaiseError(ErrorCode.NullObject, "");
            return;
        }

        this.target = target;

        Constructor();
    }

    public override void Refresh() {
        base.Refresh();

        Object parent = target.GetParent();
        // An object with no parent reports its own id as its parentid.
        if (parent == null) {
            parent = target;
        }

        // Every Refresh overwrites these fields with the target's current values; born and died
        // are stored as doubles.
        Set("id", target.ThisId);
        Set("parentid", parent.ThisId);
        Set("processid", target.Process.ThisId);
        Set("referencecount", target.GetReferenceCount());
        Set("born", (double)target.Born);
        Set("died", (double)target.Died);
        Set("tostring", target.ToString());
    }
}

}
