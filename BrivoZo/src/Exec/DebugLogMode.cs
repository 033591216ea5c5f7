/*
 * Debug log modes; None is zero, the default for an unset field.
 */
namespace BrivoZo.Exec
{
	public enum DebugLogMode
	{
		None = 0,
		Process,
		Object,
		GC
	}
}
