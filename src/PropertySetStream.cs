using System.IO;
using System;
using System.Text;
using System.Collections.Generic;
using C1.Excel;

/// <summary>
/// Represents a section of a property set stream.
/// </summary>
internal class PropertySection
{
	PropertySetStream owner;

	byte[] formatId;

	LinkRecord[] entries;

	int offset = -1;

	/// <summary>
	/// Creates a new <see cref="PropertySection"/> instance.
	/// </summary>
	public PropertySection(PropertySetStream document)
	{
		owner = document;
	}

	/// <summary>
	/// Gets the property set stream that owns the section.
	/// </summary>
	public PropertySetStream Owner { get { return owner; } }

	/// <summary>
	/// Gets or sets the count of properties.
	/// </summary>
	/// <value>The properties count.</value>
	public int EntryCount
	{
		get { return entries == null ? 0 : entries.Length; }
		// Setting the count replaces the array, discarding any existing entries.
		set { entries = new LinkRecord[value]; }
	}

	/// <summary>
	/// Gets or sets the FMTID that specifies the format of this property set stream.
	/// </summary>
	public byte[] FormatId
	{
		get { return formatId; }
		set { formatId = value; }
	}

	/// <summary>
	/// Gets the properties.
	/// </summary>
	public LinkRecord[] Entries
	{
		get { return entries; }
	}

	/// <summary>
	/// Gets or sets the position of section header.
	/// </summary>
	public int Offset
	{
		get { return offset; }
		set { offset = value; }
	}
}

/// <summary>
/// Represents a property set stream.
/// </summary>
internal class PropertySetStream
{
	const ushort VectorFlag = 0x1000;
	const ushort ArrayFlag = 0x2000;

	C1XLBook book;

	ushort byteOrder = 0xfffe;

	ushort formatVersion;

	uint systemIdentifier = 0x20105; // = 131333;

	byte[] clsid = new byte[16];

	PropertySection[] sections;
	bool loaded;

	/// <summary>
	/// Initializes a new instance of the <see cref="PropertySetStream"/> class.
	/// </summary>
	/// <param name="book">The book.</param>
	public PropertySetStream(C1XLBook book)
	{
		this.book = book;
	}

	/// <summary>
	/// Gets or sets the book.
	/// </summary>
	/// <value>The book instance.</value>
	public C1XLBook Book
	{
		get { return book; }
		set { book = value; }
	}

	/// <summary>
	/// Gets the sections.
	/// </summary>
	public PropertySection[] Sections { get { return sections; } }

	/// <summary>
	/// Gets the count of sections.
	/// </summary>
	public int SectionCount
	{
		get
		{
			// The getter has a side effect: with nothing loaded it creates one default section,
			// which Write depends on.
			if (sections == null)
			{
				sections = new PropertySection[1];
				sections[0] = CreateSection(0);
			}
			return sections.Length;
		}
	}

