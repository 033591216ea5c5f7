using BrivoZo.Exec;

namespace BrivoZo
{
    /// <summary>
    /// A native routine as the virtual machine calls it: the class it was reached through, the
    /// object in a0, and the process stack with its top. The caller pushes the arguments and pops
    /// them after the call; the routine pushes only its result, moving sp.
    /// </summary>
    public delegate void FunctionDelegate(Sandbox sandbox, Liquid.Process process, LiquidClass liquidClass, int a0, int[] stack, ref int sp);
}
