/*
 * Declares an empty Library class with only a parameterless constructor.
 */
using BrivoZo.Exec;
using OpenTK;

namespace BrivoZo.Liquid
{
    public class Library
    {
        public Library()
        {
        }
    }
}
