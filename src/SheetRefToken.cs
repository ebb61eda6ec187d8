/*
 * Abstract base whose Write emits only the token code; subclasses append their own fields.
 */
using System.IO;
using C1.Excel;

internal abstract class SheetRefToken : TokenBase
{
	public SheetRefToken(C1XLBook book)
	  : base(book)
	{
	}

	public override void Write(BinaryWriter writer)
	{
		writer.Write(this.Code);
	}
}
