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

	protected override void WriteDefaultProperties(PropertySection nodeInfo, BinaryWriter writer)
	{
		// Code page
		this.WriteSectionEntry(nodeInfo, writer, 0, 1);
		this.WriteProperty(writer, PropertyValueType.I2, (short)Encoding.Default.CodePage);

		// Author
		this.WriteSectionEntry(nodeInfo, writer, 1, 15);
		this.WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder(this.Book.Author));

		this.WriteSectionEntry(nodeInfo, writer, 2, 23);
		this.WriteProperty(writer, PropertyValueType.I4, (int)657985);

		this.WriteSectionEntry(nodeInfo, writer, 3, 1);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		this.WriteSectionEntry(nodeInfo, writer, 4, 16);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		this.WriteSectionEntry(nodeInfo, writer, 5, 19);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		this.WriteSectionEntry(nodeInfo, writer, 6, 22);
		this.WriteProperty(writer, PropertyValueType.Bool, false);

		// Sheet names
		this.WriteSectionEntry(nodeInfo, writer, 7, 13);
		writer.Write(4126);
		int cp = this.Book.Sheets.Count;
		writer.Write(cp);
		for (int i = 0; i < cp; i++)
		{
			this.WriteString(writer, new StringBuilder(this.Book.Sheets[i].Name + "\0"));
		}

		// Heading pairs
		this.WriteSectionEntry(nodeInfo, writer, 8, 12);
		writer.Write(4108);
		writer.Write(2);
		this.WriteProperty(writer, PropertyValueType.LPStr, new StringBuilder("Sheets"));
		this.WriteProperty(writer, PropertyValueType.I4, cp);
	}

	protected override bool TryWriteSpecialProperty(PropertySection nodeInfo, BinaryWriter writer, int treeId, int nodeId, object elementInfo)
	{
		// Specific case code
		if (treeId == 12)
		{
			this.WriteSectionEntry(nodeInfo, writer, nodeId, treeId);
			writer.Write(4108);
			List<object> values = elementInfo as List<object>;
			writer.Write(values.Count);
			for (int i = 0; i < values.Count; ++i)
			{
				if (i == 1)
				{
					this.WriteProperty(writer, PropertyValueType.I4, (int)this.Book.Sheets.Count);
				}
				else
				{
					this.WriteProperty(writer, this.GetPropertyType(values[i]), values[i]);
				}
			}
			return true;
		}
		else if (treeId == 13)
		{
			this.WriteSectionEntry(nodeInfo, writer, nodeId, treeId);
			writer.Write(4126);
			int cp = this.Book.Sheets.Count;
			writer.Write(cp);
			for (int i = 0; i < cp; i++)
			{
				this.WriteString(writer, new StringBuilder(this.Book.Sheets[i].Name + "\0"));
			}

			return true;
		}

		// Generic method handles the rest
		return false;
	}

	protected override PropertySection CreateSection(int serSortPos)
	{
		PropertySection result;

		result = new PropertySection(this);

		if(serSortPos == 0)
		{
			result.EntryCount = 9;
		}
		result.FormatId = new byte[] { 0x02, 0xD5, 0xCD, 0xD5, 0x9C, 0x2E, 0x1B, 0x10, 0x93, 0x97, 0x08, 0x00, 0x2B, 0x2C, 0xF9, 0xAE };
		return result;
	}
}
