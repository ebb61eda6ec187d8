using System;

[Flags]
internal enum BorderFlags : short
{
	Shrink = 0x0001,
	Wrap = 0x0010,
	ReadingLeftToRight = 0x2000,
	ReadingRightToLeft = 0x4000,
}
