/*
 * Holds a name with an untyped value; cloning copies the value only when the value itself
 * implements ICloneable.
 */
using System;

internal class NamedProperty : ISheetNamed, ICloneable
{
    private string _name;
    private object _value; 

    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }
    public object Value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }
    }

    object ICloneable.Clone()
    {
        if(Value is ICloneable)
        {
            return new NamedProperty() { Name = Name, Value = ((ICloneable)Value).Clone() };
        }
        // Otherwise this same instance is returned, so both references share one name and value.
        return this;
    }
}
