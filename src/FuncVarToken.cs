/*
 * Holds a function call whose argument count travels with the token; after the base token data it
 * stores a one-byte count and a 16-bit function id. The named constructor resolves the id and,
 * when the function's argument types are known, takes the token class from the first one.
 */
using System.IO;
using C1.Excel;
using C1.Excel.Tokens;

internal class FuncVarToken : FunctionCallToken {

   private int argumentCount;

   public FuncVarToken(C1XLBook book) : base(book) {
   }

   public FuncVarToken(C1XLBook book, string name, int argCount)
      : base(book) {
      this.argumentCount = argCount;
      this.FunctionType = ParseItemType(name);
      // Unknown names leave the class as the base constructor set it.
      if (this.FunctionType != FuncItemType.UNKNOWN) {
         FunctionInfo info = InfoFor(this.FunctionType);
         if ((!info.IsUnknown) && (info.ArgTypes != null) && (info.ArgTypes.Length > 0))
            this.Class = info.ArgTypes[0];
      }
   }

   /// <summary>
   /// The count byte and 16-bit id written below account for 3 of these 4 bytes.
   /// </summary>
   public override int ByteSize {
      get {
         return 4;
      }
   }

   public override int ArgumentCount {
      get {
         return this.argumentCount;
      }
   }

   public override TokenType Kind {
      get {
         return TokenType.FuncVar;
      }
   }

   public override void Read(BinaryReader reader) {
      base.Read(reader);
      // This must read in the same order as Write, count before id, or the stream falls out of
      // step.
      this.argumentCount = reader.ReadByte();
      this.FunctionType = (FuncItemType)reader.ReadInt16();
   }

   public override void Write(BinaryWriter writer) {
      base.Write(writer);
      // The cast to byte means only counts from 0 to 255 round-trip.
      writer.Write((byte)this.argumentCount);
      writer.Write((short)this.FunctionType);
   }
}
