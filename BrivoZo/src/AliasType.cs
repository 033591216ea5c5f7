namespace BrivoZo
{
	/// <summary>
	/// The kind of each entry in a compiled file's alias table, numbered as the compiler writes
	/// them (LiquidCompiler.Echoes.AliasTable).
	/// </summary>
	public enum AliasType
	{
		StandardClass = 1,
		NewClass = 2,
		Stub = 3,
		VirtualMethod = 4,
		ReservedFunction = 5
	}
}
