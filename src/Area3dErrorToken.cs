/// <summary>
/// Represents a 3D area token in error: it reports kind AreaErr3d and always prints as a question
/// mark.
/// </summary>
internal class Area3dErrorToken : Area3dToken
{
    public Area3dErrorToken(C1.Excel.C1XLBook book) : base(book) { }
    public Area3dErrorToken(C1.Excel.C1XLBook book, string text) : base(book, text) { }

    public override C1.Excel.Tokens.TokenType Kind { get { return C1.Excel.Tokens.TokenType.AreaErr3d; } }

    public override string ToString()
    {
        return "?";
    }
}
