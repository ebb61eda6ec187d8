using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace C1.Excel
{
	/// <summary>
	/// Represents the collection of the cell comments.
	/// </summary>
	public class XLCommentCollection : System.Collections.IEnumerable
	{
		private XLSheet _sheet;
        private List<XLComment> _list;

		internal XLCommentCollection(XLSheet sheet)
		{
            _list = new List<XLComment>();
            _sheet = sheet;
		}

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
            return _list.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Gets the number of comment in the collection.
		/// </summary>
		public int Count
		{
			get
			{
				return _list.Count;
			}
		}

		/// <summary>
		/// Gets the worksheet that owns the comments.
		/// </summary>
		public XLSheet Sheet
		{
			get
			{
				return _sheet;
			}
		}

		/// <summary>
		/// Gets the <see cref="XLComment"/> object at the specified index.
		/// </summary>
		/// <param name="index">Zero-based index of the comment to get.</param>
		/// <returns>The <see cref="XLComment"/> object at the specified index.</returns>
		public XLComment this[int index]
		{
			get { return _list[index]; }
		}

		/// <summary>
		/// Removes all cell comments from the collection.
		/// </summary>
		public void Clear()
		{
            _list.Clear();
		}

		/// <summary>
		/// Determines whether a cell comment is in the collection.
		/// </summary>
		/// <param name="comment">The <see cref="XLComment"/> to locate in the collection.</param>
		/// <returns>true if cell comment is found in the collection; otherwise, false.</returns>
		public bool Contains(XLComment comment)
		{
			return _list.Contains(comment);
		}

		/// <summary>
		/// Gets the zero-based index of the specified <see cref="XLComment"/> object.
		/// </summary>
		/// <param name="comment">The item to locate in the <see cref="XLCommentCollection"/>. 
		/// The value can be null for reference types.</param>
		/// <returns>The index of the specified item if it is found in the list; otherwise, -1.</returns>
		public int IndexOf(XLComment comment)
		{
			return _list.IndexOf(comment);
		}

		/// <summary>
		/// Removes the specified cell comment from the collection.
		/// </summary>
		/// <param name="comment">The item to remove from the <see cref="XLCommentCollection"/>. 
		/// The value can be null for reference types.</param>
		/// <remarks>If the comment does not exist in the collection, nothing happens.</remarks>
		public void Remove(XLComment comment)
		{
            _list.Remove(comment);
		}

		/// <summary>
		/// Removes the cell comment at the specified index from the collection.
		/// </summary>
		/// <param name="index">Zero-based index value that identifies cell comment to remove.</param>
		public void RemoveAt(int index)
		{
			_list.RemoveAt(index);
		}

		/// <summary>
		/// Adds specified cell comment to the end of the collection.
		/// </summary>
		/// <param name="comment">The <see cref="XLComment"/> object that represents the comment to add.</param>
		/// <returns>The <see cref="XLComment"/> object added.</returns>
		/// <remarks>Comment is inserted at the specified <see cref="XLComment.RowIndex"/> and <see cref="XLComment.ColumnIndex"/>.</remarks>
		public XLComment Add(XLComment comment)
		{
			return Insert(Count, comment);
		}

		/// <summary>
		/// Adds comment to the end of the collection.
		/// </summary>
		/// <param name="rowIndex">Zero-indexed row number.</param>
		/// <param name="colIndex">Zero-indexed column number.</param>
		/// <param name="author">Comment author name.</param>
		/// <returns>The <see cref="XLComment"/> object added.</returns>
		/// <remarks>Comment is inserted at the specified rowIndex and colIndex.</remarks>
		public XLComment Add(int rowIndex, int colIndex, string author)
		{
			return Add(rowIndex, colIndex, author, null, false);
		}

		/// <summary>
		/// Adds comment to the end of the collection.
		/// </summary>
		/// <param name="rowIndex">Zero-indexed row number.</param>
		/// <param name="colIndex">Zero-indexed column number.</param>
		/// <param name="author">Comment author name.</param>
		/// <param name="text">The comment text as either a simple string or an RTF.</param>
		/// <returns>The <see cref="XLComment"/> object added.</returns>
		/// <remarks>Comment is inserted at the specified rowIndex and colIndex.</remarks>
		public XLComment Add(int rowIndex, int colIndex, string author, string text)
		{
			return Add(rowIndex, colIndex, author, text, false);
		}

		/// <summary>
		/// Adds comment to the end of the collection.
		/// </summary>
		/// <param name="rowIndex">Zero-indexed row number.</param>
		/// <param name="colIndex">Zero-indexed column number.</param>
		/// <param name="author">Comment author name.</param>
		/// <param name="text">The comment text as either a simple string or an RTF.</param>
		/// <param name="toRtf">True if the <paramref name="text"/> has RTF format.</param>
		/// <returns>The <see cref="XLComment"/> object added.</returns>
		/// <remarks>Comment is inserted at the specified rowIndex and colIndex.</remarks>
		public XLComment Add(int rowIndex, int colIndex, string author, string text, bool toRtf)
		{
            if (rowIndex < 0 || colIndex < 0)
            {
                return null;
            }

            if (text != null && !text.StartsWith(@"{\rtf") && toRtf)
			{
				var builder = new StringBuilder();
				builder.Append(@"{\rtf1{\fonttbl{\f0\fnil Calibri;}{\f1\fnil Tahoma;}}");
				builder.Append(@"{\colortbl \red0\green0\blue0;\red0\green0\blue0;}");
				builder.Append(@"\pard\cf0\f0\fs22\b\cf1\fs18\f1 ").Append(author);
				builder.Append(@":\b0 ").Append('\n').Append(text).Append(@"\par}");
				text = builder.ToString();
			}
			return Add(new XLComment(Sheet, rowIndex, colIndex, author, text));
		}

		/// <summary>
		/// Adds specified comment to the specified index.
		/// </summary>
		/// <param name="index">Zero-indexed position where the comment is to be added.</param>
		/// <param name="comment">The <see cref="XLComment"/> object that represents the comment to add.</param>
		/// <returns>The <see cref="XLComment"/> object added.</returns>
		/// <remarks>Comment is inserted at the specified <see cref="XLComment.RowIndex"/> and <see cref="XLComment.ColumnIndex"/>.</remarks>
		public XLComment Insert(int index, XLComment comment)
        {
            if (comment.IsInvalid)
                return null;

			if (Sheet != null && Sheet.Comments == this)
			{
				var removed = new List<XLComment>();
				for (int i = 0; i < Sheet.Comments.Count; i++)
				{
					XLComment comm = Sheet.Comments[i];
					if (comm.RowIndex == comment.RowIndex && comm.ColumnIndex == comment.ColumnIndex)
					{
						removed.Add(comm);
					}
				}
				foreach (var comm in removed)
				{
					if (_list.IndexOf(comm) < index)
						index--;
                    _list.Remove(comm);
				}
			}
			_list.Insert(index, comment);
			comment.Sheet = Sheet;
			return comment;
		}

		/// <summary>
		/// Creates a copy of the collection.
		/// </summary>
		internal XLCommentCollection CloneForSheet(XLSheet sheet)
		{
			var res = new XLCommentCollection(sheet);
			foreach (XLComment comment in this)
				res._list.Add(comment.CloneForSheet(sheet));
			return res;
		}
	}

	/// <summary>
	/// Represents a comment that has been inserted into a cell.
	/// </summary>
	/// <remarks>
	/// <para>From Excel 97 on, a cell's comment can be changed independently from the
	/// comment text box.</para>
	/// </remarks>
	public class XLComment : ICloneable
	{
		private bool _showComment;
		private string _author;

		private XLCommentShape _commentShape;
		internal int rowIndex;
		internal int columnIndex;
		private int _shapeId;

		/// <summary>
		/// Creates an instance of <see cref="XLComment"/> class and initializes it with 
		/// a certain <paramref name="row"/> and <paramref name="col"/> coordinates, 
		/// <paramref name="author"/> and comment <paramref name="text"/>.
		/// </summary>
		/// <param name="row">Zero-indexed row number.</param>
		/// <param name="col">Zero-indexed column number.</param>
		/// <param name="author">Comment author nam.</param>
		/// <param name="text">The comment text as either a simple string or an RTF.</param>
		/// <remarks>
		/// <para>The default size of comment is set internally.</para>
		/// </remarks>
		public XLComment(int row, int col, string author, string text)
			: this(null, row, col, author, text)
		{
		}

		/// <summary>
		/// Creates an instance of <see cref="XLComment"/> class and initializes it with 
		/// a certain <see cref="XLSheet"/>, <paramref name="row"/> and <paramref name="col"/> coordinates, 
		/// <paramref name="author"/> and comment <paramref name="text"/>.
		/// </summary>
		/// <param name="sheet">Sheet with comment.</param>
		/// <param name="row">Zero-indexed row number.</param>
		/// <param name="col">Zero-indexed column number.</param>
		/// <param name="author">Comment author nam.</param>
		/// <param name="text">The comment text as either a simple string or an RTF.</param>
		/// <remarks>
		/// <para>The default size of comment is set internally.</para>
		/// </remarks>
		internal XLComment(XLSheet sheet, int row, int col, string author, string text)
		{
			_commentShape = new XLCommentShape(sheet, text);
			Sheet = sheet;
			Author = author;
			RowIndex = row;
			ColumnIndex = col;
		}

		internal XLComment(BiffReader reader)
		{
			RowIndex = reader.ReadUInt16();
			ColumnIndex = reader.ReadUInt16();
			var showFlags = reader.ReadUInt16();
			IsShow = (showFlags & 0x0002) != 0;
			ShapeId = reader.ReadUInt16();
			Author = reader.ReadString();
		}

		#region ICloneable members
		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Creates a new instance that is a copy of the current instance.
		/// </summary>
		/// <returns>A new instance that is a copy of this instance.</returns>
		public XLComment Clone()
		{
			return CloneForSheet(null);
		}
		#endregion

		internal XLComment CloneForSheet(XLSheet sheet)
		{
			var res = (XLComment)MemberwiseClone();
			res._commentShape = (XLCommentShape)_commentShape.Clone(sheet);
			res.Sheet = sheet;
			return res;
		}

		internal bool IsInvalid
		{
			get { return _commentShape == null || RowIndex == -1 || ColumnIndex == -1; }
		}

		/// <summary>
		/// Gets or sets whether the comment is shown.
		/// </summary>
		public bool IsShow
		{
			get
			{
				return _showComment;
			}
			set
			{
				if (_commentShape != null)
					_commentShape.Visible = value;
				_showComment = value;
			}
		}

		/// <summary>
		/// Gets or sets zero-indexed row number.
		/// </summary>
		public int RowIndex
		{
			get
			{
				return rowIndex;
			}
			set
			{
				rowIndex = value;
			}
		}

		/// <summary>
		/// Gets or sets zero-indexed column number.
		/// </summary>
		public int ColumnIndex
		{
			get
			{
				return columnIndex;
			}
			set
			{
				columnIndex = value;
			}
		}

		/// <summary>
		/// Gets <see cref="XLComment"/> author name.
		/// </summary>
		public string Author
		{ 
			get
			{
				return _author;
			}
			internal set
			{
				_author = value;
			}
		}

		/// <summary>
		/// Gets sheet which hold <see cref="XLComment"/> object.
		/// </summary>
		public XLSheet Sheet
        {
			get
            {
				return _commentShape.Sheet;
			}
			internal set
			{
				_commentShape.ownerSheet = value;
			}
		}

		/// <summary>
		/// Gets cell which contains <see cref="XLComment"/> object.
		/// </summary>
		public XLCell Cell
		{
			get
			{
				return Sheet.GetCell(RowIndex, ColumnIndex);
			}
		}

		/// <summary>
		/// Gets or sets <see cref="XLCommentShape"/> object that is used to show comments.
		/// </summary>
		public XLCommentShape TextBox
        {
			get
            {
				return _commentShape;
			}
			internal set
            {
				_commentShape = value;
			}
		}

		internal int ShapeId
		{
			get
			{
				return _shapeId;
			}
			set
			{
				_shapeId = value;
			}
		}
		
		internal void WriteRecord(BiffWriter writer)
		{
			int showFlags = IsShow ? 0x0002 : 0;
			writer.BeginRecord(WorksheetFunction.Note);
			writer.WriteUInt16((ushort)RowIndex);
			writer.WriteUInt16((ushort)ColumnIndex);
			writer.WriteUInt16((ushort)showFlags);
			writer.WriteUInt16((ushort)ShapeId);
			writer.WriteString(Author);
			writer.WriteByte(0);
			writer.EndRecord();
		}
	}
}
