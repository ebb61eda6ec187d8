/// <summary>
/// Pairs an integer Id with a Value whose kind is recorded in Type.
/// </summary>
internal struct LinkRecord
{
    public int Id;
    public PropertyValueType Type;
    public object Value;
}