	/// <summary>
	/// Loads from the stream.
	/// </summary>
	/// <param name="reader">The reader</param>
	public void Read(BinaryReader reader)
	{
		byteOrder = reader.ReadUInt16();
		formatVersion = reader.ReadUInt16();
		systemIdentifier = reader.ReadUInt32();
		reader.Read(clsid, 0, 16);

		// Each section list item is a 16-byte format id plus a 4-byte offset, which is 20 bytes.
		int sectionsCount = CheckCount(reader, reader.ReadInt32(), 20);
		sections = new PropertySection[sectionsCount];

		int positionNext = (int)reader.BaseStream.Position;

		for (int i = 0; i < sectionsCount; i++)
		{
			reader.BaseStream.Position = positionNext;

			sections[i] = CreateSection(i);

			reader.Read(sections[i].FormatId, 0, 16);
			int position = reader.ReadInt32();
			positionNext = (int)reader.BaseStream.Position;

			//Read section header.
			reader.BaseStream.Position = position;
			reader.ReadInt32();
			// Each entry in the table is an id plus an offset, which is 8 bytes.
			sections[i].EntryCount = CheckCount(reader, reader.ReadInt32(), 8);

			int offsetPos = (int)reader.BaseStream.Position;
			for (int j = 0; j < sections[i].EntryCount; j++)
			{
				reader.BaseStream.Position = offsetPos;

				int id = reader.ReadInt32();
				int offset = reader.ReadInt32();
				offsetPos = (int)reader.BaseStream.Position;
				if (i != sections[i].EntryCount - 1)
				{
					reader.BaseStream.Position += 4;
					reader.ReadInt32();
				}

				//Go to property values
				reader.BaseStream.Position = position + offset;

				object value = null;
				PropertyValueType idType = PropertyValueType.Unknown;

				// Id 0 holds a dictionary of id and string pairs. A repeated id makes
				// Dictionary.Add throw.
				if (id == 0)
				{
					int entriesCount = CheckCount(reader, reader.ReadInt32(), 8);

					Dictionary<int, StringBuilder> properties = new Dictionary<int, StringBuilder>(entriesCount);
					for (int k = 0; k < entriesCount; k++)
					{
						int idBuiltIn = reader.ReadInt32();
						properties.Add(idBuiltIn, ReadString(reader));
					}
					value = properties;
				}
				else
				{
					idType = (PropertyValueType)reader.ReadUInt32();
					// Types from 0x1000 to 0x1FFF are vectors of the base type 0x1000 lower.
					// Variant elements each carry their own type.
					if ((ushort)idType >= VectorFlag && (ushort)idType < ArrayFlag)
					{
						PropertyValueType type = (PropertyValueType)((ushort)idType - VectorFlag);
						// An item size of 1 only ensures the count does not exceed the remaining
						// bytes.
						int count = CheckCount(reader, reader.ReadInt32(), 1);
						List<object> values = new List<object>(count);
						for (int k = 0; k < count; k++)
						{
							if (type == PropertyValueType.Variant)
							{
								values.Add(ReadValue(reader, (PropertyValueType)reader.ReadUInt32()));
							}
							else
							{
								values.Add(ReadValue(reader, type));
							}
						}
						value = values;
					}
					else
					{
						value = ReadValue(reader, idType);
					}
				}
				sections[i].Entries[j].Id = id;
				sections[i].Entries[j].Type = idType;
				sections[i].Entries[j].Value = value;
			}
			reader.BaseStream.Position = reader.BaseStream.Position + 20;
		}

		// Only after a full Read does WriteSection write the loaded entries instead of the
		// defaults.
		loaded = true;
	}

	/// <summary>
	/// Saves to the stream.
	/// </summary>
	/// <param name="writer">The writer.</param>
	public void Write(BinaryWriter writer)
	{
		writer.Write(byteOrder);
		writer.Write(formatVersion);
		writer.Write(systemIdentifier);
		writer.Write(clsid);

		int count = SectionCount;
		writer.Write(count);

		int position = -1;
		int entryPos = (int)writer.BaseStream.Position;
		for (int i = 0; i < count; i++)
		{
			if (i == 0)
			{
				// With one section, the list starts at 28 and the section at 48, after the 20-byte
				// list.
				position = (int)writer.BaseStream.Position + 20 * count;
			}
			else
			{
				// Later sections begin where the previous one ended.
				position = (int)writer.BaseStream.Position;
			}

			writer.BaseStream.Position = entryPos;
			writer.Write(sections[i].FormatId);
			writer.Write(position);
			entryPos = (int)writer.BaseStream.Position;

			writer.BaseStream.Position = position;
			// byte count
			writer.Write(-1);
			writer.Write(sections[i].EntryCount);
			sections[i].Offset = (int)writer.BaseStream.Position;

			for (int j = 0; j < sections[i].EntryCount; j++)
			{
				writer.Write(-1);
				writer.Write(-1);
			}

			WriteSection(sections[i], writer);

			WriteSectionSize(sections[i], writer);

		}
	}

