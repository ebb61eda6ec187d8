using System;
using System.Text;

using C1.Excel;
using C1.Excel.Tokens;

/// <summary>
/// Базовый класс формул "Функция".
/// </summary>
internal abstract class FunctionCallToken : OperatorToken2
{
	#region Properties & variables
	/// <summary>
	/// Ключ функции объекта.
	/// </summary>
	FuncItemType funcType;

	/// <summary>
	/// Возвращает или задает ключ функции.
	/// </summary>
	public FuncItemType FunctionType
	{
		get { return this.funcType; }
		set { this.funcType = value; }
	}

	/// <summary>
	/// Возвращает имя (ключ) функции.
	/// </summary>
	public string FunctionName { get { return this.funcType.ToString(); } }
	/// <summary>
	/// Возвращает true, если формула является формулой спецфункции.
	/// </summary>
	public bool IsSpecial { get { return this.funcType == FuncItemType.SPECIAL; } }

	/// <summary>
	/// Возвращает true, если формула является формулой функции OFFSET.
	/// </summary>
	public bool IsOffset { get { return this.funcType == FuncItemType.OFFSET; } }
	/// <summary>
	/// Возвращает true, если формула является формулой функции INDIRECT.
	/// </summary>
	public bool IsIndirect { get { return this.funcType == FuncItemType.INDIRECT; } }
	/// <summary>
	/// Возвращает true, если формула является формулой функции EXTERNAL.
	/// </summary>
	public bool IsExternal { get { return this.funcType == FuncItemType.EXTERNAL; } }

	public virtual int ArgumentCount { get { return InfoFor( this.funcType ).ArgCount; } }

	/// <summary>
	/// Описание функции.
	/// </summary>
	internal FunctionInfo Info
	{
		get
		{
			return this.FunctionType == FuncItemType.UNKNOWN ? FunctionInfo.Empty : InfoFor( this.FunctionType );
		}
	}
	#endregion

	#region Construction
	public FunctionCallToken( C1XLBook book ) : base( book )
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

			if ( IsExternal && size > 0 )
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

