using System;

/// <summary>
/// Option bits of the BIFF8 PtgAttr token.
/// </summary>
[Flags]
internal enum TokenDataType : byte
{
	/// <summary>
	/// Each member is one bit, so options combine with |.
	/// </summary>
	semi = 0x01,
	_if = 0x02,
	choose = 0x04,
	space = 0x08,
	sum = 0x10,
	baxcel = 0x20,
	mem = 0x40,
}
