/*
 * Flags in which Both is the union of the two split bits.
 */
using System;

[Flags]
internal enum SheetScope
{
	None = 0x0000,
	VerticalSplit = 0x0001,
	HorizontalSplit = 0x0002,
	Both = 0x0003,
}
