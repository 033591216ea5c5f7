namespace BrivoZo
{
	/// <summary>
	/// Named colours as 0xAABBGGRR values.
	/// </summary>
	public enum ColorTypes : uint
	{
		Black = 0xFF000000,
		White = 0xFFFFFFFF
	}

	public static class ColorTypesExtensions
	{
		public static uint CastToUInt(this ColorTypes color)
		{
			return (uint)color;
		}
	}
}
