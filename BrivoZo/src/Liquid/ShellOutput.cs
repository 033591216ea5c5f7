/*
 * Reports itself as ShellOutput, and its parameterless Constructor passes -1, so the buffer skips
 * the line-count range check.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class ShellOutput : ShellBuffer
    {
        #region CONSTRUCTORS
        public ShellOutput(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }
        #endregion

        #region METHODS
        public override string Inspect()
        {
            return "ShellOutput";
        }

        public void Constructor()
        {
            Constructor(-1);
        }
        #endregion
    }
}
