internal struct PropertyEntry
{
    public int Id;
    public PropertyValueType Type;
    public object Value;
}
