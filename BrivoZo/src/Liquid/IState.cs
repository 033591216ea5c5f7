/*
 * Contract for a state that consumes one character and returns the next state, plus a terminator
 * flag.
 */
namespace BrivoZo.Liquid
{
	public interface IState
	{
		IState Process(char ch);
		bool IsTerminator { get; }
	}
}
