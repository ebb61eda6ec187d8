/*
 * Bit flags stored in one byte; Unmodified equals all four named bits combined.
 */
using System;

       [Flags]
       internal enum AlignFlags : byte
       {
               LeftTopBorder = 0x02,
               DrLeftBottomBorder = 0x08,
               RightPosBorder = 0x10,
               DrRightTopBorder = 0x80,
               Unmodified = 0x9A
       }
