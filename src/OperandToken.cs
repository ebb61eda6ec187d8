/*
 * Defines the operand tokens of a parsed formula: constants for strings, error codes, booleans,
 * 16-bit integers and doubles, plus a placeholder for an omitted argument. Each constant keeps one
 * value, writes it after the base token data in Write and reads it back in the same order in Read.
 * ByteSize counts one byte more than the value's encoded size. ToString gives the formula text of
 * the value, such as quoted strings, TRUE/FALSE and numbers in invariant culture.
 */
using System;
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

/// <summary>
/// base class for operand tokens
/// </summary>
internal abstract class OperandToken:ParsedToken
{
    public OperandToken(C1XLBook book)
        : base(book)
    {
    }
    public override bool IsOperator
    {
        get { return false; }
    }
}

/// <summary>
/// represents a missing argument in a list
/// </summary>
internal  class MissingArgToken:OperandToken
{
    public MissingArgToken(C1XLBook book)
        : base(book)
    {
    }
    public override TokenType Kind
    {
        get
        {
            return TokenType.MissArg;
        }
    }

    public override string ToString()
    {
        // A single space, which FunctionToken's argument joining trims to nothing, leaving an
        // empty slot such as 'F(1,)'.
        return " ";
    }
}

/// <summary>
/// represents a string
/// </summary>
internal  class StringToken:OperandToken
{
    /// <summary>
    /// Commas are held as '\0' characters, and Value converts them back, so callers only ever see
    /// commas.
    /// </summary>
    private string str;

    public StringToken(C1XLBook book)
        : base(book)
    {
    }

    public StringToken(C1XLBook book, string value)
        : base(book)
    {
        str = value;
    }

    /// <summary>
    /// the string value
    /// </summary>
    public string Value
    {
        get
        {
            // A null value reads as an empty string.
            if (str != null)
                return str.Replace('\0', ',');
            return string.Empty;
        }
        set
        {
            str = value != null ? value.Replace(',', '\0') : null;
        }
    }

