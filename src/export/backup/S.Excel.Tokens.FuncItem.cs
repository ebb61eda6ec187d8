using System;
using System.Text;

using C1.Excel;
using C1.Excel.Tokens;

/// <summary>
/// Базовый класс формул "Функция".
/// </summary>
internal abstract class FunctionToken2 : OperatorToken2
{
	#region Properties & variables
	/// <summary>
	/// Ключ функции объекта.
	/// </summary>
	FuncItemType funcType;

	/// <summary>
	/// Возвращает или задает ключ функции.
	/// </summary>
	public new FuncItemType Children
	{
		get { return this.funcType; }
		set { this.funcType = value; }
	}

	/// <summary>
	/// Возвращает имя (ключ) функции.
	/// </summary>
	public new string NodeCount { get { return this.funcType.ToString(); } }
	/// <summary>
	/// Возвращает true, если формула является формулой спецфункции.
	/// </summary>
	public new bool Class { get { return this.funcType == FuncItemType.SPECIAL; } }

	/// <summary>
	/// Возвращает true, если формула является формулой функции OFFSET.
	/// </summary>
	public new bool Workbook { get { return this.funcType == FuncItemType.OFFSET; } }
	/// <summary>
	/// Возвращает true, если формула является формулой функции INDIRECT.
	/// </summary>
	public new bool Code { get { return this.funcType == FuncItemType.INDIRECT; } }
	/// <summary>
	/// Возвращает true, если формула является формулой функции EXTERNAL.
	/// </summary>
	public new bool FileFormat { get { return this.funcType == FuncItemType.EXTERNAL; } }

	public virtual int ArgumentCount { get { return InfoFor( this.funcType ).ArgCount; } }

	/// <summary>
	/// Описание функции.
	/// </summary>
	internal FunctionInfo Info
	{
		get
		{
			return this.Children == FuncItemType.UNKNOWN ? FunctionInfo.Empty : InfoFor( this.Children );
		}
	}
	#endregion

	#region Construction
	public FunctionToken2( C1XLBook book ) : base( book )
	{
		this.funcType = FuncItemType.UNKNOWN;
	}
	#endregion

	#region Base Members
	public override int OperandCount { get { return this.ArgumentCount; } }
	public override int OperatorCount { get { return 0; } }
	public override string Text
	{
		get
		{
			int first = 0;

			int size = base.Children.Count;
			string name = base.Text;

			StringBuilder sb = new StringBuilder();

			if ( FileFormat && size > 0 )
			{
				sb.Append( base.Children[ size - 1 ].Text );
				first++;
			}
			else
				sb.Append( name );

			sb.Append( '(' );

			for ( int i = first; i < size; i++ )
			{
				if ( i > first ) sb.Append( ',' );

				sb.Append( base.Children[ ( size - i - 1 ) ].Text.TrimEnd() );
			}

			sb.Append( ')' );
			return sb.ToString();
		}
	}
	public override string Format( string[] strs )
	{
		int first = 0;

		string name = this.ToString();

		StringBuilder sb = new StringBuilder();

		if ( FileFormat && strs.Length > 0 )
		{
			sb.Append( strs[ 0 ] );
			first++;
		}
		else
			sb.Append( name );

		sb.Append( '(' );

		for ( int i = first; i < strs.Length; i++ )
		{
			if ( i > first ) sb.Append( ',' );

			sb.Append( strs[ i ].TrimEnd() );
		}

		sb.Append( ')' );
		return sb.ToString();
	}
	public override string ToString()
	{
		return this.funcType.ToString();
	}
	#endregion

