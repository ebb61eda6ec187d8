using System;


[Flags]
internal enum StyleFlags : byte
{
	Right = 1,
	Bottom = 2,
	Normal = 4,
}
