using System.Collections.ObjectModel;

namespace C1.Excel
{
	/// <summary>
	/// Represents a array of XLDataValidation
	/// </summary>
	public class XLDataValidationCollection : Collection<XLDataValidation>
	{
		private int _unused = 0;
		private XLSheet _sheet;
		private bool _disablePrompts;
		private int _xWindow;
		private int _yWindow;
		private int _objId;
		internal XLDataValidationCollection(XLSheet book)
		{
			ObjectId = -1;
			Sheet = book;
		}
		/// <summary>
		/// Gets the sheet that owns this collection
		/// </summary>
		public XLSheet Sheet
		{
			get { return _sheet; }
			private set { _sheet = value; }
		}
		/// <summary>
		/// Gets or sets value indicating whether to disable prompts
		/// </summary>
		public bool DisablePrompts
		{
			get { return _disablePrompts; }
			set { _disablePrompts = value; }
		}
		/// <summary>
		/// Gets or sets X coordinate of prompt box
		/// </summary>
		public int XWindow
		{
			get { return _xWindow; }
			set { _xWindow = value; }
		}
		/// <summary>
		/// Gets or sets Y coordinate of prompt box
		/// </summary>
		public int YWindow
		{
			get { return _yWindow; }
			set { _yWindow = value; }
		}
		/// <summary>
		/// Gets object's ID
		/// </summary>
		public int ObjectId
		{
			get { return _objId; }
			set { _objId = value; }
		}
		internal XLDataValidationCollection CloneFor(XLSheet sheet)
		{
			var result = new XLDataValidationCollection(sheet);
			foreach (var dv in this)
			{
				result.Add(dv.Clone());
			}
			return result;
		}
		internal void ReadRecords(BiffReader reader)
		{
			switch (reader.RecordType)
			{
				case WorksheetFunction.DVal:	// HEADER RECORD IN THE BIFF8
					reader.ReadBytes(10);
					ObjectId = reader.ReadInt32();
					_unused = reader.ReadInt32();
					break;
				case WorksheetFunction.DV:
					XLDataValidation dv = new XLDataValidation(Sheet.Book);
					dv.ReadRecord(reader);
					Add(dv);
					break;
				default:
					break;
			}
		}
		internal void WriteRecords(BiffWriter recorder)
		{
			if (Count <= 0)
				return;
			recorder.BeginRecord(WorksheetFunction.DVal);
			for (int i = 0; i < 10; i++)
				recorder.WriteByte((byte)0); //unknown, set to 0
			recorder.WriteInt32(ObjectId);
			recorder.WriteInt32(Count);
			recorder.EndRecord();

			for (int i = 0; i < Count; i++)
			{
				this[i].WriteRecord(recorder);
			}
		}
	}
}