	/// <summary>
	/// Writes the info section.
	/// </summary>
	/// <param name="section">The property set.</param>
	/// <param name="writer">The writer.</param>
	protected virtual void WriteSection(PropertySection section, BinaryWriter writer)
	{
		if (!loaded)
		{
			WriteDefaultProperties(section, writer);
			return;
		}

		for (int j = 0; j < section.Entries.Length; j++)
		{
			if (j > 0)
			{
				// Padding comes before each entry after the first, so the last entry is not
				// padded.
				AlignToFourBytes(writer);
			}
			int id = section.Entries[j].Id;
			PropertyValueType idType = section.Entries[j].Type;
			object value = section.Entries[j].Value;
			if (id == 0)
			{
				WriteSectionEntry(section, writer, j, id);
				Dictionary<int, StringBuilder> props = value as Dictionary<int, StringBuilder>;
				writer.Write(props.Count);
				foreach (int propId in props.Keys)
				{
					writer.Write(propId);
					WriteString(writer, props[propId]);
				}
			}
			else if (!TryWriteSpecialProperty(section, writer, id, j, value))
			{
				if ((ushort)idType >= VectorFlag && (ushort)idType < ArrayFlag)
				{
					PropertyValueType type = (PropertyValueType)((ushort)idType - VectorFlag);
					List<object> values = value as List<object>;
					WriteSectionEntry(section, writer, j, id);
					// The type is written as an int with its upper 16 bits zero.
					writer.Write((int)(ushort)idType);
					writer.Write(values.Count);
					for (int k = 0; k < values.Count; k++)
					{
						if (type == PropertyValueType.Variant)
						{
							WriteProperty(writer, GetPropertyType(values[k]), values[k]);
						}
						else
						{
							WriteValue(writer, type, values[k]);
						}
					}
				}
				else
				{
					WriteSectionEntry(section, writer, j, id);
					WriteProperty(writer, idType, value);
				}
			}
		}
	}

	/// <summary>
	/// Writes the Document Summary Infomration stream
	/// </summary>
	/// <param name="section">The section</param>
	/// <param name="writer">BinaryWriter</param>
	protected virtual void WriteDefaultProperties(PropertySection section, BinaryWriter writer)
	{
		// write CodePage
		{
			// These seven slots match the EntryCount of 7 that CreateSection gives section 0.
			WriteSectionEntry(section, writer, 0, 1);
			// A code page above 32767 wraps negative in the cast to short.
			WriteProperty(writer, PropertyValueType.I2, (short)Encoding.Default.CodePage);					// dwCodePage
		}

		// write Author
		{
			WriteSectionEntry(section, writer, 1, 4);
			// The terminator is part of the written byte count.
			WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder(Book.Author + "\0"));							// dwAuthor
		}

