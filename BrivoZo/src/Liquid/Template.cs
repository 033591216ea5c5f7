/*
 * Defines a pooled Liquid object that reports itself as "Template" and adds no state or behaviour
 * beyond its base.
 */
using System;
using BrivoZo.Exec;
namespace BrivoZo.Liquid
{
public class Template : Object
{
    public Template(Sandbox sandbox, int id)
        : base(sandbox, id) { }

    public override String Inspect() { return "Template"; }

    public void Constructor()
    {
        base.Constructor();
    }

    protected override void shutdown()
    {
        base.shutdown();
    }
}
}