	#region Static
	internal static FunctionInfo InfoFor( FuncItemType funcType )
	{
		switch ( (int)funcType )
		{
			case 0:
				return new FunctionInfo( funcType, "COUNT", TokenClass.Value, -1, TokenClass.Reference );
			case 1:
				return FunctionInfo.Special;
			case 2:
				return new FunctionInfo( funcType, "ISNA", TokenClass.Value, 1, TokenClass.Value );
			case 3:
				return new FunctionInfo( funcType, "ISERROR", true, TokenClass.Value, 1, TokenClass.Value );
			case 4:
				return new FunctionInfo( funcType, "SUM", TokenClass.Value, -1, TokenClass.Reference );
			case 5:
				return new FunctionInfo( funcType, "AVERAGE", TokenClass.Value, -1, TokenClass.Reference );
			case 6:
				return new FunctionInfo( funcType, "MIN", TokenClass.Value, -1, TokenClass.Reference );
			case 7:
				return new FunctionInfo( funcType, "MAX", TokenClass.Value, -1, TokenClass.Reference );
			case 8:
				return new FunctionInfo( funcType, "ROW", TokenClass.Value, -1, TokenClass.Reference );
			case 9:
				return new FunctionInfo( funcType, "COLUMN", TokenClass.Value, -1, TokenClass.Reference );
			case 10:
				return new FunctionInfo( funcType, "NA", true, TokenClass.Value, 0, TokenClass.None );
			case 11:
				return new FunctionInfo( funcType, "NPV", TokenClass.Value, -1, TokenClass.Reference );
			case 12:
				return new FunctionInfo( funcType, "STDEV", TokenClass.Value, -1, TokenClass.Reference );
			case 13:
				return new FunctionInfo( funcType, "DOLLAR", TokenClass.Value, -1, TokenClass.Value );
			case 14:
				return new FunctionInfo( funcType, "FIXED", true, TokenClass.Value, -1, TokenClass.Value );
			case 15:
				return new FunctionInfo( funcType, "SIN", true, TokenClass.Value, 1, TokenClass.Value );
			case 16:
				return new FunctionInfo( funcType, "COS", true, TokenClass.Value, 1, TokenClass.Value );
			case 17:
				return new FunctionInfo( funcType, "TAN", true, TokenClass.Value, 1, TokenClass.Value );
			case 18:
				return new FunctionInfo( funcType, "ATAN", true, TokenClass.Value, 1, TokenClass.Value );
			case 19:
				return new FunctionInfo( funcType, "PI", true, TokenClass.Value, 0, TokenClass.None );
			case 20:
				return new FunctionInfo( funcType, "SQRT", TokenClass.Value, 1, TokenClass.Value );
			case 21:
				return new FunctionInfo( funcType, "EXP", true, TokenClass.Value, 1, TokenClass.Value );
			case 22:
				return new FunctionInfo( funcType, "LN", true, TokenClass.Value, 1, TokenClass.Value );
			case 23:
				return new FunctionInfo( funcType, "LOG10", true, TokenClass.Value, 1, TokenClass.Value );
			case 24:
				return new FunctionInfo( funcType, "ABS", true, TokenClass.Value, 1, TokenClass.Value );
			case 25:
				return new FunctionInfo( funcType, "INT", true, TokenClass.Value, 1, TokenClass.Value );
			case 26:
				return new FunctionInfo( funcType, "SIGN", true, TokenClass.Value, 1, TokenClass.Value );
			case 27:
				return new FunctionInfo( funcType, "ROUND", TokenClass.Value, 2, TokenClass.Value );
			case 28:
				return new FunctionInfo( funcType, "LOOKUP", TokenClass.Value, -1, TokenClass.Reference );
			case 29:
				return new FunctionInfo( funcType, "INDEX", TokenClass.Value, -1, new TokenClass[] { TokenClass.Reference, TokenClass.Value } );
			case 30:
				return new FunctionInfo( funcType, "REPT", TokenClass.Value, 2, TokenClass.Value );
			case 31:
				return new FunctionInfo( funcType, "MID", true, TokenClass.Value, 3, TokenClass.Value );
			case 32:
				return new FunctionInfo( funcType, "LEN", true, TokenClass.Value, 1, TokenClass.Value );
			case 33:
				return new FunctionInfo( funcType, "VALUE", TokenClass.Value, 1, TokenClass.Value );
			case 34:
				return new FunctionInfo( funcType, "TRUE", TokenClass.Value, 0, TokenClass.Value );
			case 35:
				return new FunctionInfo( funcType, "FALSE", TokenClass.Value, 0, TokenClass.Value );
			case 36:
				return new FunctionInfo( funcType, "AND", TokenClass.Value, -1, TokenClass.Value );
			case 37:
				return new FunctionInfo( funcType, "OR", TokenClass.Value, -1, TokenClass.Value );
			case 38:
				return new FunctionInfo( funcType, "NOT", TokenClass.Value, 1, TokenClass.Value );
			case 39:
				return new FunctionInfo( funcType, "MOD", TokenClass.Value, 2, TokenClass.Value );
			case 40:
				return new FunctionInfo( funcType, "DCOUNT", TokenClass.Value, 3, TokenClass.Reference );
			case 41:
				return new FunctionInfo( funcType, "DSUM", TokenClass.Value, 3, TokenClass.Reference );
			case 42:
				return new FunctionInfo( funcType, "DAVERAGE", TokenClass.Value, 3, TokenClass.Reference );
			case 43:
				return new FunctionInfo( funcType, "DMIN", TokenClass.Value, 3, TokenClass.Reference );
			case 44:
				return new FunctionInfo( funcType, "DMAX", TokenClass.Value, 3, TokenClass.Reference );
			case 45:
				return new FunctionInfo( funcType, "DSTDEV", TokenClass.Value, 3, TokenClass.Reference );
			case 46:
				return new FunctionInfo( funcType, "VAR", TokenClass.Value, -1, TokenClass.Reference );
			case 47:
				return new FunctionInfo( funcType, "DVAR", TokenClass.Value, 3, TokenClass.Reference );
			case 48:
				return new FunctionInfo( funcType, "TEXT", TokenClass.Value, 2, TokenClass.Value );
			case 49:
				return new FunctionInfo( funcType, "LINEST", TokenClass.Value, -1, TokenClass.Reference );
			case 50:
				return new FunctionInfo( funcType, "TREND", TokenClass.Value, -1, TokenClass.Reference );
			case 51:
				return new FunctionInfo( funcType, "LOGEST", TokenClass.Value, -1, TokenClass.Reference );
			case 52:
				return new FunctionInfo( funcType, "GROWTH", TokenClass.Value, -1, TokenClass.Reference );
			case 53:
				return new FunctionInfo( funcType, "GOTO", TokenClass.None, 0, TokenClass.None );
			case 54:
				return new FunctionInfo( funcType, "HALT", TokenClass.None, 0, TokenClass.None );
			case 56:
				return new FunctionInfo( funcType, "PV", TokenClass.Value, -1, TokenClass.Value );
			case 57:
				return new FunctionInfo( funcType, "FV", TokenClass.Value, -1, TokenClass.Value );
			case 58:
				return new FunctionInfo( funcType, "NPER", TokenClass.Value, -1, TokenClass.Value );
			case 59:
				return new FunctionInfo( funcType, "PMT", TokenClass.Value, -1, TokenClass.Value );
			case 60:
				return new FunctionInfo( funcType, "RATE", TokenClass.Value, -1, TokenClass.Value );
			case 61:
				return new FunctionInfo( funcType, "MIRR", TokenClass.Value, 3, TokenClass.Value );
			case 62:
				return new FunctionInfo( funcType, "IRR", TokenClass.Value, -1, TokenClass.Reference );
			case 63:
				return new FunctionInfo( funcType, "RAND", TokenClass.Value, 0, TokenClass.Reference );
			case 64:
				return new FunctionInfo( funcType, "MATCH", TokenClass.Value, -1, TokenClass.Reference );
			case 65:
				return new FunctionInfo( funcType, "DATE", TokenClass.Value, 3, TokenClass.Value );
			case 66:
				return new FunctionInfo( funcType, "TIME", TokenClass.Value, 3, TokenClass.Value );
			case 67:
				return new FunctionInfo( funcType, "DAY", TokenClass.Value, 1, TokenClass.Value );
			case 68:
				return new FunctionInfo( funcType, "MONTH", TokenClass.Value, 1, TokenClass.Value );
			case 69:
				return new FunctionInfo( funcType, "YEAR", TokenClass.Value, 1, TokenClass.Value );
			case 70:
				return new FunctionInfo( funcType, "WEEKDAY", TokenClass.Value, -1, TokenClass.Value );
			case 71:
				return new FunctionInfo( funcType, "HOUR", TokenClass.Value, 1, TokenClass.Value );
			case 72:
				return new FunctionInfo( funcType, "MINUTE", TokenClass.Value, 1, TokenClass.Value );
			case 73:
				return new FunctionInfo( funcType, "SECOND", TokenClass.Value, 1, TokenClass.Value );
			case 74:
				return new FunctionInfo( funcType, "NOW", TokenClass.Value, 0, TokenClass.Reference );
			case 75:
				return new FunctionInfo( funcType, "AREAS", TokenClass.Value, 1, TokenClass.Reference );
			case 76:
				return new FunctionInfo( funcType, "ROWS", TokenClass.Value, 1, TokenClass.Reference );
			case 77:
				return new FunctionInfo( funcType, "COLUMNS", TokenClass.Value, 1, TokenClass.Reference );
			case 78:
				return new FunctionInfo( funcType, "OFFSET", TokenClass.Reference, -1, new TokenClass[] { TokenClass.Reference, TokenClass.Value, TokenClass.Reference } );
			case 79:
				return new FunctionInfo( funcType, "ABSREF", TokenClass.Reference, 0, TokenClass.None );
			case 80:
				return new FunctionInfo( funcType, "RELREF", TokenClass.Reference, 0, TokenClass.None );
			case 81:
				return new FunctionInfo( funcType, "ARGUMENT", true, TokenClass.Value, 0, TokenClass.None );
			case 82:
				return new FunctionInfo( funcType, "SEARCH", TokenClass.Value, -1, TokenClass.Value );
			case 83:
				return new FunctionInfo( funcType, "TRANSPOSE", TokenClass.Value, 1, TokenClass.Value );
			case 84:
				return new FunctionInfo( funcType, "ERROR", TokenClass.None, 0, TokenClass.None );
			case 85:
				return new FunctionInfo( funcType, "STEP", TokenClass.None, 0, TokenClass.None );
			case 86:
				return new FunctionInfo( funcType, "TYPE", TokenClass.Value, 1, TokenClass.Value );
			case 87:
				return new FunctionInfo( funcType, "ECHO", TokenClass.Value, 1, TokenClass.Value );
			case 88:
				return new FunctionInfo( funcType, "SETNAME", TokenClass.Value, 1, TokenClass.Value );
			case 89:
				return new FunctionInfo( funcType, "CALLER", true, TokenClass.Value, 0, TokenClass.None );
			case 90:
				return new FunctionInfo( funcType, "DEREF", true, TokenClass.Value, 0, TokenClass.None );
			case 91:
				return new FunctionInfo( funcType, "WINDOWS", TokenClass.Reference, 0, TokenClass.None );
			case 92:
				return new FunctionInfo( funcType, "SERIES", TokenClass.Reference, 0, TokenClass.None );
			case 93:
				return new FunctionInfo( funcType, "DOCUMENTS", TokenClass.Reference, 0, TokenClass.None );
			case 94:
				return new FunctionInfo( funcType, "ACTIVECELL", TokenClass.Reference, 0, TokenClass.None );
			case 95:
				return new FunctionInfo( funcType, "SELECTION", TokenClass.Reference, 0, TokenClass.None );
			case 96:
				return new FunctionInfo( funcType, "RESULT", TokenClass.Reference, 0, TokenClass.None );
			case 97:
				return new FunctionInfo( funcType, "ATAN2", TokenClass.Value, 2, TokenClass.Value );
			case 98:
				return new FunctionInfo( funcType, "ASIN", TokenClass.Value, 1, TokenClass.Value );
			case 99:
				return new FunctionInfo( funcType, "ACOS", TokenClass.Value, 1, TokenClass.Value );
			case 100:
				return new FunctionInfo( funcType, "CHOOSE", TokenClass.Reference, -1, TokenClass.None );
			case 101:
				return new FunctionInfo( funcType, "HLOOKUP", TokenClass.Value, -1, TokenClass.Reference );
			case 102:
				return new FunctionInfo( funcType, "VLOOKUP", TokenClass.Value, -1, TokenClass.Reference );
			case 103:
				return new FunctionInfo( funcType, "LINKS", TokenClass.Reference, 0, TokenClass.None );
			case 104:
				return new FunctionInfo( funcType, "INPUT", TokenClass.Reference, 0, TokenClass.None );
			case 105:
				return new FunctionInfo( funcType, "ISREF", TokenClass.Value, 1, TokenClass.Reference );
			case 106:
				return new FunctionInfo( funcType, "GETFORMULA", TokenClass.Reference, 0, TokenClass.None );
			case 107:
				return new FunctionInfo( funcType, "GETNAME", TokenClass.Reference, 0, TokenClass.None );
			case 108:
				return new FunctionInfo( funcType, "SETVALUE", TokenClass.Value, 1, TokenClass.Value );
			case 109:
				return new FunctionInfo( funcType, "LOG", TokenClass.Value, -1, TokenClass.Value );
			case 110:
				return new FunctionInfo( funcType, "EXEC", TokenClass.Value, -1, TokenClass.Value );
			case 111:
				return new FunctionInfo( funcType, "CHAR", TokenClass.Value, 1, TokenClass.Value );
			case 112:
				return new FunctionInfo( funcType, "LOWER", true, TokenClass.Value, 1, TokenClass.Value );
			case 113:
				return new FunctionInfo( funcType, "UPPER", true, TokenClass.Value, 1, TokenClass.Value );
			case 114:
				return new FunctionInfo( funcType, "PROPER", TokenClass.Value, 1, TokenClass.Value );
			case 115:
				return new FunctionInfo( funcType, "LEFT", TokenClass.Value, -1, TokenClass.Value );
			case 116:
				return new FunctionInfo( funcType, "RIGHT", TokenClass.Value, -1, TokenClass.Value );
			case 117:
				return new FunctionInfo( funcType, "EXACT", TokenClass.Value, 2, TokenClass.Value );
			case 118:
				return new FunctionInfo( funcType, "TRIM", true, TokenClass.Value, 1, TokenClass.Value );
			case 119:
				return new FunctionInfo( funcType, "REPLACE", TokenClass.Value, 4, TokenClass.Value );
			case 120:
				return new FunctionInfo( funcType, "SUBSTITUTE", TokenClass.Value, -1, TokenClass.Value );
			case 121:
				return new FunctionInfo( funcType, "CODE", TokenClass.Value, 1, TokenClass.Value );
			case 122:
				return new FunctionInfo( funcType, "NAMES", TokenClass.Reference, 0, TokenClass.None );
			case 123:
				return new FunctionInfo( funcType, "DIRECTORY", true, TokenClass.Value, 0, TokenClass.None );
			case 124:
				return new FunctionInfo( funcType, "FIND", TokenClass.Value, -1, TokenClass.Value );
			case 125:
				return new FunctionInfo( funcType, "CELL", TokenClass.Value, -2, new TokenClass[] { TokenClass.Value, TokenClass.Reference } );
			case 126:
				return new FunctionInfo( funcType, "ISERR", TokenClass.Value, 1, TokenClass.Value );
			case 127:
				return new FunctionInfo( funcType, "ISTEXT", TokenClass.Value, 1, TokenClass.Value );
			case 128:
				return new FunctionInfo( funcType, "ISNUMBER", true, TokenClass.Value, 1, TokenClass.Value );
			case 129:
				return new FunctionInfo( funcType, "ISBLANK", true, TokenClass.Value, 1, TokenClass.Value );
			case 130:
				return new FunctionInfo( funcType, "T", TokenClass.Value, 1, TokenClass.Reference );
			case 131:
				return new FunctionInfo( funcType, "N", TokenClass.Value, 1, TokenClass.Reference );
			case 132:
				return new FunctionInfo( funcType, "FOPEN", TokenClass.Value, -1, TokenClass.Value );
			case 133:
				return new FunctionInfo( funcType, "FCLOSE", TokenClass.None, 1, TokenClass.Value );
			case 134:
				return new FunctionInfo( funcType, "FSIZE", TokenClass.Value, 1, TokenClass.Value );
			case 135:
				return new FunctionInfo( funcType, "FREADLN", TokenClass.Value, 1, TokenClass.Value );
			case 136:
				return new FunctionInfo( funcType, "FREAD", TokenClass.Value, 1, TokenClass.Value );
			case 137:
				return new FunctionInfo( funcType, "FWRITELN", TokenClass.Value, -1, TokenClass.Value );
			case 138:
				return new FunctionInfo( funcType, "FWRITE", TokenClass.Value, -1, TokenClass.Value );
			case 139:
				return new FunctionInfo( funcType, "FPOS", TokenClass.Value, -1, TokenClass.Value );
			case 140:
				return new FunctionInfo( funcType, "DATEVALUE", TokenClass.Value, 1, TokenClass.Value );
			case 141:
				return new FunctionInfo( funcType, "TIMEVALUE", TokenClass.Value, 1, TokenClass.Value );
			case 142:
				return new FunctionInfo( funcType, "SLN", TokenClass.Value, 3, TokenClass.Value );
			case 143:
				return new FunctionInfo( funcType, "SYD", TokenClass.Value, 4, TokenClass.Value );
			case 144:
				return new FunctionInfo( funcType, "DDB", TokenClass.Value, -1, TokenClass.Value );
			case 145:
				return new FunctionInfo( funcType, "GETDEF", TokenClass.Value, 1, TokenClass.Value );
			case 146:
				return new FunctionInfo( funcType, "REFTEXT", TokenClass.Value, 1, TokenClass.Value );
			case 147:
				return new FunctionInfo( funcType, "TEXTREF", TokenClass.Value, 1, TokenClass.Value );
			case 148:
				return new FunctionInfo( funcType, "INDIRECT", TokenClass.Reference, -1, TokenClass.Value );
			case 149:
				return new FunctionInfo( funcType, "REGISTER", TokenClass.Value, 1, TokenClass.Value );
			case 150:
				return new FunctionInfo( funcType, "CALL", TokenClass.Value, -1, TokenClass.Value );
			case 151:
				return new FunctionInfo( funcType, "ADDBAR", TokenClass.Value, 1, TokenClass.Value );
			case 152:
				return new FunctionInfo( funcType, "ADDMENU", TokenClass.Value, 1, TokenClass.Value );
			case 153:
				return new FunctionInfo( funcType, "ADDCOMMAND", TokenClass.Value, 1, TokenClass.Value );
			case 154:
				return new FunctionInfo( funcType, "ENABLECOMMAND", TokenClass.Value, 1, TokenClass.Value );
			case 155:
				return new FunctionInfo( funcType, "CHECKCOMMAND", TokenClass.Value, 1, TokenClass.Value );
			case 156:
				return new FunctionInfo( funcType, "RENAMECOMMAND", TokenClass.Value, 1, TokenClass.Value );
			case 157:
				return new FunctionInfo( funcType, "SHOWBAR", TokenClass.Value, 1, TokenClass.Value );
			case 158:
				return new FunctionInfo( funcType, "DELETEMENU", TokenClass.Value, 1, TokenClass.Value );
			case 159:
				return new FunctionInfo( funcType, "DELETECOMMAND", TokenClass.Value, 1, TokenClass.Value );
			case 160:
				return new FunctionInfo( funcType, "GETCHARTITEM", TokenClass.Value, 1, TokenClass.Value );
			case 161:
				return new FunctionInfo( funcType, "DIALOGBOX", TokenClass.Value, 1, TokenClass.Value );
			case 162:
				return new FunctionInfo( funcType, "CLEAN", TokenClass.Value, 1, TokenClass.Value );
			case 163:
				return new FunctionInfo( funcType, "MDETERM", TokenClass.Value, 1, TokenClass.Array );
			case 164:
				return new FunctionInfo( funcType, "MINVERSE", TokenClass.Value, 1, TokenClass.Array );
			case 165:
				return new FunctionInfo( funcType, "MMULT", TokenClass.Value, 2, TokenClass.Array );
			case 166:
				return new FunctionInfo( funcType, "FILES", TokenClass.Value, -1, TokenClass.Value );
			case 167:
				return new FunctionInfo( funcType, "IPMT", TokenClass.Value, -1, TokenClass.Value );
			case 168:
				return new FunctionInfo( funcType, "PPMT", TokenClass.Value, -1, TokenClass.Reference );
			case 169:
				return new FunctionInfo( funcType, "COUNTA", TokenClass.Value, -1, TokenClass.Reference );
			case 170:
				return new FunctionInfo( funcType, "CANCELKEY", TokenClass.Value, -2, TokenClass.Value );
			case 175:
				return new FunctionInfo( funcType, "INITIATE", TokenClass.Value, -2, TokenClass.Value );
			case 176:
				return new FunctionInfo( funcType, "REQUEST", TokenClass.Value, -2, TokenClass.Value );
			case 177:
				return new FunctionInfo( funcType, "POKE", TokenClass.Value, -2, TokenClass.Value );
			case 178:
				return new FunctionInfo( funcType, "EXECUTE", TokenClass.Value, -2, TokenClass.Value );
			case 179:
				return new FunctionInfo( funcType, "TERMINATE", TokenClass.Value, -2, TokenClass.Value );
			case 180:
				return new FunctionInfo( funcType, "RESTART", TokenClass.Value, -2, TokenClass.Value );
			case 181:
				return new FunctionInfo( funcType, "HELP", TokenClass.Value, -2, TokenClass.Value );
			case 182:
				return new FunctionInfo( funcType, "GETBAR", TokenClass.Value, -2, TokenClass.Value );
			case 183:
				return new FunctionInfo( funcType, "PRODUCT", TokenClass.Value, -1, TokenClass.Reference );
			case 184:
				return new FunctionInfo( funcType, "FACT", TokenClass.Value, 1, TokenClass.Value );
			case 185:
				return new FunctionInfo( funcType, "GETCELL", TokenClass.Reference, -2, TokenClass.Value );
			case 186:
				return new FunctionInfo( funcType, "GETWORKSPACE", TokenClass.Reference, -2, TokenClass.Value );
			case 187:
				return new FunctionInfo( funcType, "GETWINDOW", TokenClass.Reference, -2, TokenClass.Value );
			case 188:
				return new FunctionInfo( funcType, "GETDOCUMENT", TokenClass.Reference, -2, TokenClass.Value );
			case 189:
				return new FunctionInfo( funcType, "DPRODUCT", TokenClass.Value, 3, TokenClass.Reference );
			case 190:
				return new FunctionInfo( funcType, "ISNONTEXT", TokenClass.Value, 1, TokenClass.Value );
			case 191:
				return new FunctionInfo( funcType, "GETNOTE", TokenClass.Value, -2, TokenClass.Value );
			case 192:
				return new FunctionInfo( funcType, "NOTE", TokenClass.Value, -2, TokenClass.Value );
			case 193:
				return new FunctionInfo( funcType, "STDEVP", TokenClass.Value, -1, TokenClass.Reference );
			case 194:
				return new FunctionInfo( funcType, "VARP", TokenClass.Value, -1, TokenClass.Reference );
			case 195:
				return new FunctionInfo( funcType, "DSTDEVP", TokenClass.Value, 3, TokenClass.Reference );
			case 196:
				return new FunctionInfo( funcType, "DVARP", TokenClass.Value, 3, TokenClass.Reference );
			case 197:
				return new FunctionInfo( funcType, "TRUNC", TokenClass.Value, -1, TokenClass.Value );
			case 198:
				return new FunctionInfo( funcType, "ISLOGICAL", TokenClass.Value, 1, TokenClass.Value );
			case 199:
				return new FunctionInfo( funcType, "DCOUNTA", TokenClass.Value, 3, TokenClass.Reference );
			case 200:
				return new FunctionInfo( funcType, "DELETEBAR", TokenClass.Value, -2, TokenClass.Value );
			case 201:
				return new FunctionInfo( funcType, "UNREGISTER", TokenClass.Value, -2, TokenClass.Value );
			case 204:
				return new FunctionInfo( funcType, "USDOLLAR", TokenClass.Value, -1, TokenClass.Value );
			case 205:
				return new FunctionInfo( funcType, "FINDB", TokenClass.Value, -1, TokenClass.Value );
			case 206:
				return new FunctionInfo( funcType, "SEARCHB", TokenClass.Value, -1, TokenClass.Value );
			case 207:
				return new FunctionInfo( funcType, "REPLACEB", TokenClass.Value, 4, TokenClass.Value );
			case 208:
				return new FunctionInfo( funcType, "LEFTB", TokenClass.Value, -1, TokenClass.Value );
			case 209:
				return new FunctionInfo( funcType, "RIGHTB", TokenClass.Value, -1, TokenClass.Value );
			case 210:
				return new FunctionInfo( funcType, "MIDB", TokenClass.Value, 3, TokenClass.Value );
			case 211:
				return new FunctionInfo( funcType, "LENB", TokenClass.Value, 1, TokenClass.Value );
			case 212:
				return new FunctionInfo( funcType, "ROUNDUP", TokenClass.Value, 2, TokenClass.Value );
			case 213:
				return new FunctionInfo( funcType, "ROUNDDOWN", TokenClass.Value, 2, TokenClass.Value );
			case 214:
				return new FunctionInfo( funcType, "ASC", TokenClass.Value, 1, TokenClass.Value );
			case 215:
				return new FunctionInfo( funcType, "DBCS", TokenClass.Value, 1, TokenClass.Value );
			case 216:
				return new FunctionInfo( funcType, "RANK", TokenClass.Value, -2, TokenClass.Value );
			case 219:
				return new FunctionInfo( funcType, "ADDRESS", TokenClass.Value, -1, TokenClass.Value );
			case 220:
				return new FunctionInfo( funcType, "DAYS360", TokenClass.Value, -2, TokenClass.Value );
			case 221:
				return new FunctionInfo( funcType, "TODAY", TokenClass.Value, 0, TokenClass.Reference );
			case 222:
				return new FunctionInfo( funcType, "VDB", TokenClass.Value, -1, TokenClass.Value );
			case 227:
				return new FunctionInfo( funcType, "MEDIAN", TokenClass.Value, -1, TokenClass.Reference );
			case 228:
				return new FunctionInfo( funcType, "SUMPRODUCT", TokenClass.Value, -1, TokenClass.Array );
			case 229:
				return new FunctionInfo( funcType, "SINH", TokenClass.Value, 1, TokenClass.Value );
			case 230:
				return new FunctionInfo( funcType, "COSH", TokenClass.Value, 1, TokenClass.Value );
			case 231:
				return new FunctionInfo( funcType, "TANH", TokenClass.Value, 1, TokenClass.Value );
			case 232:
				return new FunctionInfo( funcType, "ASINH", TokenClass.Value, 1, TokenClass.Value );
			case 233:
				return new FunctionInfo( funcType, "ACOSH", TokenClass.Value, 1, TokenClass.Value );
			case 234:
				return new FunctionInfo( funcType, "ATANH", TokenClass.Value, 1, TokenClass.Value );
			case 235:
				return new FunctionInfo( funcType, "DGET", TokenClass.Value, 3, TokenClass.Reference );
			case 236:
				return new FunctionInfo( funcType, "CREATEOBJECT", TokenClass.Value, -2, TokenClass.Value );
			case 237:
				return new FunctionInfo( funcType, "VOLATILE", TokenClass.Value, -2, TokenClass.Value );
			case 238:
				return new FunctionInfo( funcType, "LASTERROR", TokenClass.Value, -2, TokenClass.Value );
			case 239:
				return new FunctionInfo( funcType, "CUSTOMUNDO", TokenClass.Value, -2, TokenClass.Value );
			case 240:
				return new FunctionInfo( funcType, "CUSTOMREPEAT", TokenClass.Value, -2, TokenClass.Value );
			case 241:
				return new FunctionInfo( funcType, "FORMULACONVERT", TokenClass.Value, -2, TokenClass.Value );
			case 242:
				return new FunctionInfo( funcType, "GETLINKINFO", TokenClass.Value, -2, TokenClass.Value );
			case 243:
				return new FunctionInfo( funcType, "TEXTBOX", TokenClass.Value, -2, TokenClass.Value );
			case 244:
				return new FunctionInfo( funcType, "INFO", TokenClass.Value, 1, TokenClass.Value );
			case 245:
				return new FunctionInfo( funcType, "GROUP", TokenClass.Value, -2, TokenClass.Value );
			case 246:
				return new FunctionInfo( funcType, "GETOBJECT", TokenClass.Value, -2, TokenClass.Value );
			case 247:
				return new FunctionInfo( funcType, "DB", TokenClass.Value, -2, TokenClass.Value );
			case 248:
				return new FunctionInfo( funcType, "PAUSE", TokenClass.Value, -2, TokenClass.Value );
			case 250:
				return new FunctionInfo( funcType, "RESUME", TokenClass.Value, -2, TokenClass.Value );
			case 251:
				return new FunctionInfo( funcType, "REQUENCY", TokenClass.Value, -2, TokenClass.Value );
			case 252:
				return new FunctionInfo( funcType, "FREQUENCY", TokenClass.Value, 2, TokenClass.Reference );
			case 253:
				return new FunctionInfo( funcType, "ADDTOOLBAR", TokenClass.Value, -2, TokenClass.Value );
			case 254:
				return new FunctionInfo( funcType, "DELETETOOLBAR", TokenClass.Value, -2, TokenClass.Value );
			case 255:
				return new FunctionInfo( funcType, "EXTERNAL", TokenClass.Value, -1, TokenClass.Value );
			case 256:
				return new FunctionInfo( funcType, "RESETTOOLBAR", TokenClass.Value, -2, TokenClass.Value );
			case 257:
				return new FunctionInfo( funcType, "EVALUATE", TokenClass.Value, -2, TokenClass.Value );
			case 258:
				return new FunctionInfo( funcType, "GETTOOLBAR", TokenClass.Value, -2, TokenClass.Value );
			case 259:
				return new FunctionInfo( funcType, "GETTOOL", TokenClass.Value, -2, TokenClass.Value );
			case 260:
				return new FunctionInfo( funcType, "SPELLINGCHECK", TokenClass.Value, -2, TokenClass.Value );
			case 261:
				return new FunctionInfo( funcType, "ERRORTYPE", TokenClass.Value, 1, TokenClass.Value );
			case 262:
				return new FunctionInfo( funcType, "APPTITLE", TokenClass.Value, -2, TokenClass.Value );
			case 263:
				return new FunctionInfo( funcType, "WINDOWTITLE", TokenClass.Value, -2, TokenClass.Value );
			case 264:
				return new FunctionInfo( funcType, "SAVETOOLBAR", TokenClass.Value, -2, TokenClass.Value );
			case 265:
				return new FunctionInfo( funcType, "ENABLETOOL", TokenClass.Value, -2, TokenClass.Value );
			case 266:
				return new FunctionInfo( funcType, "PRESSTOOL", TokenClass.Value, -2, TokenClass.Value );
			case 267:
				return new FunctionInfo( funcType, "REGISTERID", TokenClass.Value, -2, TokenClass.Value );
			case 268:
				return new FunctionInfo( funcType, "GETWORKBOOK", TokenClass.Value, -2, TokenClass.Value );
			case 269:
				return new FunctionInfo( funcType, "AVEDEV", TokenClass.Value, -1, TokenClass.Reference );
			case 270:
				return new FunctionInfo( funcType, "BETADIST", TokenClass.Value, -1, TokenClass.Value );
			case 271:
				return new FunctionInfo( funcType, "GAMMALN", TokenClass.Value, 1, TokenClass.Value );
			case 272:
				return new FunctionInfo( funcType, "BETAINV", TokenClass.Value, -1, TokenClass.Value );
			case 273:
				return new FunctionInfo( funcType, "BINOMDIST", TokenClass.Value, 4, TokenClass.Value );
			case 274:
				return new FunctionInfo( funcType, "CHIDIST", TokenClass.Value, 2, TokenClass.Value );
			case 275:
				return new FunctionInfo( funcType, "CHIINV", TokenClass.Value, 2, TokenClass.Value );
			case 276:
				return new FunctionInfo( funcType, "COMBIN", TokenClass.Value, 2, TokenClass.Value );
			case 277:
				return new FunctionInfo( funcType, "CONFIDENCE", TokenClass.Value, 3, TokenClass.Value );
			case 278:
				return new FunctionInfo( funcType, "CRITBINOM", TokenClass.Value, 3, TokenClass.Value );
			case 279:
				return new FunctionInfo( funcType, "EVEN", TokenClass.Value, 1, TokenClass.Value );
			case 280:
				return new FunctionInfo( funcType, "EXPONDIST", TokenClass.Value, 3, TokenClass.Value );
			case 281:
				return new FunctionInfo( funcType, "FDIST", TokenClass.Value, 3, TokenClass.Value );
			case 282:
				return new FunctionInfo( funcType, "FINV", TokenClass.Value, 3, TokenClass.Value );
			case 283:
				return new FunctionInfo( funcType, "FISHER", TokenClass.Value, 1, TokenClass.Value );
			case 284:
				return new FunctionInfo( funcType, "FISHERINV", TokenClass.Value, 1, TokenClass.Value );
			case 285:
				return new FunctionInfo( funcType, "FLOOR", TokenClass.Value, 2, TokenClass.Value );
			case 286:
				return new FunctionInfo( funcType, "GAMMADIST", TokenClass.Value, 4, TokenClass.Value );
			case 287:
				return new FunctionInfo( funcType, "GAMMAINV", TokenClass.Value, 3, TokenClass.Value );
			case 288:
				return new FunctionInfo( funcType, "CEILING", TokenClass.Value, 2, TokenClass.Value );
			case 289:
				return new FunctionInfo( funcType, "HYPGEOMDIST", TokenClass.Value, 4, TokenClass.Value );
			case 290:
				return new FunctionInfo( funcType, "LOGNORMDIST", TokenClass.Value, 3, TokenClass.Value );
			case 291:
				return new FunctionInfo( funcType, "LOGINV", TokenClass.Value, 3, TokenClass.Value );
			case 292:
				return new FunctionInfo( funcType, "NEGBINOMDIST", TokenClass.Value, 3, TokenClass.Value );
			case 293:
				return new FunctionInfo( funcType, "NORMDIST", TokenClass.Value, 4, TokenClass.Value );
			case 294:
				return new FunctionInfo( funcType, "NORMSDIST", TokenClass.Value, 1, TokenClass.Value );
			case 295:
				return new FunctionInfo( funcType, "NORMINV", TokenClass.Value, 3, TokenClass.Value );
			case 296:
				return new FunctionInfo( funcType, "NORMSINV", TokenClass.Value, 1, TokenClass.Value );
			case 297:
				return new FunctionInfo( funcType, "STANDARDIZE", TokenClass.Value, 3, TokenClass.Value );
			case 298:
				return new FunctionInfo( funcType, "ODD", TokenClass.Value, 1, TokenClass.Value );
			case 299:
				return new FunctionInfo( funcType, "PERMUT", TokenClass.Value, 2, TokenClass.Value );
			case 300:
				return new FunctionInfo( funcType, "POISSON", TokenClass.Value, 3, TokenClass.Value );
			case 301:
				return new FunctionInfo( funcType, "TDIST", TokenClass.Value, 3, TokenClass.Value );
			case 302:
				return new FunctionInfo( funcType, "WEIBULL", TokenClass.Value, 4, TokenClass.Value );
			case 303:
				return new FunctionInfo( funcType, "SUMXMY2", TokenClass.Value, 2, TokenClass.Array );
			case 304:
				return new FunctionInfo( funcType, "SUMX2MY2", TokenClass.Value, 2, TokenClass.Array );
			case 305:
				return new FunctionInfo( funcType, "SUMX2PY2", TokenClass.Value, 2, TokenClass.Array );
			case 306:
				return new FunctionInfo( funcType, "CHITEST", TokenClass.Value, 2, TokenClass.Array );
			case 307:
				return new FunctionInfo( funcType, "CORREL", TokenClass.Value, 2, TokenClass.Array );
			case 308:
				return new FunctionInfo( funcType, "COVAR", TokenClass.Value, 2, TokenClass.Array );
			case 309:
				return new FunctionInfo( funcType, "FORECAST", TokenClass.Value, 3, TokenClass.Array );
			case 310:
				return new FunctionInfo( funcType, "FTEST", TokenClass.Value, 2, TokenClass.Array );
			case 311:
				return new FunctionInfo( funcType, "INTERCEPT", TokenClass.Value, 2, TokenClass.Array );
			case 312:
				return new FunctionInfo( funcType, "PEARSON", TokenClass.Value, 2, TokenClass.Array );
			case 313:
				return new FunctionInfo( funcType, "RSQ", TokenClass.Value, 2, TokenClass.Array );
			case 314:
				return new FunctionInfo( funcType, "STEYX", TokenClass.Value, 2, TokenClass.Array );
			case 315:
				return new FunctionInfo( funcType, "SLOPE", TokenClass.Value, 2, TokenClass.Array );
			case 316:
				return new FunctionInfo( funcType, "TTEST", TokenClass.Value, 4, TokenClass.Value );
			case 317:
				return new FunctionInfo( funcType, "PROB", TokenClass.Value, -1, TokenClass.Value );
			case 318:
				return new FunctionInfo( funcType, "DEVSQ", TokenClass.Value, -1, TokenClass.Reference );
			case 319:
				return new FunctionInfo( funcType, "GEOMEAN", TokenClass.Value, -1, TokenClass.Reference );
			case 320:
				return new FunctionInfo( funcType, "HARMEAN", TokenClass.Value, -1, TokenClass.Reference );
			case 321:
				return new FunctionInfo( funcType, "SUMSQ", TokenClass.Value, -1, TokenClass.Reference );
			case 322:
				return new FunctionInfo( funcType, "KURT", TokenClass.Value, -1, TokenClass.Reference );
			case 323:
				return new FunctionInfo( funcType, "SKEW", TokenClass.Value, -1, TokenClass.Reference );
			case 324:
				return new FunctionInfo( funcType, "ZTEST", TokenClass.Value, -1, TokenClass.Value );
			case 325:
				return new FunctionInfo( funcType, "LARGE", TokenClass.Value, 2, TokenClass.Value );
			case 326:
				return new FunctionInfo( funcType, "SMALL", true, TokenClass.Value, 2, TokenClass.Value );
			case 327:
				return new FunctionInfo( funcType, "QUARTILE", TokenClass.Value, 2, TokenClass.Value );
			case 328:
				return new FunctionInfo( funcType, "PERCENTILE", TokenClass.Value, 2, TokenClass.Value );
			case 329:
				return new FunctionInfo( funcType, "PERCENTRANK", TokenClass.Value, -1, TokenClass.Value );
			case 330:
				return new FunctionInfo( funcType, "MODE", TokenClass.Value, -1, TokenClass.Array );
			case 331:
				return new FunctionInfo( funcType, "TRIMMEAN", TokenClass.Value, 2, TokenClass.Value );
			case 332:
				return new FunctionInfo( funcType, "TINV", TokenClass.Value, 2, TokenClass.Value );
			case 334:
				return new FunctionInfo( funcType, "MOVIECOMMAND", TokenClass.Value, -2, TokenClass.Value );
			case 335:
				return new FunctionInfo( funcType, "GETMOVIE", TokenClass.Value, -2, TokenClass.Value );
			case 336:
				return new FunctionInfo( funcType, "CONCATENATE", TokenClass.Value, -1, TokenClass.Value );
			case 337:
				return new FunctionInfo( funcType, "POWER", TokenClass.Value, 2, TokenClass.Value );
			case 338:
				return new FunctionInfo( funcType, "PIVOTADDDATA", TokenClass.Value, -2, TokenClass.Value );
			case 339:
				return new FunctionInfo( funcType, "GETPIVOTTABLE", TokenClass.Value, -2, TokenClass.Value );
			case 340:
				return new FunctionInfo( funcType, "GETPIVOTFIELD", TokenClass.Value, -2, TokenClass.Value );
			case 341:
				return new FunctionInfo( funcType, "GETPIVOTITEM", TokenClass.Value, -2, TokenClass.Value );
			case 342:
				return new FunctionInfo( funcType, "RADIANS", TokenClass.Value, 1, TokenClass.Value );
			case 343:
				return new FunctionInfo( funcType, "DEGREES", TokenClass.Value, 1, TokenClass.Value );
			case 344:
				return new FunctionInfo( funcType, "SUBTOTAL", TokenClass.Value, -1, TokenClass.Reference );
			case 345:
				return new FunctionInfo( funcType, "SUMIF", false, TokenClass.Value, -1, TokenClass.Value );
			case 346:
				return new FunctionInfo( funcType, "COUNTIF", true, TokenClass.Value, 2, TokenClass.Value );
			case 347:
				return new FunctionInfo( funcType, "COUNTBLANK", TokenClass.Value, 1, TokenClass.Reference );
			case 348:
				return new FunctionInfo( funcType, "SCENARIOGET", TokenClass.Value, -2, TokenClass.Value );
			case 349:
				return new FunctionInfo( funcType, "OPTIONSLISTSGET", TokenClass.Value, -2, TokenClass.Value );
			case 350:
				return new FunctionInfo( funcType, "ISPMT", TokenClass.Value, 4, TokenClass.Value );
			case 351:
				return new FunctionInfo( funcType, "DATEDIF", TokenClass.Value, 3, TokenClass.Value );
			case 352:
				return new FunctionInfo( funcType, "DATESTRING", TokenClass.Value, 1, TokenClass.Value );
			case 353:
				return new FunctionInfo( funcType, "NUMBERSTRING", TokenClass.Value, 2, TokenClass.Value );
			case 354:
				return new FunctionInfo( funcType, "ROMAN", TokenClass.Value, -1, TokenClass.Value );
			case 355:
				return new FunctionInfo( funcType, "OPENDIALOG", TokenClass.Value, -2, TokenClass.Value );
			case 356:
				return new FunctionInfo( funcType, "SAVEDIALOG", TokenClass.Value, -2, TokenClass.Value );
			case 357:
				return new FunctionInfo( funcType, "VIEWGET", TokenClass.Value, -2, TokenClass.Value );
			case 358:
				return new FunctionInfo( funcType, "GETPIVOTDATA", TokenClass.Value, -1, TokenClass.Value );
			case 359:
				return new FunctionInfo( funcType, "HYPERLINK", TokenClass.Value, -1, TokenClass.Value );
			case 360:
				return new FunctionInfo( funcType, "PHONETIC", TokenClass.Value, 1, TokenClass.Reference );
			case 361:
				return new FunctionInfo( funcType, "AVERAGEA", TokenClass.Value, -1, TokenClass.Reference );
			case 362:
				return new FunctionInfo( funcType, "MAXA", TokenClass.Value, -1, TokenClass.Reference );
			case 363:
				return new FunctionInfo( funcType, "MINA", TokenClass.Value, -1, TokenClass.Reference );
			case 364:
				return new FunctionInfo( funcType, "STDEVPA", TokenClass.Value, -1, TokenClass.Reference );
			case 365:
				return new FunctionInfo( funcType, "VARPA", TokenClass.Value, -1, TokenClass.Reference );
			case 366:
				return new FunctionInfo( funcType, "STDEVA", TokenClass.Value, -1, TokenClass.Reference );
			case 367:
				return new FunctionInfo( funcType, "VARA", TokenClass.Value, -1, TokenClass.Reference );
			default:
				return FunctionInfo.Empty;
		}
	}

	/// <summary>
	/// Возвращает ключ стандартной функции по имени.
	/// </summary>
	/// <param name="name">Имя функции.</param>
	internal static FuncItemType ParseItemType( string name )
	{
		for ( int i = 0; i <= 367; i++ )
		{
			FuncItemType type = (FuncItemType)i;
			if ( name == type.ToString() ) return type;
		}

		return FuncItemType.UNKNOWN;
	}

	/// <summary>
	/// Возвращает ключ специальной функции по имени.
	/// </summary>
	/// <param name="name">Имя функции.</param>
	internal static FuncItemType ParseExtendedType( string name )
	{
		for ( int i = 9000; i <= 9010; i++ )
		{
			FuncItemType type = (FuncItemType)i;
			if ( name == type.ToString() ) return type;
		}

		return FuncItemType.UNKNOWN;
	}
	#endregion
}
