/*
 * Marker attribute that may be applied more than once to a class.
 */
using System;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
internal sealed class ClassMarkerAttribute : Attribute
{
	public ClassMarkerAttribute()
		: base()
	{
	}
}
