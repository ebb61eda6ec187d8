/*
 * Bit flags held in a short; each member is a single separate bit.
 */
using System;

[Flags]
internal enum BorderFlags : short
{
	VisibleFlag = 0x0001,
	DefaultFormattedFlag = 0x0010,
	HaveSpt = 0x2000,
	HaveAnchor = 0x4000,
}
