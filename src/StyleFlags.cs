/*
 * Bit flags in a byte; members 1, 2 and 4 combine freely.
 */
using System;


[Flags]
internal enum StyleFlags : byte
{
	Bold = 1,
	Italic = 2,
	Strikeout = 4,
}
