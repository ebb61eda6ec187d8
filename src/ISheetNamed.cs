/// <summary>
/// Contract for an object that exposes a readable, writable name and value.
/// </summary>
internal interface ISheetNamed
{
	string Name
	{
		get;
		set;
	}

	object Value
	{
		get;
		set;
	}
}
