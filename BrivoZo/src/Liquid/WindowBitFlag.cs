/*
 * Window option bits that combine with bitwise OR; Default is -1, so it sets every bit.
 */
using System;

namespace BrivoZo.Liquid
{
	[Flags]
	public enum WindowBitFlag
	{
		None = 0,
		Default = -1,
		ThreeD = 1,
		Caption = 2,
		HasMenuBar = 4,
		MinMax = 8,
		Resizable = 16,
		UnlimitedX = 32,
		UnlimitedY = 64,
		NotClosable	= 128,
		NotCollapsable = 256,
		StartMaximized = 512 
	}
}