		if ( IsExternal && strs.Length > 0 )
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
				return new FunctionInfo( funcType, "COUNT", StepKind.Third, -1, StepKind.Second );
			case 1:
				return FunctionInfo.Special;
			case 2:
				return new FunctionInfo( funcType, "ISNA", StepKind.Third, 1, StepKind.Third );
			case 3:
				return new FunctionInfo( funcType, "ISERROR", true, StepKind.Third, 1, StepKind.Third );
			case 4:
				return new FunctionInfo( funcType, "SUM", StepKind.Third, -1, StepKind.Second );
			case 5:
				return new FunctionInfo( funcType, "AVERAGE", StepKind.Third, -1, StepKind.Second );
			case 6:
				return new FunctionInfo( funcType, "MIN", StepKind.Third, -1, StepKind.Second );
			case 7:
				return new FunctionInfo( funcType, "MAX", StepKind.Third, -1, StepKind.Second );
			case 8:
				return new FunctionInfo( funcType, "ROW", StepKind.Third, -1, StepKind.Second );
			case 9:
				return new FunctionInfo( funcType, "COLUMN", StepKind.Third, -1, StepKind.Second );
			case 10:
				return new FunctionInfo( funcType, "NA", true, StepKind.Third, 0, StepKind.First );
			case 11:
				return new FunctionInfo( funcType, "NPV", StepKind.Third, -1, StepKind.Second );
			case 12:
				return new FunctionInfo( funcType, "STDEV", StepKind.Third, -1, StepKind.Second );
			case 13:
				return new FunctionInfo( funcType, "DOLLAR", StepKind.Third, -1, StepKind.Third );
			case 14:
				return new FunctionInfo( funcType, "FIXED", true, StepKind.Third, -1, StepKind.Third );
			case 15:
				return new FunctionInfo( funcType, "SIN", true, StepKind.Third, 1, StepKind.Third );
			case 16:
				return new FunctionInfo( funcType, "COS", true, StepKind.Third, 1, StepKind.Third );
			case 17:
				return new FunctionInfo( funcType, "TAN", true, StepKind.Third, 1, StepKind.Third );
			case 18:
				return new FunctionInfo( funcType, "ATAN", true, StepKind.Third, 1, StepKind.Third );
			case 19:
				return new FunctionInfo( funcType, "PI", true, StepKind.Third, 0, StepKind.First );
			case 20:
				return new FunctionInfo( funcType, "SQRT", StepKind.Third, 1, StepKind.Third );
			case 21:
				return new FunctionInfo( funcType, "EXP", true, StepKind.Third, 1, StepKind.Third );
			case 22:
				return new FunctionInfo( funcType, "LN", true, StepKind.Third, 1, StepKind.Third );
			case 23:
				return new FunctionInfo( funcType, "LOG10", true, StepKind.Third, 1, StepKind.Third );
			case 24:
				return new FunctionInfo( funcType, "ABS", true, StepKind.Third, 1, StepKind.Third );
			case 25:
				return new FunctionInfo( funcType, "INT", true, StepKind.Third, 1, StepKind.Third );
			case 26:
				return new FunctionInfo( funcType, "SIGN", true, StepKind.Third, 1, StepKind.Third );
			case 27:
				return new FunctionInfo( funcType, "ROUND", StepKind.Third, 2, StepKind.Third );
			case 28:
				return new FunctionInfo( funcType, "LOOKUP", StepKind.Third, -1, StepKind.Second );
			case 29:
				return new FunctionInfo( funcType, "INDEX", StepKind.Third, -1, new StepKind[] { StepKind.Second, StepKind.Third } );
			case 30:
				return new FunctionInfo( funcType, "REPT", StepKind.Third, 2, StepKind.Third );
			case 31:
				return new FunctionInfo( funcType, "MID", true, StepKind.Third, 3, StepKind.Third );
			case 32:
				return new FunctionInfo( funcType, "LEN", true, StepKind.Third, 1, StepKind.Third );
			case 33:
				return new FunctionInfo( funcType, "VALUE", StepKind.Third, 1, StepKind.Third );
			case 34:
				return new FunctionInfo( funcType, "TRUE", StepKind.Third, 0, StepKind.Third );
			case 35:
				return new FunctionInfo( funcType, "FALSE", StepKind.Third, 0, StepKind.Third );
			case 36:
				return new FunctionInfo( funcType, "AND", StepKind.Third, -1, StepKind.Third );
			case 37:
				return new FunctionInfo( funcType, "OR", StepKind.Third, -1, StepKind.Third );
			case 38:
				return new FunctionInfo( funcType, "NOT", StepKind.Third, 1, StepKind.Third );
			case 39:
				return new FunctionInfo( funcType, "MOD", StepKind.Third, 2, StepKind.Third );
			case 40:
				return new FunctionInfo( funcType, "DCOUNT", StepKind.Third, 3, StepKind.Second );
			case 41:
				return new FunctionInfo( funcType, "DSUM", StepKind.Third, 3, StepKind.Second );
			case 42:
				return new FunctionInfo( funcType, "DAVERAGE", StepKind.Third, 3, StepKind.Second );
			case 43:
				return new FunctionInfo( funcType, "DMIN", StepKind.Third, 3, StepKind.Second );
			case 44:
				return new FunctionInfo( funcType, "DMAX", StepKind.Third, 3, StepKind.Second );
			case 45:
				return new FunctionInfo( funcType, "DSTDEV", StepKind.Third, 3, StepKind.Second );
			case 46:
				return new FunctionInfo( funcType, "VAR", StepKind.Third, -1, StepKind.Second );
			case 47:
				return new FunctionInfo( funcType, "DVAR", StepKind.Third, 3, StepKind.Second );
			case 48:
				return new FunctionInfo( funcType, "TEXT", StepKind.Third, 2, StepKind.Third );
			case 49:
				return new FunctionInfo( funcType, "LINEST", StepKind.Third, -1, StepKind.Second );
			case 50:
				return new FunctionInfo( funcType, "TREND", StepKind.Third, -1, StepKind.Second );
			case 51:
				return new FunctionInfo( funcType, "LOGEST", StepKind.Third, -1, StepKind.Second );
			case 52:
				return new FunctionInfo( funcType, "GROWTH", StepKind.Third, -1, StepKind.Second );
			case 53:
				return new FunctionInfo( funcType, "GOTO", StepKind.First, 0, StepKind.First );
			case 54:
				return new FunctionInfo( funcType, "HALT", StepKind.First, 0, StepKind.First );
			case 56:
				return new FunctionInfo( funcType, "PV", StepKind.Third, -1, StepKind.Third );
			case 57:
				return new FunctionInfo( funcType, "FV", StepKind.Third, -1, StepKind.Third );
			case 58:
				return new FunctionInfo( funcType, "NPER", StepKind.Third, -1, StepKind.Third );
			case 59:
				return new FunctionInfo( funcType, "PMT", StepKind.Third, -1, StepKind.Third );
			case 60:
				return new FunctionInfo( funcType, "RATE", StepKind.Third, -1, StepKind.Third );
			case 61:
				return new FunctionInfo( funcType, "MIRR", StepKind.Third, 3, StepKind.Third );
			case 62:
				return new FunctionInfo( funcType, "IRR", StepKind.Third, -1, StepKind.Second );
			case 63:
				return new FunctionInfo( funcType, "RAND", StepKind.Third, 0, StepKind.Second );
			case 64:
				return new FunctionInfo( funcType, "MATCH", StepKind.Third, -1, StepKind.Second );
			case 65:
				return new FunctionInfo( funcType, "DATE", StepKind.Third, 3, StepKind.Third );
			case 66:
				return new FunctionInfo( funcType, "TIME", StepKind.Third, 3, StepKind.Third );
			case 67:
				return new FunctionInfo( funcType, "DAY", StepKind.Third, 1, StepKind.Third );
			case 68:
				return new FunctionInfo( funcType, "MONTH", StepKind.Third, 1, StepKind.Third );
			case 69:
				return new FunctionInfo( funcType, "YEAR", StepKind.Third, 1, StepKind.Third );
			case 70:
				return new FunctionInfo( funcType, "WEEKDAY", StepKind.Third, -1, StepKind.Third );
			case 71:
				return new FunctionInfo( funcType, "HOUR", StepKind.Third, 1, StepKind.Third );
			case 72:
				return new FunctionInfo( funcType, "MINUTE", StepKind.Third, 1, StepKind.Third );
			case 73:
				return new FunctionInfo( funcType, "SECOND", StepKind.Third, 1, StepKind.Third );
			case 74:
				return new FunctionInfo( funcType, "NOW", StepKind.Third, 0, StepKind.Second );
			case 75:
				return new FunctionInfo( funcType, "AREAS", StepKind.Third, 1, StepKind.Second );
			case 76:
				return new FunctionInfo( funcType, "ROWS", StepKind.Third, 1, StepKind.Second );
			case 77:
				return new FunctionInfo( funcType, "COLUMNS", StepKind.Third, 1, StepKind.Second );
			case 78:
				return new FunctionInfo( funcType, "OFFSET", StepKind.Second, -1, new StepKind[] { StepKind.Second, StepKind.Third, StepKind.Second } );
			case 79:
				return new FunctionInfo( funcType, "ABSREF", StepKind.Second, 0, StepKind.First );
			case 80:
				return new FunctionInfo( funcType, "RELREF", StepKind.Second, 0, StepKind.First );
			case 81:
				return new FunctionInfo( funcType, "ARGUMENT", true, StepKind.Third, 0, StepKind.First );
			case 82:
				return new FunctionInfo( funcType, "SEARCH", StepKind.Third, -1, StepKind.Third );
			case 83:
				return new FunctionInfo( funcType, "TRANSPOSE", StepKind.Third, 1, StepKind.Third );
			case 84:
				return new FunctionInfo( funcType, "ERROR", StepKind.First, 0, StepKind.First );
			case 85:
				return new FunctionInfo( funcType, "STEP", StepKind.First, 0, StepKind.First );
			case 86:
				return new FunctionInfo( funcType, "TYPE", StepKind.Third, 1, StepKind.Third );
			case 87:
				return new FunctionInfo( funcType, "ECHO", StepKind.Third, 1, StepKind.Third );
			case 88:
				return new FunctionInfo( funcType, "SETNAME", StepKind.Third, 1, StepKind.Third );
			case 89:
				return new FunctionInfo( funcType, "CALLER", true, StepKind.Third, 0, StepKind.First );
			case 90:
				return new FunctionInfo( funcType, "DEREF", true, StepKind.Third, 0, StepKind.First );
			case 91:
				return new FunctionInfo( funcType, "WINDOWS", StepKind.Second, 0, StepKind.First );
			case 92:
				return new FunctionInfo( funcType, "SERIES", StepKind.Second, 0, StepKind.First );
			case 93:
				return new FunctionInfo( funcType, "DOCUMENTS", StepKind.Second, 0, StepKind.First );
			case 94:
				return new FunctionInfo( funcType, "ACTIVECELL", StepKind.Second, 0, StepKind.First );
			case 95:
				return new FunctionInfo( funcType, "SELECTION", StepKind.Second, 0, StepKind.First );
			case 96:
				return new FunctionInfo( funcType, "RESULT", StepKind.Second, 0, StepKind.First );
			case 97:
				return new FunctionInfo( funcType, "ATAN2", StepKind.Third, 2, StepKind.Third );
			case 98:
				return new FunctionInfo( funcType, "ASIN", StepKind.Third, 1, StepKind.Third );
			case 99:
				return new FunctionInfo( funcType, "ACOS", StepKind.Third, 1, StepKind.Third );
			case 100:
				return new FunctionInfo( funcType, "CHOOSE", StepKind.Second, -1, StepKind.First );
			case 101:
				return new FunctionInfo( funcType, "HLOOKUP", StepKind.Third, -1, StepKind.Second );
			case 102:
				return new FunctionInfo( funcType, "VLOOKUP", StepKind.Third, -1, StepKind.Second );
			case 103:
				return new FunctionInfo( funcType, "LINKS", StepKind.Second, 0, StepKind.First );
			case 104:
				return new FunctionInfo( funcType, "INPUT", StepKind.Second, 0, StepKind.First );
			case 105:
				return new FunctionInfo( funcType, "ISREF", StepKind.Third, 1, StepKind.Second );
			case 106:
				return new FunctionInfo( funcType, "GETFORMULA", StepKind.Second, 0, StepKind.First );
			case 107:
				return new FunctionInfo( funcType, "GETNAME", StepKind.Second, 0, StepKind.First );
			case 108:
				return new FunctionInfo( funcType, "SETVALUE", StepKind.Third, 1, StepKind.Third );
			case 109:
				return new FunctionInfo( funcType, "LOG", StepKind.Third, -1, StepKind.Third );
			case 110:
				return new FunctionInfo( funcType, "EXEC", StepKind.Third, -1, StepKind.Third );
			case 111:
				return new FunctionInfo( funcType, "CHAR", StepKind.Third, 1, StepKind.Third );
			case 112:
				return new FunctionInfo( funcType, "LOWER", true, StepKind.Third, 1, StepKind.Third );
			case 113:
				return new FunctionInfo( funcType, "UPPER", true, StepKind.Third, 1, StepKind.Third );
			case 114:
				return new FunctionInfo( funcType, "PROPER", StepKind.Third, 1, StepKind.Third );
			case 115:
				return new FunctionInfo( funcType, "LEFT", StepKind.Third, -1, StepKind.Third );
			case 116:
				return new FunctionInfo( funcType, "RIGHT", StepKind.Third, -1, StepKind.Third );
			case 117:
				return new FunctionInfo( funcType, "EXACT", StepKind.Third, 2, StepKind.Third );
			case 118:
				return new FunctionInfo( funcType, "TRIM", true, StepKind.Third, 1, StepKind.Third );
			case 119:
				return new FunctionInfo( funcType, "REPLACE", StepKind.Third, 4, StepKind.Third );
			case 120:
				return new FunctionInfo( funcType, "SUBSTITUTE", StepKind.Third, -1, StepKind.Third );
			case 121:
				return new FunctionInfo( funcType, "CODE", StepKind.Third, 1, StepKind.Third );
			case 122:
				return new FunctionInfo( funcType, "NAMES", StepKind.Second, 0, StepKind.First );
			case 123:
				return new FunctionInfo( funcType, "DIRECTORY", true, StepKind.Third, 0, StepKind.First );
			case 124:
				return new FunctionInfo( funcType, "FIND", StepKind.Third, -1, StepKind.Third );
			case 125:
				return new FunctionInfo( funcType, "CELL", StepKind.Third, -2, new StepKind[] { StepKind.Third, StepKind.Second } );
			case 126:
				return new FunctionInfo( funcType, "ISERR", StepKind.Third, 1, StepKind.Third );
			case 127:
				return new FunctionInfo( funcType, "ISTEXT", StepKind.Third, 1, StepKind.Third );
			case 128:
				return new FunctionInfo( funcType, "ISNUMBER", true, StepKind.Third, 1, StepKind.Third );
			case 129:
				return new FunctionInfo( funcType, "ISBLANK", true, StepKind.Third, 1, StepKind.Third );
			case 130:
				return new FunctionInfo( funcType, "T", StepKind.Third, 1, StepKind.Second );
			case 131:
				return new FunctionInfo( funcType, "N", StepKind.Third, 1, StepKind.Second );
			case 132:
				return new FunctionInfo( funcType, "FOPEN", StepKind.Third, -1, StepKind.Third );
			case 133:
				return new FunctionInfo( funcType, "FCLOSE", StepKind.First, 1, StepKind.Third );
			case 134:
				return new FunctionInfo( funcType, "FSIZE", StepKind.Third, 1, StepKind.Third );
			case 135:
				return new FunctionInfo( funcType, "FREADLN", StepKind.Third, 1, StepKind.Third );
			case 136:
				return new FunctionInfo( funcType, "FREAD", StepKind.Third, 1, StepKind.Third );
			case 137:
				return new FunctionInfo( funcType, "FWRITELN", StepKind.Third, -1, StepKind.Third );
			case 138:
				return new FunctionInfo( funcType, "FWRITE", StepKind.Third, -1, StepKind.Third );
			case 139:
				return new FunctionInfo( funcType, "FPOS", StepKind.Third, -1, StepKind.Third );
			case 140:
				return new FunctionInfo( funcType, "DATEVALUE", StepKind.Third, 1, StepKind.Third );
			case 141:
				return new FunctionInfo( funcType, "TIMEVALUE", StepKind.Third, 1, StepKind.Third );
			case 142:
				return new FunctionInfo( funcType, "SLN", StepKind.Third, 3, StepKind.Third );
			case 143:
				return new FunctionInfo( funcType, "SYD", StepKind.Third, 4, StepKind.Third );
			case 144:
				return new FunctionInfo( funcType, "DDB", StepKind.Third, -1, StepKind.Third );
			case 145:
				return new FunctionInfo( funcType, "GETDEF", StepKind.Third, 1, StepKind.Third );
			case 146:
				return new FunctionInfo( funcType, "REFTEXT", StepKind.Third, 1, StepKind.Third );
			case 147:
				return new FunctionInfo( funcType, "TEXTREF", StepKind.Third, 1, StepKind.Third );
			case 148:
				return new FunctionInfo( funcType, "INDIRECT", StepKind.Second, -1, StepKind.Third );
			case 149:
				return new FunctionInfo( funcType, "REGISTER", StepKind.Third, 1, StepKind.Third );
			case 150:
				return new FunctionInfo( funcType, "CALL", StepKind.Third, -1, StepKind.Third );
			case 151:
				return new FunctionInfo( funcType, "ADDBAR", StepKind.Third, 1, StepKind.Third );
			case 152:
				return new FunctionInfo( funcType, "ADDMENU", StepKind.Third, 1, StepKind.Third );
			case 153:
				return new FunctionInfo( funcType, "ADDCOMMAND", StepKind.Third, 1, StepKind.Third );
			case 154:
				return new FunctionInfo( funcType, "ENABLECOMMAND", StepKind.Third, 1, StepKind.Third );
			case 155:
				return new FunctionInfo( funcType, "CHECKCOMMAND", StepKind.Third, 1, StepKind.Third );
			case 156:
				return new FunctionInfo( funcType, "RENAMECOMMAND", StepKind.Third, 1, StepKind.Third );
			case 157:
				return new FunctionInfo( funcType, "SHOWBAR", StepKind.Third, 1, StepKind.Third );
			case 158:
				return new FunctionInfo( funcType, "DELETEMENU", StepKind.Third, 1, StepKind.Third );
			case 159:
				return new FunctionInfo( funcType, "DELETECOMMAND", StepKind.Third, 1, StepKind.Third );
			case 160:
				return new FunctionInfo( funcType, "GETCHARTITEM", StepKind.Third, 1, StepKind.Third );
			case 161:
				return new FunctionInfo( funcType, "DIALOGBOX", StepKind.Third, 1, StepKind.Third );
			case 162:
				return new FunctionInfo( funcType, "CLEAN", StepKind.Third, 1, StepKind.Third );
			case 163:
				return new FunctionInfo( funcType, "MDETERM", StepKind.Third, 1, StepKind.Fourth );
			case 164:
				return new FunctionInfo( funcType, "MINVERSE", StepKind.Third, 1, StepKind.Fourth );
			case 165:
				return new FunctionInfo( funcType, "MMULT", StepKind.Third, 2, StepKind.Fourth );
			case 166:
				return new FunctionInfo( funcType, "FILES", StepKind.Third, -1, StepKind.Third );
			case 167:
				return new FunctionInfo( funcType, "IPMT", StepKind.Third, -1, StepKind.Third );
			case 168:
				return new FunctionInfo( funcType, "PPMT", StepKind.Third, -1, StepKind.Second );
			case 169:
				return new FunctionInfo( funcType, "COUNTA", StepKind.Third, -1, StepKind.Second );
			case 170:
				return new FunctionInfo( funcType, "CANCELKEY", StepKind.Third, -2, StepKind.Third );
			case 175:
				return new FunctionInfo( funcType, "INITIATE", StepKind.Third, -2, StepKind.Third );
			case 176:
				return new FunctionInfo( funcType, "REQUEST", StepKind.Third, -2, StepKind.Third );
			case 177:
				return new FunctionInfo( funcType, "POKE", StepKind.Third, -2, StepKind.Third );
			case 178:
				return new FunctionInfo( funcType, "EXECUTE", StepKind.Third, -2, StepKind.Third );
			case 179:
				return new FunctionInfo( funcType, "TERMINATE", StepKind.Third, -2, StepKind.Third );
			case 180:
				return new FunctionInfo( funcType, "RESTART", StepKind.Third, -2, StepKind.Third );
			case 181:
				return new FunctionInfo( funcType, "HELP", StepKind.Third, -2, StepKind.Third );
			case 182:
				return new FunctionInfo( funcType, "GETBAR", StepKind.Third, -2, StepKind.Third );
			case 183:
				return new FunctionInfo( funcType, "PRODUCT", StepKind.Third, -1, StepKind.Second );
			case 184:
				return new FunctionInfo( funcType, "FACT", StepKind.Third, 1, StepKind.Third );
			case 185:
				return new FunctionInfo( funcType, "GETCELL", StepKind.Second, -2, StepKind.Third );
			case 186:
				return new FunctionInfo( funcType, "GETWORKSPACE", StepKind.Second, -2, StepKind.Third );
			case 187:
				return new FunctionInfo( funcType, "GETWINDOW", StepKind.Second, -2, StepKind.Third );
			case 188:
				return new FunctionInfo( funcType, "GETDOCUMENT", StepKind.Second, -2, StepKind.Third );
			case 189:
				return new FunctionInfo( funcType, "DPRODUCT", StepKind.Third, 3, StepKind.Second );
			case 190:
				return new FunctionInfo( funcType, "ISNONTEXT", StepKind.Third, 1, StepKind.Third );
			case 191:
				return new FunctionInfo( funcType, "GETNOTE", StepKind.Third, -2, StepKind.Third );
			case 192:
				return new FunctionInfo( funcType, "NOTE", StepKind.Third, -2, StepKind.Third );
			case 193:
				return new FunctionInfo( funcType, "STDEVP", StepKind.Third, -1, StepKind.Second );
			case 194:
				return new FunctionInfo( funcType, "VARP", StepKind.Third, -1, StepKind.Second );
			case 195:
				return new FunctionInfo( funcType, "DSTDEVP", StepKind.Third, 3, StepKind.Second );
			case 196:
				return new FunctionInfo( funcType, "DVARP", StepKind.Third, 3, StepKind.Second );
			case 197:
				return new FunctionInfo( funcType, "TRUNC", StepKind.Third, -1, StepKind.Third );
			case 198:
				return new FunctionInfo( funcType, "ISLOGICAL", StepKind.Third, 1, StepKind.Third );
			case 199:
				return new FunctionInfo( funcType, "DCOUNTA", StepKind.Third, 3, StepKind.Second );
			case 200:
				return new FunctionInfo( funcType, "DELETEBAR", StepKind.Third, -2, StepKind.Third );
			case 201:
				return new FunctionInfo( funcType, "UNREGISTER", StepKind.Third, -2, StepKind.Third );
			case 204:
				return new FunctionInfo( funcType, "USDOLLAR", StepKind.Third, -1, StepKind.Third );
			case 205:
				return new FunctionInfo( funcType, "FINDB", StepKind.Third, -1, StepKind.Third );
			case 206:
				return new FunctionInfo( funcType, "SEARCHB", StepKind.Third, -1, StepKind.Third );
			case 207:
				return new FunctionInfo( funcType, "REPLACEB", StepKind.Third, 4, StepKind.Third );
			case 208:
				return new FunctionInfo( funcType, "LEFTB", StepKind.Third, -1, StepKind.Third );
			case 209:
				return new FunctionInfo( funcType, "RIGHTB", StepKind.Third, -1, StepKind.Third );
			case 210:
				return new FunctionInfo( funcType, "MIDB", StepKind.Third, 3, StepKind.Third );
			case 211:
				return new FunctionInfo( funcType, "LENB", StepKind.Third, 1, StepKind.Third );
			case 212:
				return new FunctionInfo( funcType, "ROUNDUP", StepKind.Third, 2, StepKind.Third );
			case 213:
				return new FunctionInfo( funcType, "ROUNDDOWN", StepKind.Third, 2, StepKind.Third );
			case 214:
				return new FunctionInfo( funcType, "ASC", StepKind.Third, 1, StepKind.Third );
			case 215:
				return new FunctionInfo( funcType, "DBCS", StepKind.Third, 1, StepKind.Third );
			case 216:
				return new FunctionInfo( funcType, "RANK", StepKind.Third, -2, StepKind.Third );
			case 219:
				return new FunctionInfo( funcType, "ADDRESS", StepKind.Third, -1, StepKind.Third );
			case 220:
				return new FunctionInfo( funcType, "DAYS360", StepKind.Third, -2, StepKind.Third );
			case 221:
				return new FunctionInfo( funcType, "TODAY", StepKind.Third, 0, StepKind.Second );
			case 222:
				return new FunctionInfo( funcType, "VDB", StepKind.Third, -1, StepKind.Third );
			case 227:
				return new FunctionInfo( funcType, "MEDIAN", StepKind.Third, -1, StepKind.Second );
			case 228:
				return new FunctionInfo( funcType, "SUMPRODUCT", StepKind.Third, -1, StepKind.Fourth );
			case 229:
				return new FunctionInfo( funcType, "SINH", StepKind.Third, 1, StepKind.Third );
			case 230:
				return new FunctionInfo( funcType, "COSH", StepKind.Third, 1, StepKind.Third );
			case 231:
				return new FunctionInfo( funcType, "TANH", StepKind.Third, 1, StepKind.Third );
			case 232:
				return new FunctionInfo( funcType, "ASINH", StepKind.Third, 1, StepKind.Third );
			case 233:
				return new FunctionInfo( funcType, "ACOSH", StepKind.Third, 1, StepKind.Third );
			case 234:
				return new FunctionInfo( funcType, "ATANH", StepKind.Third, 1, StepKind.Third );
			case 235:
				return new FunctionInfo( funcType, "DGET", StepKind.Third, 3, StepKind.Second );
			case 236:
				return new FunctionInfo( funcType, "CREATEOBJECT", StepKind.Third, -2, StepKind.Third );
			case 237:
				return new FunctionInfo( funcType, "VOLATILE", StepKind.Third, -2, StepKind.Third );
			case 238:
				return new FunctionInfo( funcType, "LASTERROR", StepKind.Third, -2, StepKind.Third );
			case 239:
				return new FunctionInfo( funcType, "CUSTOMUNDO", StepKind.Third, -2, StepKind.Third );
			case 240:
				return new FunctionInfo( funcType, "CUSTOMREPEAT", StepKind.Third, -2, StepKind.Third );
			case 241:
				return new FunctionInfo( funcType, "FORMULACONVERT", StepKind.Third, -2, StepKind.Third );
			case 242:
				return new FunctionInfo( funcType, "GETLINKINFO", StepKind.Third, -2, StepKind.Third );
			case 243:
				return new FunctionInfo( funcType, "TEXTBOX", StepKind.Third, -2, StepKind.Third );
			case 244:
				return new FunctionInfo( funcType, "INFO", StepKind.Third, 1, StepKind.Third );
			case 245:
				return new FunctionInfo( funcType, "GROUP", StepKind.Third, -2, StepKind.Third );
			case 246:
				return new FunctionInfo( funcType, "GETOBJECT", StepKind.Third, -2, StepKind.Third );
			case 247:
				return new FunctionInfo( funcType, "DB", StepKind.Third, -2, StepKind.Third );
			case 248:
				return new FunctionInfo( funcType, "PAUSE", StepKind.Third, -2, StepKind.Third );
			case 250:
				return new FunctionInfo( funcType, "RESUME", StepKind.Third, -2, StepKind.Third );
			case 251:
				return new FunctionInfo( funcType, "REQUENCY", StepKind.Third, -2, StepKind.Third );
			case 252:
				return new FunctionInfo( funcType, "FREQUENCY", StepKind.Third, 2, StepKind.Second );
			case 253:
				return new FunctionInfo( funcType, "ADDTOOLBAR", StepKind.Third, -2, StepKind.Third );
			case 254:
				return new FunctionInfo( funcType, "DELETETOOLBAR", StepKind.Third, -2, StepKind.Third );
			case 255:
				return new FunctionInfo( funcType, "EXTERNAL", StepKind.Third, -1, StepKind.Third );
			case 256:
				return new FunctionInfo( funcType, "RESETTOOLBAR", StepKind.Third, -2, StepKind.Third );
			case 257:
				return new FunctionInfo( funcType, "EVALUATE", StepKind.Third, -2, StepKind.Third );
			case 258:
				return new FunctionInfo( funcType, "GETTOOLBAR", StepKind.Third, -2, StepKind.Third );
			case 259:
				return new FunctionInfo( funcType, "GETTOOL", StepKind.Third, -2, StepKind.Third );
			case 260:
				return new FunctionInfo( funcType, "SPELLINGCHECK", StepKind.Third, -2, StepKind.Third );
			case 261:
				return new FunctionInfo( funcType, "ERRORTYPE", StepKind.Third, 1, StepKind.Third );
			case 262:
				return new FunctionInfo( funcType, "APPTITLE", StepKind.Third, -2, StepKind.Third );
			case 263:
				return new FunctionInfo( funcType, "WINDOWTITLE", StepKind.Third, -2, StepKind.Third );
			case 264:
				return new FunctionInfo( funcType, "SAVETOOLBAR", StepKind.Third, -2, StepKind.Third );
			case 265:
				return new FunctionInfo( funcType, "ENABLETOOL", StepKind.Third, -2, StepKind.Third );
			case 266:
				return new FunctionInfo( funcType, "PRESSTOOL", StepKind.Third, -2, StepKind.Third );
			case 267:
				return new FunctionInfo( funcType, "REGISTERID", StepKind.Third, -2, StepKind.Third );
			case 268:
				return new FunctionInfo( funcType, "GETWORKBOOK", StepKind.Third, -2, StepKind.Third );
			case 269:
				return new FunctionInfo( funcType, "AVEDEV", StepKind.Third, -1, StepKind.Second );
			case 270:
				return new FunctionInfo( funcType, "BETADIST", StepKind.Third, -1, StepKind.Third );
			case 271:
				return new FunctionInfo( funcType, "GAMMALN", StepKind.Third, 1, StepKind.Third );
			case 272:
				return new FunctionInfo( funcType, "BETAINV", StepKind.Third, -1, StepKind.Third );
			case 273:
				return new FunctionInfo( funcType, "BINOMDIST", StepKind.Third, 4, StepKind.Third );
			case 274:
				return new FunctionInfo( funcType, "CHIDIST", StepKind.Third, 2, StepKind.Third );
			case 275:
				return new FunctionInfo( funcType, "CHIINV", StepKind.Third, 2, StepKind.Third );
			case 276:
				return new FunctionInfo( funcType, "COMBIN", StepKind.Third, 2, StepKind.Third );
			case 277:
				return new FunctionInfo( funcType, "CONFIDENCE", StepKind.Third, 3, StepKind.Third );
			case 278:
				return new FunctionInfo( funcType, "CRITBINOM", StepKind.Third, 3, StepKind.Third );
			case 279:
				return new FunctionInfo( funcType, "EVEN", StepKind.Third, 1, StepKind.Third );
			case 280:
				return new FunctionInfo( funcType, "EXPONDIST", StepKind.Third, 3, StepKind.Third );
			case 281:
				return new FunctionInfo( funcType, "FDIST", StepKind.Third, 3, StepKind.Third );
			case 282:
				return new FunctionInfo( funcType, "FINV", StepKind.Third, 3, StepKind.Third );
			case 283:
				return new FunctionInfo( funcType, "FISHER", StepKind.Third, 1, StepKind.Third );
			case 284:
				return new FunctionInfo( funcType, "FISHERINV", StepKind.Third, 1, StepKind.Third );
			case 285:
				return new FunctionInfo( funcType, "FLOOR", StepKind.Third, 2, StepKind.Third );
			case 286:
				return new FunctionInfo( funcType, "GAMMADIST", StepKind.Third, 4, StepKind.Third );
			case 287:
				return new FunctionInfo( funcType, "GAMMAINV", StepKind.Third, 3, StepKind.Third );
			case 288:
				return new FunctionInfo( funcType, "CEILING", StepKind.Third, 2, StepKind.Third );
			case 289:
				return new FunctionInfo( funcType, "HYPGEOMDIST", StepKind.Third, 4, StepKind.Third );
			case 290:
				return new FunctionInfo( funcType, "LOGNORMDIST", StepKind.Third, 3, StepKind.Third );
			case 291:
				return new FunctionInfo( funcType, "LOGINV", StepKind.Third, 3, StepKind.Third );
			case 292:
				return new FunctionInfo( funcType, "NEGBINOMDIST", StepKind.Third, 3, StepKind.Third );
			case 293:
				return new FunctionInfo( funcType, "NORMDIST", StepKind.Third, 4, StepKind.Third );
			case 294:
				return new FunctionInfo( funcType, "NORMSDIST", StepKind.Third, 1, StepKind.Third );
			case 295:
				return new FunctionInfo( funcType, "NORMINV", StepKind.Third, 3, StepKind.Third );
			case 296:
				return new FunctionInfo( funcType, "NORMSINV", StepKind.Third, 1, StepKind.Third );
			case 297:
				return new FunctionInfo( funcType, "STANDARDIZE", StepKind.Third, 3, StepKind.Third );
			case 298:
				return new FunctionInfo( funcType, "ODD", StepKind.Third, 1, StepKind.Third );
			case 299:
				return new FunctionInfo( funcType, "PERMUT", StepKind.Third, 2, StepKind.Third );
			case 300:
				return new FunctionInfo( funcType, "POISSON", StepKind.Third, 3, StepKind.Third );
			case 301:
				return new FunctionInfo( funcType, "TDIST", StepKind.Third, 3, StepKind.Third );
			case 302:
				return new FunctionInfo( funcType, "WEIBULL", StepKind.Third, 4, StepKind.Third );
			case 303:
				return new FunctionInfo( funcType, "SUMXMY2", StepKind.Third, 2, StepKind.Fourth );
			case 304:
				return new FunctionInfo( funcType, "SUMX2MY2", StepKind.Third, 2, StepKind.Fourth );
			case 305:
				return new FunctionInfo( funcType, "SUMX2PY2", StepKind.Third, 2, StepKind.Fourth );
			case 306:
				return new FunctionInfo( funcType, "CHITEST", StepKind.Third, 2, StepKind.Fourth );
			case 307:
				return new FunctionInfo( funcType, "CORREL", StepKind.Third, 2, StepKind.Fourth );
			case 308:
				return new FunctionInfo( funcType, "COVAR", StepKind.Third, 2, StepKind.Fourth );
			case 309:
				return new FunctionInfo( funcType, "FORECAST", StepKind.Third, 3, StepKind.Fourth );
			case 310:
				return new FunctionInfo( funcType, "FTEST", StepKind.Third, 2, StepKind.Fourth );
			case 311:
				return new FunctionInfo( funcType, "INTERCEPT", StepKind.Third, 2, StepKind.Fourth );
			case 312:
				return new FunctionInfo( funcType, "PEARSON", StepKind.Third, 2, StepKind.Fourth );
			case 313:
				return new FunctionInfo( funcType, "RSQ", StepKind.Third, 2, StepKind.Fourth );
			case 314:
				return new FunctionInfo( funcType, "STEYX", StepKind.Third, 2, StepKind.Fourth );
			case 315:
				return new FunctionInfo( funcType, "SLOPE", StepKind.Third, 2, StepKind.Fourth );
			case 316:
				return new FunctionInfo( funcType, "TTEST", StepKind.Third, 4, StepKind.Third );
			case 317:
				return new FunctionInfo( funcType, "PROB", StepKind.Third, -1, StepKind.Third );
			case 318:
				return new FunctionInfo( funcType, "DEVSQ", StepKind.Third, -1, StepKind.Second );
			case 319:
				return new FunctionInfo( funcType, "GEOMEAN", StepKind.Third, -1, StepKind.Second );
			case 320:
				return new FunctionInfo( funcType, "HARMEAN", StepKind.Third, -1, StepKind.Second );
			case 321:
				return new FunctionInfo( funcType, "SUMSQ", StepKind.Third, -1, StepKind.Second );
			case 322:
				return new FunctionInfo( funcType, "KURT", StepKind.Third, -1, StepKind.Second );
			case 323:
				return new FunctionInfo( funcType, "SKEW", StepKind.Third, -1, StepKind.Second );
			case 324:
				return new FunctionInfo( funcType, "ZTEST", StepKind.Third, -1, StepKind.Third );
			case 325:
				return new FunctionInfo( funcType, "LARGE", StepKind.Third, 2, StepKind.Third );
			case 326:
				return new FunctionInfo( funcType, "SMALL", true, StepKind.Third, 2, StepKind.Third );
			case 327:
				return new FunctionInfo( funcType, "QUARTILE", StepKind.Third, 2, StepKind.Third );
			case 328:
				return new FunctionInfo( funcType, "PERCENTILE", StepKind.Third, 2, StepKind.Third );
			case 329:
				return new FunctionInfo( funcType, "PERCENTRANK", StepKind.Third, -1, StepKind.Third );
			case 330:
				return new FunctionInfo( funcType, "MODE", StepKind.Third, -1, StepKind.Fourth );
			case 331:
				return new FunctionInfo( funcType, "TRIMMEAN", StepKind.Third, 2, StepKind.Third );
			case 332:
				return new FunctionInfo( funcType, "TINV", StepKind.Third, 2, StepKind.Third );
			case 334:
				return new FunctionInfo( funcType, "MOVIECOMMAND", StepKind.Third, -2, StepKind.Third );
			case 335:
				return new FunctionInfo( funcType, "GETMOVIE", StepKind.Third, -2, StepKind.Third );
			case 336:
				return new FunctionInfo( funcType, "CONCATENATE", StepKind.Third, -1, StepKind.Third );
			case 337:
				return new FunctionInfo( funcType, "POWER", StepKind.Third, 2, StepKind.Third );
			case 338:
				return new FunctionInfo( funcType, "PIVOTADDDATA", StepKind.Third, -2, StepKind.Third );
			case 339:
				return new FunctionInfo( funcType, "GETPIVOTTABLE", StepKind.Third, -2, StepKind.Third );
			case 340:
				return new FunctionInfo( funcType, "GETPIVOTFIELD", StepKind.Third, -2, StepKind.Third );
			case 341:
				return new FunctionInfo( funcType, "GETPIVOTITEM", StepKind.Third, -2, StepKind.Third );
			case 342:
				return new FunctionInfo( funcType, "RADIANS", StepKind.Third, 1, StepKind.Third );
			case 343:
				return new FunctionInfo( funcType, "DEGREES", StepKind.Third, 1, StepKind.Third );
			case 344:
				return new FunctionInfo( funcType, "SUBTOTAL", StepKind.Third, -1, StepKind.Second );
			case 345:
				return new FunctionInfo( funcType, "SUMIF", false, StepKind.Third, -1, StepKind.Third );
			case 346:
				return new FunctionInfo( funcType, "COUNTIF", true, StepKind.Third, 2, StepKind.Third );
			case 347:
				return new FunctionInfo( funcType, "COUNTBLANK", StepKind.Third, 1, StepKind.Second );
			case 348:
				return new FunctionInfo( funcType, "SCENARIOGET", StepKind.Third, -2, StepKind.Third );
			case 349:
				return new FunctionInfo( funcType, "OPTIONSLISTSGET", StepKind.Third, -2, StepKind.Third );
			case 350:
				return new FunctionInfo( funcType, "ISPMT", StepKind.Third, 4, StepKind.Third );
			case 351:
				return new FunctionInfo( funcType, "DATEDIF", StepKind.Third, 3, StepKind.Third );
			case 352:
				return new FunctionInfo( funcType, "DATESTRING", StepKind.Third, 1, StepKind.Third );
			case 353:
				return new FunctionInfo( funcType, "NUMBERSTRING", StepKind.Third, 2, StepKind.Third );
			case 354:
				return new FunctionInfo( funcType, "ROMAN", StepKind.Third, -1, StepKind.Third );
			case 355:
				return new FunctionInfo( funcType, "OPENDIALOG", StepKind.Third, -2, StepKind.Third );
			case 356:
				return new FunctionInfo( funcType, "SAVEDIALOG", StepKind.Third, -2, StepKind.Third );
			case 357:
				return new FunctionInfo( funcType, "VIEWGET", StepKind.Third, -2, StepKind.Third );
			case 358:
				return new FunctionInfo( funcType, "GETPIVOTDATA", StepKind.Third, -1, StepKind.Third );
			case 359:
				return new FunctionInfo( funcType, "HYPERLINK", StepKind.Third, -1, StepKind.Third );
			case 360:
				return new FunctionInfo( funcType, "PHONETIC", StepKind.Third, 1, StepKind.Second );
			case 361:
				return new FunctionInfo( funcType, "AVERAGEA", StepKind.Third, -1, StepKind.Second );
			case 362:
				return new FunctionInfo( funcType, "MAXA", StepKind.Third, -1, StepKind.Second );
			case 363:
				return new FunctionInfo( funcType, "MINA", StepKind.Third, -1, StepKind.Second );
			case 364:
				return new FunctionInfo( funcType, "STDEVPA", StepKind.Third, -1, StepKind.Second );
			case 365:
				return new FunctionInfo( funcType, "VARPA", StepKind.Third, -1, StepKind.Second );
			case 366:
				return new FunctionInfo( funcType, "STDEVA", StepKind.Third, -1, StepKind.Second );
			case 367:
				return new FunctionInfo( funcType, "VARA", StepKind.Third, -1, StepKind.Second );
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
