/*
 * Bit flags in a byte; every member is one distinct bit.
 */
using System;

[Flags]
internal enum PatternFlags : byte
{
	Italic = 2,
	MarginRight = 8,
	MarginTop = 16,
	Strikeout = 128,
}
