internal struct LinkRecord
{
    public int Position;
    public PropertyValueType Handler;
    public object State;
}
