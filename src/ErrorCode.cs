/*
 * Byte-sized codes; 10, 21 to 24 and 26 to 29 have no member, so casts of those values give
 * unnamed results.
 */
using System;

internal enum ErrorCode : byte
{
	Blank = 0,
	Boolean = 1,
	Error = 2,
	Formula = 3,
	Numeric = 4,
	String = 5,
	Type6 = 6,
	Type7 = 7,
	Type8 = 8,
	RFormula = 9,
	Type11 = 11,
	Type12 = 12,
	Type13 = 13,
	Num = 14,
	Type15 = 15,
	Type16 = 16,
	Type17 = 17,
	Type18 = 18,
	SFormula = 19,
	Type20 = 20,
	Date = 25,
	Sst = 30
}
