internal enum ColumnFlags
{
	RowNumber = 5,
	ColumnNumber = 6,
	RowRelative = 16,
	ColumnRelative = 32,
	ExternSheet = 64,
	Name = 256
}
