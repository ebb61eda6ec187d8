/// <summary>
/// Named integer codes; the type carries no Flags attribute.
/// </summary>
internal enum ColumnFlags
{
	WorkbookGlobals = 5,
	ColumnNumber = 6,
	Worksheet = 16,
	Chart = 32,
	ExternSheet = 64,
	Name = 256
}
