/*
 * Combinable window kit bits; Default is -1, so it sets every bit, unnamed ones included.
 */
using System;

namespace BrivoZo.Liquid
{
	[Flags]
	public enum WindowKitBitFlag
	{
		None = 0,
		Default = -1,
		Switcher = 1,
		EFX = 2,
		Center = 4,
		Movable	= 8,
	}
}
