/// <summary>
/// Named integer codes from 0 to 6, one value per member.
/// </summary>
internal enum RefMode
{
	None = 0,
	Expression = 1,
	ValueClass = 2,
	ValueClass16 = 3,
	SharedFormula = 4,
	SharedValue = 5,
	DefaultOptions = 6,
}
