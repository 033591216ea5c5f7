/*
 * Empty class with a public parameterless constructor and no members.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class TSrc
    {
        public TSrc()
        {
        }
    }
}
