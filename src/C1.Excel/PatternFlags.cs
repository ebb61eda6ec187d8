using System;

[Flags]
internal enum PatternFlags : byte
{
	MarginLeft = 2,
	MarginRight = 8,
	MarginTop = 16,
	MarginBottom = 128,
}
