/*
 * Defines a formula function-call token that stores its function as a 16-bit index after the data
 * handled by the base token class. The name constructor resolves that index and copies the
 * function's return type into Class.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class FuncToken : FunctionCallToken
{
    public FuncToken(C1XLBook book) : base(book)
    {
    }

    public FuncToken(C1XLBook book, string name) : base(book)
    {
        // An unrecognized name leaves FunctionType as UNKNOWN and Class untouched.
        this.FunctionType = FunctionCallToken.ParseItemType(name);
        if (this.FunctionType != FuncItemType.UNKNOWN)
        {
            FunctionInfo info = FunctionCallToken.InfoFor(this.FunctionType);
            if (!info.IsUnknown)
            {
                this.Class = info.ReturnType;
            }
        }
    }

    /// <summary>
    /// Fixed at 3, which includes the two bytes of the Int16 function index.
    /// </summary>
    public override int ByteSize
    {
        get { return 3; }
    }

    public override TokenType Kind
    {
        get { return TokenType.Func; }
    }

    public override void Read(BinaryReader reader)
    {
        base.Read(reader);
        // The index is read after base.Read, the same order Write uses, so the two stay symmetric.
        this.FunctionType = (FuncItemType)reader.ReadInt16();
    }

    public override void Write(BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write((short)this.FunctionType);
    }
}