		// write LastAuthor
		{
			WriteSectionEntry(section, writer, 2, 8);
			WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder(Book.Author + "\0"));							// dwLastAuthor
		}

		// write AppName
		{
			WriteSectionEntry(section, writer, 3, 18);
			WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder("Microsoft Excel"));		// dwAppName
		}

		// write Created
		{
			WriteSectionEntry(section, writer, 4, 12);
			WriteProperty(writer, PropertyValueType.FileTime, DateTime.Now);				// dwCreated
		}

		// write Modified
		{
			WriteSectionEntry(section, writer, 5, 13);
			WriteProperty(writer, PropertyValueType.FileTime, DateTime.Now);				// dwModified
		}

		// write Security
		{
			WriteSectionEntry(section, writer, 6, 19);
			WriteProperty(writer, PropertyValueType.I4, 0);										// dwSecurity
		}
	}

	/// <summary>
	/// Writes the single info section.
	/// </summary>
	/// <param name="section">The property set.</param>
	/// <param name="writer">The writer.</param>
	/// <param name="index">The section index.</param>
	/// <param name="id">The section id.</param>
	/// <param name="value">The section value.</param>
	protected virtual bool TryWriteSpecialProperty(PropertySection section, BinaryWriter writer, int id, int index, object value)
	{
		// Properties that don't written
		switch (id)
		{
			// Ids 8 and 13 are rewritten on every save from the book author and the current time,
			// whatever value was loaded.
			case 8:							// LastAuthor is not conventional property
				WriteSectionEntry(section, writer, index, id);
				// still write the constant value
				WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder(Book.Author + "\0"));
				return true;
			case 13:						// Modified is not conventional property
				WriteSectionEntry(section, writer, index, id);
				// write the current time
				WriteProperty(writer, PropertyValueType.FileTime, DateTime.Now);
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Creates a section
	/// </summary>
	/// <param name="index">The section index</param>
	protected virtual PropertySection CreateSection(int index)
	{
		PropertySection section = new PropertySection(this);

		if (index == 0)
		{
			// Only section 0 gets preset slots, and every section gets the same fixed format id.
			section.EntryCount = 7;
		}

		section.FormatId = new byte[16] { 0xE0, 0x85, 0x9F, 0xF2, 0xF9, 0x4F, 0x68, 0x10, 0xAB, 0x91, 0x08, 0x00, 0x2B, 0x27, 0xB3, 0xD9 };
		return section;
	}

	/// <summary>
	/// Reads a property from stream.
	/// </summary>
	/// <param name="reader">The stream reader.</param>
	/// <param name="type">Type of the property</param>
	/// <returns>The value.</returns>
	internal object ReadValue(BinaryReader reader, PropertyValueType type)
	{
		switch (type)
		{
			case PropertyValueType.I2:
				return reader.ReadInt16();
			case PropertyValueType.I4:
				return reader.ReadInt32();
			case PropertyValueType.FileTime:
				// FromFileTime returns local time, and ToFileTime converts it back.
				return DateTime.FromFileTime(reader.ReadInt64());
			case PropertyValueType.LPStr:
				return ReadString(reader);
			case PropertyValueType.Bool:
				return reader.ReadBoolean();
			case PropertyValueType.Blob:
				int length = CheckCount(reader, reader.ReadInt32(), 1);
				byte[] bytes = new byte[length];
				reader.Read(bytes, 0, length);
				return bytes;
		}
		// An unhandled type returns null and reads nothing past the type field.
		return null;
	}

	// ensures that a count read from the stream fits into the remaining data
	private static int CheckCount(BinaryReader reader, int count, int itemSize)
	{
		long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
		// The product is taken as long so that a large count cannot overflow. For example, a count
		// of 3 with an item size of 20 needs 60 bytes remaining.
		if (count < 0 || (long)count * itemSize > remaining)
		{
			throw new EndOfStreamException();
		}
		return count;
	}

	/// <summary>
	/// Writes a property to stream
	/// </summary>
	/// <param name="type">Type of the property</param>
	/// <param name="writer">Writer</param>
	/// <param name="data">Property value</param>
	internal void WriteProperty(BinaryWriter writer, PropertyValueType type, object data)
	{
		writer.Write((int)(ushort)type);
		WriteValue(writer, type, data);
	}

	/// <summary>
	/// Writes a property to stream
	/// </summary>
	/// <param name="type">Type of the property</param>
	/// <param name="writer">Writer</param>
	/// <param name="data">Property value</param>
	internal void WriteValue(BinaryWriter writer, PropertyValueType type, object data)
	{
		switch (type)
		{
			case PropertyValueType.I2:
				writer.Write((short)data);
				break;
			case PropertyValueType.I4:
				writer.Write((int)data);
				break;
			case PropertyValueType.FileTime:
				writer.Write(((DateTime)data).ToFileTime());
				break;
			case PropertyValueType.LPStr:
				WriteString(writer, (StringBuilder)data);
				break;
			case PropertyValueType.Bool:
				writer.Write((bool)data);
				// A Bool is written as one value byte plus one zero byte.
				writer.Write((byte)(0));
				break;
			case PropertyValueType.Blob:
				byte[] bytes = (byte[])data;
				writer.Write(bytes.Length);
				writer.Write(bytes, 0, bytes.Length);
				break;
			default:
				writer.Write((byte[])data);
				break;
		}
	}

	internal PropertyValueType GetPropertyType(object value)
	{
		if (value is short)
		{
			return PropertyValueType.I2;
		}
		else if (value is int)
		{
			return PropertyValueType.I4;
		}
		else if (value is DateTime)
		{
			return PropertyValueType.FileTime;
		}
		else if (value is StringBuilder)
		{
			return PropertyValueType.LPStr;
		}
		else if (value is bool)
		{
			return PropertyValueType.Bool;
		}
		else
		{
			// Any other type falls to the raw byte-array path in WriteValue.
			return PropertyValueType.Unknown;
		}
	}

	/// <summary>
	/// Read a string value from the stream.
	/// </summary>
	/// <param name="reader"></param>
	/// <returns></returns>
	internal StringBuilder ReadString(BinaryReader reader)
	{
		// The prefix is a byte count. Encoding.Default depends on the platform, and any terminator
		// stays in the text.
		int length = CheckCount(reader, reader.ReadInt32(), 1);
		byte[] bytes = new byte[length];
		reader.Read(bytes, 0, bytes.Length);
		using (MemoryStream stream = new MemoryStream(bytes))
		using (StreamReader sr = new StreamReader(stream, Encoding.Default))
			return new StringBuilder(sr.ReadToEnd());
	}

	/// <summary>
	/// Writed a string into the stream.
	/// </summary>
	/// <param name="writer">the binary writer</param>
	/// <param name="value">the value</param>
	internal void WriteString(BinaryWriter writer, StringBuilder value)
	{
		byte[] bytes = Encoding.Default.GetBytes(value.ToString());
		writer.Write(bytes.Length);
		writer.Write(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// Writes the id and the offset of a property.
	/// </summary>
	/// <param name="section">The property set.</param>
	/// <param name="writer">The writer.</param>
	/// <param name="idPosIndex">The section index</param>
	/// <param name="idValue">The target id.</param>
	internal void WriteSectionEntry(PropertySection section, BinaryWriter writer, int idPosIndex, int idValue)
	{
		long temp = writer.BaseStream.Position;
		// Slots are 8 bytes each, starting at the table.
		writer.BaseStream.Position = section.Offset + 8 * idPosIndex;
		writer.Write(idValue);
		// Offset is taken from the section start, which lies 8 bytes before the table. For
		// example, a section at 48 with a value at 120 gives 72.
		writer.Write((int)(temp - section.Offset + 8));
		writer.BaseStream.Position = temp;
	}

	/// <summary>
	/// Writes the length of a section.
	/// </summary>
	/// <param name="section">The section.</param>
	/// <param name="writer">The writer.</param>
	internal void WriteSectionSize(PropertySection section, BinaryWriter writer)
	{
		long position = writer.BaseStream.Position;
		writer.BaseStream.Position = section.Offset - 8;
		// The size runs from the section start to the current position and lands in the section's
		// first int.
		writer.Write((int)(position - section.Offset + 8));
		writer.BaseStream.Position = position;
	}

	/// <summary>
	/// Inserts the padding.
	/// </summary>
	/// <param name="writer">The binary writer.</param>
	internal void AlignToFourBytes(BinaryWriter writer)
	{
		int padding = (int)writer.BaseStream.Position % 4;
		if (padding > 0)
		{
			// This only moves the position without writing bytes, so 50 becomes 52.
			writer.BaseStream.Position += 4 - padding;
		}
	}
}
