using BrivoZo.Exec;
using BrivoZo.Exec.Core;
using OpenTK;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Has no members beyond a parameterless constructor.
    /// </summary>
    public class Library
    {
        public Library()
        {
        }
    }
}
