/*
 * Holds an inline constant array of booleans, numbers, strings, error codes and empty entries,
 * stored row by row in one flat list. Text is fed in one item at a time through ParseValue, and
 * ToString renders the array as {a,b;c,d}. Read and Write only handle the fixed token bytes. The
 * array contents go through ReadArray and WriteArray, which use a column-count byte, a row-count
 * word and a tagged entry per value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using C1.Excel;
using C1.Excel.Tokens;

internal class ArrayToken : TokenBase
{
	/// <summary>
	/// Flat row-major list in which entry (i, j) sits at i * Columns + j. Printing or writing needs
	/// at least Rows * Columns entries.
	/// </summary>
	private List<object> values;
	private int rows;
	private int columns;

	public ArrayToken(C1XLBook book)
	  : base(book)
	{
		// Starts as 1 by 1 with no values, so at least one value must be added before printing or
		// writing.
		base.Class = StepKind.Array;
		this.values = new List<object>();
		this.Columns = 1;
		this.Rows = 1;
	}

	public int Rows
	{
		get
		{
			return this.rows;
		}
		set
		{
			this.rows = value;
		}
	}

	public int Columns
	{
		get
		{
			return this.columns;
		}
		set
		{
			this.columns = value;
		}
	}

	public override TokenType Kind
	{
		get
		{
			return TokenType.Array;
		}
	}

	public override int ByteSize
	{
		get
		{
			return 8;
		}
	}

	public override void Read(BinaryReader reader)
	{
		base.Read(reader);
		// Skips the seven bytes that Write emits after the base part.
		reader.BaseStream.Position += 7;
	}

	public override void Write(BinaryWriter writer)
	{
		base.Write(writer);
		writer.Write((byte)1);
		for (int i = 0; i < 6; i++)
		{
			writer.Write((byte)0);
		}
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append('{');
		for (int i = 0; i < this.Rows; i++)
		{
			if (i > 0)
			{
				stringBuilder.Append(';');
			}
			for (int j = 0; j < this.Columns; j++)
			{
				if (j > 0)
				{
					stringBuilder.Append(',');
				}
				// Row-major lookup: in a 2 by 3 array, the item in row 1, column 2 is at 1 * 3 + 2
				// = 5.
				int index = i * this.Columns + j;
				object value = this.values[index];
				// Null and strings print quoted with inner quotes doubled, so an empty entry shows
				// as two quote marks. Byte values are error codes: 42 prints as #N/A, and the
				// others take the message of the exception that XLCell.ToErrorException builds.
				if (value == null || value is string)
					stringBuilder.Append('"').Append(((string)value ?? string.Empty).Replace("\"", "\"\"")).Append('"');
				else if (value is byte)
					stringBuilder.Append((byte)value == 42 ? "#N/A" : XLCell.ToErrorException((byte)value).Message);
				else
					stringBuilder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Booleans match case-insensitively. Error names must match exactly, without the leading #,
	/// and each is stored as its own byte code. Empty text becomes null, and any other text is kept
	/// as a string. A null argument throws on ToLower.
	/// </summary>
	public void ParseValue(string text)
	{
		if (text.ToLower().Equals("true"))
		{
			this.values.Add(true);
			return;
		}
		if (text.ToLower().Equals("false"))
		{
			this.values.Add(false);
			return;
		}
		// The pattern accepts an optional minus sign followed by digits, digits with a fraction,
		// or a bare fraction such as .5. Text with an exponent or a plus sign falls through and is
		// stored as a string.
		if (ArrayToken.numberPattern.IsMatch(text))
		{
			this.values.Add(Convert.ToDouble(text, CultureInfo.InvariantCulture));
			return;
		}
		if (text.Equals("NULL"))
		{
			this.values.Add((byte)0);
			return;
		}
		if (text.Equals("DIV"))
		{
			this.values.Add((byte)7);
			return;
		}
		if (text.Equals("VALUE"))
		{
			this.values.Add((byte)15);
			return;
		}
		if (text.Equals("REF"))
		{
			this.values.Add((byte)23);
			return;
		}
		if (text.Equals("NAME"))
		{
			this.values.Add((byte)29);
			return;
		}
		if (text.Equals("NUM"))
		{
			this.values.Add((byte)36);
			return;
		}
		if (text.Equals("N/A"))
		{
			this.values.Add((byte)42);
			return;
		}
		if (!string.IsNullOrEmpty(text))
		{
			this.values.Add(text);
			return;
		}
		this.values.Add(null);
	}

	/// <summary>
	/// Fixed entries take a type byte plus eight data bytes. A string takes the type byte plus its
	/// encoded length, which WriteText measures without writing.
	/// </summary>
	private int GetValueSize(object value)
	{
		if (value == null || value is bool || value is byte || value is double)
		{
			return 9;
		}
		if (value is string)
		{
			return 1 + this.WriteText(null, (string)value);
		}
		return 5;
	}

	private int TotalSize
	{
		get
		{
			// Starts at 3 for the column byte and row word that WriteArray puts first.
			int size = 3;
			for (int i = 0; i < this.values.Count; i++)
			{
				size += this.GetValueSize(this.values[i]);
			}
			return size;
		}
	}

	internal void ReadArray(BinaryReader reader)
	{
		// Both counts are stored minus one, so a stored 0 means one column or one row.
		this.Columns = reader.ReadByte() + 1;
		this.Rows = reader.ReadUInt16() + 1;
		int count = this.Columns * this.Rows;
		// Stops at the first entry with an unknown type, leaving fewer values than Rows * Columns.
		for (int i = 0; i < count && this.ReadValue(i, reader); i++)
		{
		}
	}

	internal bool ReadValue(int index, BinaryReader reader)
	{
		object value = null;
		switch ((Options)reader.ReadByte())
		{
			case Options.None:
				// An empty entry still occupies eight bytes and is added as null.
				reader.BaseStream.Position += 8;
				break;
			case Options.Number:
				value = reader.ReadDouble();
				break;
			case Options.String:
				value = this.ReadText(reader);
				break;
			case Options.Boolean:
				value = reader.ReadBoolean();
				reader.BaseStream.Position += 7;
				break;
			case Options.Error:
				value = reader.ReadByte();
				reader.BaseStream.Position += 7;
				break;
			default:
				// An unknown type skips only four bytes and ends the array read.
				reader.BaseStream.Position += 4;
				return false;
		}
		this.values.Add(value);
		return true;
	}

	internal void WriteArray(BinaryWriter writer)
	{
		writer.Write((byte)(this.Columns - 1));
		writer.Write((ushort)(this.Rows - 1));
		int count = this.Columns * this.Rows;
		for (int i = 0; i < count; i++)
		{
			this.WriteValue(i, writer);
		}
	}

	/// <summary>
	/// Mirrors ReadValue: a type byte, then eight bytes for null, number, boolean and error
	/// entries, or an encoded string. A value of any other type writes nothing.
	/// </summary>
	internal void WriteValue(int index, BinaryWriter writer)
	{
		object value = this.values[index];
		if (value == null)
		{
			writer.Write((byte)0);
			for (int i = 0; i < 8; i++)
			{
				writer.Write((byte)0);
			}
		}
		else if (value is double)
		{
			writer.Write((byte)1);
			writer.Write((double)value);
		}
		else if (value is string)
		{
			writer.Write((byte)2);
			this.WriteText(writer, (string)value);
		}
		else if (value is bool)
		{
			writer.Write((byte)4);
			writer.Write((bool)value);
			for (int i = 0; i < 7; i++)
			{
				writer.Write((byte)0);
			}
		}
		else
		{
			if (!(value is byte))
				return;
			writer.Write((byte)16);
			writer.Write((byte)value);
			for (int i = 0; i < 7; i++)
			{
				writer.Write((byte)0);
			}
		}
	}

	private string ReadText(BinaryReader reader)
	{
		BiffReader biffReader = new BiffReader(reader.BaseStream, WorksheetFunction.Blank);
		return biffReader.ReadString();
	}

	/// <summary>
	/// With a null writer the text is only measured, which is how GetValueSize sizes strings. The
	/// size is the whole record the BiffWriter produced in memory, not just the characters.
	/// </summary>
	private int WriteText(BinaryWriter writer, string text)
	{
		int size = 0;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			BiffWriter biffWriter = new BiffWriter(memoryStream, -1L);
			biffWriter.BeginRecord(WorksheetFunction.String);
			biffWriter.WriteEncodedString(text, true);
			biffWriter.EndRecord();
			size = (int)memoryStream.Length;
			if (writer != null)
				writer.Write(memoryStream.ToArray());
		}
		return size;
	}

	private static Regex numberPattern = new Regex("^-?(\\d+(\\.\\d+)?|\\.\\d+)$", RegexOptions.Singleline);
}
