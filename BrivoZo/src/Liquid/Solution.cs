/*
 * A Project whose Inspect output shows the solution's name; its shutdown only defers to the base.
 */
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
  public class Solution : Project
  {
    public Solution(Sandbox sandbox, int id)
      : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
      return "Solution (Name: \"" + name + "\")";
    }

    protected override void shutdown()
    {
      base.shutdown();
    }
  }

}