    public override int ByteSize
    {
        get
        {
            // The length is stored at one byte at the beginning
            // followed by beginning with a one byte option flag:
            // If the
            // 1 bit is set the string is Unicode (WCHAR), else ASCII (char)
            string v = Value;
            // The length field is one byte, so only the first 255 characters count; any character
            // above 127 costs two bytes per character, e.g. 'abc' gives 3 + 3 = 6 and a
            // one-character 'é' gives 2 + 3 = 5.
            v = v.Substring(0, Math.Min(v.Length, 255));
            bool IsUnicode = IsUnicodeString(v);
            return (v.Length) * (IsUnicode ? 2 : 1) + 3;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Str;
        }
    }

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        int len = reader.ReadByte();
        byte b = reader.ReadByte();
        bool IsUnicode = (b & 0x01) != 0;
        // The buffer is consumed before the zero-length check; a zero length then returns early
        // and leaves str as it was, which Value shows as empty for a fresh token.
        byte[] arr = new byte[IsUnicode ? 2 * len : len];
        reader.Read(arr, 0, arr.Length);
        if (0 == len)
        {
            return;
        }
        System.Text.Encoding enc = IsUnicode ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;
        using (MemoryStream sIn = new MemoryStream(arr))
        using (StreamReader sr = new StreamReader(sIn, enc))
        {
           str = sr.ReadToEnd();
        }
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        string v = (str == null ? string.Empty : str);
        int srcLen = v.Length;
        // Truncated to 255 characters, because the length must fit the single byte written next.
        v = v.Substring(0, Math.Min(srcLen, 255));
        int len = v.Length;
        bool IsUnicode = IsUnicodeString(v);
        writer.Write((byte)len);
        writer.Write((byte)(IsUnicode ? 1 : 0));
        if (0 == len)
        {
            return;
        }
        // With Encoding.Unicode, StreamWriter first emits a two-byte byte-order mark, so the
        // buffer reserves two extra bytes and the write below skips them; ASCII has no mark and
        // needs no room for one.
        byte[] arr = new byte[IsUnicode ? 2 + 2 * len : len];
        System.Text.Encoding enc = IsUnicode ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;
        using (MemoryStream sIn = new MemoryStream(arr))
        using (StreamWriter sr = new StreamWriter(sIn, enc))
        {
            sr.Write(v);
        }
        writer.Write(arr, IsUnicode ? 2 : 0, IsUnicode ? 2 * len : len);
    }

    public override string ToString()
    {
        return "\"" + Value + "\"";
    }

    private static bool IsUnicodeString(string str)
    {
        for (int i = 0; i < str.Length; i++)
        {
            // Any code point above 127 switches the whole string to two-byte encoding.
            if (str[i] > 127)
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// represents an Excel error value (#DIV/0! or the like)
/// </summary>
internal  class ErrorToken:OperandToken
{
    private byte err;

    public ErrorToken(C1XLBook book)
        : base(book)
    {
    }

    public ErrorToken(C1XLBook book, byte value)
        : base(book)
    {
        err = value;
    }

    /// <summary>
    /// the error value
    /// </summary>
    public byte Value
    {
        get
        {
            return err;
        }
        set
        {
            err = value;
        }
    }

    public override int ByteSize
    {
        get
        {
            return 2;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Err;
        }
    }

    #region IFormulaSerialization Members

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        err = reader.ReadByte();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write(err);
    }
    #endregion

    public override string ToString()
    {
        // The text is the message of the exception that XLCell maps this code to.
        return XLCell.ToErrorException(err).Message;
    }
}

/// <summary>
/// represents a boolean constant ("TRUE" and "FALSE" in Excel)
/// </summary>
internal  class BoolToken:OperandToken
{
    private bool b;

    public BoolToken(C1XLBook book)
        : base(book)
    {
    }

    public BoolToken(C1XLBook book, bool value)
        : base(book)
    {
        b = value;
    }

    /// <summary>
    /// the actual value
    /// </summary>
    public bool Value
    {
        get
        {
            return b;
        }
        set
        {
            b = value;
        }
    }

    public override int ByteSize
    {
        get
        {
            return 2;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Bool;
        }
    }

    #region IFormulaSerialization Members

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        // Reads one byte, and any nonzero value reads as true.
        b = reader.ReadBoolean();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write(b);
    }
    #endregion

    public override string ToString()
    {
        return (b?"TRUE":"FALSE");
    }
}

/// <summary>
/// represents an (integer) constant
/// </summary>
internal  class IntToken:OperandToken
{
    private int i;
    public IntToken(C1XLBook book)
        : base(book)
    {
    }

    public IntToken(C1XLBook book, int value)
        : base(book)
    {
        i = value;
    }

    /// <summary>
    /// the integer
    /// </summary>
    public int Value
    {
        get
        {
            return i;
        }
        set
        {
            i = value;
        }
    }

    public override int ByteSize
    {
        get
        {
            return 3;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Int;
        }
    }

    #region IFormulaSerialization Members

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        // Stored as unsigned 16 bits: Write casts to short, so 40000 goes out as -25536 and reads
        // back as 40000, while values outside 0..65535 do not round-trip.
        i = reader.ReadUInt16();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write((short)i);
    }
    #endregion

    public override string ToString()
    {
        return i.ToString();
    }
}

/// <summary>
/// represents a floating-point (double) constant
/// </summary>
internal  class NumberToken:OperandToken
{
    private double d;

    public NumberToken(C1XLBook book)
        : base(book)
    {
    }

    public NumberToken(C1XLBook book, double value)
        : base(book)
    {
        d = value;
    }

    /// <summary>
    /// the value
    /// </summary>
    public double Value
    {
        get
        {
            return d;
        }
        set
        {
            d = value;
        }
    }


    public override int ByteSize
    {
        get
        {
            return 9;
        }
    }

    public override TokenType Kind
    {
        get
        {
            return TokenType.Num;
        }
    }

    #region IFormulaSerialization Members

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
       d=reader.ReadDouble();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write(d);
    }
    #endregion

    public override string ToString()
    {
        // G15 with the invariant culture gives at most 15 significant digits and a '.' separator,
        // so 0.1 + 0.2 prints as '0.3'.
        return d.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
    }
}
