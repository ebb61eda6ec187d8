/*
 * Bit flags in a short; each member is one separate bit.
 */
using System;

[Flags]
internal enum FontFlags : short
{
	Locked = 1,
	Hidden = 2,
	WrapText = 4,
	Option16 = 16,
	Thick = 128,
	FillPattern = 256,
	Option512 = 512,
	LeftBorderStyle = 1024
}
