/*
 * Adds process-specific fields to the ObjectInfo snapshot, keeping its own Process-typed reference
 * to the same target that the base class stores as an Object.
 */
namespace BrivoZo.Liquid {
public class ProcessInfo : ObjectInfo {
    Process target;

    public ProcessInfo(Exec.Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
        return "ProcessInfo";
    }

    public void Constructor(Process target) {
        if (target == null) {
            RaiseError(ErrorCode.NullObject, "");
            return;
        }

        this.target = target;

        // The base Constructor stores the same target, runs the shared initialisation and repeats
        // the null check.
        base.Constructor(target);
    }

    public override void Refresh() {
        // The base fields (id, parentid and the rest) are written first, and the process fields
        // are then added alongside them.
        base.Refresh();

        Set("name", target.Name);
        Set("state", target.PCB.State.ToString());
        Set("starttime", (double)target.StartTime);
        Set("endtime", (double)target.EndTime);
        Set("errorcode", target.ErrorCode.ToString());
        Set("exitcode", target.ExitCode);
    }
}

}
