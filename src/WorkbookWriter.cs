/*
 * Writes workbook properties into a property-set stream by overriding the hooks of
 * PropertySetStream. WriteDefaultProperties writes nine entries in index order: code page, author,
 * four flags, sheet names and heading pairs. TryWriteSpecialProperty rebuilds ids 12 and 13 from
 * the book's current sheets instead of using stored values, and returns false for any other id.
 * CreateSection gives section 0 an entry count that matches those nine defaults.
 */
using C1.Excel;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal class WorkbookWriter : PropertySetStream
{
	public WorkbookWriter(C1XLBook book) : base(book)
	{
	}

	protected override void WriteDefaultProperties(PropertySection section, BinaryWriter writer)
	{
		// Code page
		this.WriteSectionEntry(section, writer, 0, 1);
		// The code page comes from the process default encoding and is cast to a short.
		this.WriteProperty(writer, PropertyValueType.I2, (short)Encoding.Default.CodePage);

		// Author
		this.WriteSectionEntry(section, writer, 1, 15);
		this.WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder(this.Book.Author));

		this.WriteSectionEntry(section, writer, 2, 23);
		this.WriteProperty(writer, PropertyValueType.I4, 657985);

		this.WriteSectionEntry(section, writer, 3, 1);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		this.WriteSectionEntry(section, writer, 4, 16);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		this.WriteSectionEntry(section, writer, 5, 19);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		this.WriteSectionEntry(section, writer, 6, 22);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		// Sheet names
		this.WriteSectionEntry(section, writer, 7, 13);
		// After this raw tag and the count, each sheet name is written null-terminated, in
		// Book.Sheets order.
		writer.Write(4126);
		int sheetCount = this.Book.Sheets.Count;
		writer.Write(sheetCount);
		for (int i = 0; i < sheetCount; i++)
		{
			this.WriteString(writer, new StringBuilder(this.Book.Sheets[i].Name + "\0"));
		}

		// Heading pairs
		this.WriteSectionEntry(section, writer, 8, 12);
		writer.Write(4108);
		// Two values follow: the "Sheets" label and the sheet count it describes.
		writer.Write(2);
		this.WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder("Sheets"));
		this.WriteProperty(writer, PropertyValueType.I4, sheetCount);
	}

	protected override bool TryWriteSpecialProperty(PropertySection section, BinaryWriter writer, int id, int index, object value)
	{
		// Specific case code
		if (id == 12)
		{
			this.WriteSectionEntry(section, writer, index, id);
			writer.Write(4108);
			List<object> values = value as List<object>;
			writer.Write(values.Count);
			for (int i = 0; i < values.Count; ++i)
			{
				// Slot 1 takes the live sheet count. For example, a stored pair ["Sheets", 2] on a
				// three-sheet book is written as ["Sheets", 3].
				if (i == 1)
				{
					this.WriteProperty(writer, PropertyValueType.I4, this.Book.Sheets.Count);
				}
				else
				{
					this.WriteProperty(writer, this.GetPropertyType(values[i]), values[i]);
				}
			}
			return true;
		}
		else if (id == 13)
		{
			this.WriteSectionEntry(section, writer, index, id);
			writer.Write(4126);
			int sheetCount = this.Book.Sheets.Count;
			writer.Write(sheetCount);
			for (int i = 0; i < sheetCount; i++)
			{
				this.WriteString(writer, new StringBuilder(this.Book.Sheets[i].Name + "\0"));
			}

			return true;
		}

		// Generic method handles the rest
		return false;
	}

	protected override PropertySection CreateSection(int index)
	{
		PropertySection result;

		result = new PropertySection(this);

		if(index == 0)
		{
			// Nine matches the entries WriteDefaultProperties writes; other indexes leave
			// EntryCount unchanged.
			result.EntryCount = 9;
		}
		result.FormatId = new byte[] { 0x02, 0xD5, 0xCD, 0xD5, 0x9C, 0x2E, 0x1B, 0x10, 0x93, 0x97, 0x08, 0x00, 0x2B, 0x2C, 0xF9, 0xAE };
		return result;
	}
}
