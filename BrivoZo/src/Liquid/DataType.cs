/*
 * Content data kinds numbered from zero, with None first and Other last.
 */
namespace BrivoZo.Liquid
{
	public enum DataType
	{
		None,
		Text,
		RichText,
		Code,
		BasicCode,
		SqlCode,
		Palette,
		Image,
		TileSet,
		TileMap,
		TextMap,
		Font,
		Sound,
		Widget,
		Other
	}
}
