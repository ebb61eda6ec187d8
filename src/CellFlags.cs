/*
 * Bit flags on an int; every member is one distinct bit, so members combine freely.
 */
using System;

[Flags]
internal enum CellFlags
{
	Fixed = 0x0001,
	AlwaysRecalc = 0x0002,
	FontNotExists = 0x0008,
	Changed = 0x0020,
	ChartElement = 0x2000,
	TableRowInput = 0x040000,
	TableTwoInputs = 0x080000,
	Flag20 = 0x100000,
	Flag21 = 0x200000,
}
