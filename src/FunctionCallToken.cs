/*
 * Models a formula token that calls a function. The token holds a FuncItemType key, which starts
 * as UNKNOWN, and works out its name, kind flags, argument count and FunctionInfo from that key.
 * The static InfoFor table maps each numeric key to a FunctionInfo, and ArgumentCount,
 * OperandCount and Info all read through it, so editing a table entry changes the counts the token
 * reports. Text builds the call from child tokens read from the last child backwards, while Format
 * builds it from a string array read front to back. For EXTERNAL calls, both take the function's
 * name from an argument slot instead of from the key.
 */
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
		// Plain read of the key. Nothing is cached from it, so every derived member (FunctionName,
		// the Is* flags, ArgumentCount, Info) reflects the current value at once.
		get { return this.funcType; }
		// The setter does no validation. Any FuncItemType value is accepted, including ones with
		// no case in InfoFor; those then report FunctionInfo.Empty through InfoFor's default
		// branch.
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

	/// <summary>
	/// Calls InfoFor on every read and takes ArgCount from the FunctionInfo it gets back. Most keys
	/// build a new FunctionInfo each time. The value is passed on unchanged, so the -1 and -2
	/// counts used in the table reach callers as they are. Unlike Info, it goes straight to InfoFor
	/// without testing for UNKNOWN first. Derived classes may override it, and OperandCount then
	/// follows the override.
	/// </summary>
	public virtual int ArgumentCount { get { return InfoFor( this.funcType ).ArgCount; } }

	/// <summary>
	/// Описание функции.
	/// </summary>
	internal FunctionInfo Info
	{
		// The UNKNOWN test comes before the table lookup, so an unset token yields
		// FunctionInfo.Empty whatever numeric value UNKNOWN has in the enum.
		get
		{
			// Example: a fresh token has FunctionType UNKNOWN and gets Empty; after FunctionType =
			// FuncItemType.SUM it gets the entry from case 4, named "SUM".
			return this.FunctionType == FuncItemType.UNKNOWN ? FunctionInfo.Empty : InfoFor( this.FunctionType );
		}
	}
	#endregion

	#region Construction
	/// <summary>
	/// The book is only forwarded to OperatorToken2. The key is set to UNKNOWN, so Info stays Empty
	/// until a caller assigns FunctionType.
	/// </summary>
	public FunctionCallToken( C1XLBook book ) : base( book )
	{
		// Explicit start value. FunctionName and ToString give "UNKNOWN" until the key is
		// replaced.
		this.funcType = FuncItemType.UNKNOWN;
	}
	#endregion

	#region Base Members
	/// <summary>
	/// A function token reports its arguments as its operands. The number therefore comes from the
	/// InfoFor table through ArgumentCount, including the negative counts, and not from the actual
	/// number of children.
	/// </summary>
	public override int OperandCount { get { return this.ArgumentCount; } }
	/// <summary>
	/// A function call contributes no operators of its own. Only its argument operands are counted.
	/// </summary>
	public override int OperatorCount { get { return 0; } }
	/// <summary>
	/// Builds the call text from the child tokens that are actually present, so the argument count
	/// comes from Children.Count rather than from ArgumentCount.
	/// </summary>
	public override string Text
	{
		get
		{
			// Index of the first child position, in loop terms, that is printed as an argument. It
			// becomes 1 when the last child has been used as the function name.
			int first = 0;

			// Children are read from the end backwards: child size-1 is the first argument, child
			// 0 is the last.
			int size = base.Children.Count;
			// For non-EXTERNAL calls, the name printed is the base class's Text, not FunctionName.
			// Format uses ToString instead.
			string name = base.Text;

			StringBuilder sb = new StringBuilder();

			// The size check keeps an EXTERNAL token with no children from indexing Children[-1].
			// Such a token falls through to the else branch and prints "name()".
			if ( IsExternal && size > 0 )
			{
				// For EXTERNAL, the last child, which the reversed reading treats as the first
				// argument, supplies the function's name text.
				sb.Append( base.Children[ size - 1 ].Text );
				// Skips that name child in the argument loop. Example: children [c0, c1, c2] in an
				// EXTERNAL call give "c2text(c1text,c0text)".
				first++;
			}
			else
				sb.Append( name );

			// The parentheses are always written, so a call with no printed arguments still
			// renders as "name()".
			sb.Append( '(' );

			// Loop index i counts printed positions, and the child index is mirrored inside the
			// loop body.
			for ( int i = first; i < size; i++ )
			{
				// A comma goes only between arguments, never before the first printed one. The
				// comparison with first, not with 0, keeps the EXTERNAL case from starting with
				// ",".
				if ( i > first ) sb.Append( ',' );

				// Mirrors i to read children last to first. Example without EXTERNAL: children
				// [c0, c1, c2] and size 3 give indexes 2, 1, 0, so the result is "name(c2,c1,c0)".
				// TrimEnd strips trailing white space from each argument's text, so a child whose
				// Text ends in spaces does not leave a gap before the comma or ")".
				sb.Append( base.Children[ ( size - i - 1 ) ].Text.TrimEnd() );
			}

			// Closes the argument list. No spaces are added between arguments, so the output is
			// compact, like "SUM(A1,B2)".
			sb.Append( ')' );
			return sb.ToString();
		}
	}
	/// <summary>
	/// Same layout as Text, but the arguments arrive as already rendered strings in call order,
	/// with strs[0] first. They are not reversed.
	/// </summary>
	public override string Format( string[] strs )
	{
		// Set to 1 when strs[0] has been used as the EXTERNAL function's name.
		int first = 0;

		// The name comes from ToString, which is the enum member name of the key, not the base
		// Text used by the Text property.
		string name = this.ToString();

		StringBuilder sb = new StringBuilder();

		// An empty array for an EXTERNAL token falls to the else branch and gives "EXTERNAL()".
		if ( IsExternal && strs.Length > 0 )
		{
			// Example: EXTERNAL with strs {"F", "1", "2 "} gives "F(1,2)". The first string is the
			// name, and the trailing space of the last string is trimmed.
			sb.Append( strs[ 0 ] );
			first++;
		}
		else
			sb.Append( name );

		sb.Append( '(' );

		// Without EXTERNAL, every string is an argument. Example: SUM with strs {"A1", "B1"} gives
		// "SUM(A1,B1)".
		for ( int i = first; i < strs.Length; i++ )
		{
			if ( i > first ) sb.Append( ',' );

			// Trailing white space of each argument is removed, as in Text. Leading white space is
			// kept.
			sb.Append( strs[ i ].TrimEnd() );
		}

		sb.Append( ')' );
		return sb.ToString();
	}
	/// <summary>
	/// Returns the enum member name of the key. For an integer with no named member, .NET prints
	/// its digits instead. FunctionName gives the same string.
	/// </summary>
	public override string ToString()
	{
		return this.funcType.ToString();
	}
	#endregion

	#region Static
	/// <summary>
	/// Lookup table from a function key to its description. Each case builds an entry from the key,
	/// a display name, a StepKind, an integer count (0 to 4, or -1 or -2) and either one StepKind
	/// or an array of them. Entries are built on each call, apart from the two static ones, so
	/// callers must not rely on reference identity between calls.
	/// </summary>
	internal static FunctionInfo InfoFor( FuncItemType funcType )
	{
		// Switching on the integer value lets the table use plain numeric case labels. The display
		// strings in the cases are separate literals and are not derived from the enum names.
		switch ( (int)funcType )
		{
			// Each number maps to exactly one entry. Case labels are in ascending order, which
			// makes gaps in the numbering easy to spot when adding a key.
			case 0:
				return new FunctionInfo( funcType, "COUNT", StepKind.Value, -1, StepKind.Reference );
			case 1:
				// This key does not build a new entry. It returns the shared FunctionInfo.Special
				// instance.
				return FunctionInfo.Special;
			case 2:
				return new FunctionInfo( funcType, "ISNA", StepKind.Value, 1, StepKind.Value );
			case 3:
				// Some entries use the constructor overload with an extra boolean after the name.
				// In this table it is true everywhere it appears except SUMIF. Entries without it
				// use the overload that omits the flag.
				return new FunctionInfo( funcType, "ISERROR", true, StepKind.Value, 1, StepKind.Value );
			case 4:
				return new FunctionInfo( funcType, "SUM", StepKind.Value, -1, StepKind.Reference );
			case 5:
				return new FunctionInfo( funcType, "AVERAGE", StepKind.Value, -1, StepKind.Reference );
			case 6:
				return new FunctionInfo( funcType, "MIN", StepKind.Value, -1, StepKind.Reference );
			case 7:
				return new FunctionInfo( funcType, "MAX", StepKind.Value, -1, StepKind.Reference );
			case 8:
				return new FunctionInfo( funcType, "ROW", StepKind.Value, -1, StepKind.Reference );
			case 9:
				return new FunctionInfo( funcType, "COLUMN", StepKind.Value, -1, StepKind.Reference );
			case 10:
				return new FunctionInfo( funcType, "NA", true, StepKind.Value, 0, StepKind.None );
			case 11:
				return new FunctionInfo( funcType, "NPV", StepKind.Value, -1, StepKind.Reference );
			case 12:
				return new FunctionInfo( funcType, "STDEV", StepKind.Value, -1, StepKind.Reference );
			case 13:
				return new FunctionInfo( funcType, "DOLLAR", StepKind.Value, -1, StepKind.Value );
			case 14:
				return new FunctionInfo( funcType, "FIXED", true, StepKind.Value, -1, StepKind.Value );
			case 15:
				return new FunctionInfo( funcType, "SIN", true, StepKind.Value, 1, StepKind.Value );
			case 16:
				return new FunctionInfo( funcType, "COS", true, StepKind.Value, 1, StepKind.Value );
			case 17:
				return new FunctionInfo( funcType, "TAN", true, StepKind.Value, 1, StepKind.Value );
			case 18:
				return new FunctionInfo( funcType, "ATAN", true, StepKind.Value, 1, StepKind.Value );
			case 19:
				return new FunctionInfo( funcType, "PI", true, StepKind.Value, 0, StepKind.None );
			case 20:
				return new FunctionInfo( funcType, "SQRT", StepKind.Value, 1, StepKind.Value );
			case 21:
				return new FunctionInfo( funcType, "EXP", true, StepKind.Value, 1, StepKind.Value );
			case 22:
				return new FunctionInfo( funcType, "LN", true, StepKind.Value, 1, StepKind.Value );
			case 23:
				return new FunctionInfo( funcType, "LOG10", true, StepKind.Value, 1, StepKind.Value );
			case 24:
				return new FunctionInfo( funcType, "ABS", true, StepKind.Value, 1, StepKind.Value );
			case 25:
				return new FunctionInfo( funcType, "INT", true, StepKind.Value, 1, StepKind.Value );
			case 26:
				return new FunctionInfo( funcType, "SIGN", true, StepKind.Value, 1, StepKind.Value );
			case 27:
				return new FunctionInfo( funcType, "ROUND", StepKind.Value, 2, StepKind.Value );
			case 28:
				return new FunctionInfo( funcType, "LOOKUP", StepKind.Value, -1, StepKind.Reference );
			case 29:
				// One of only three entries (INDEX, OFFSET, CELL) that pass an array of StepKind
				// values instead of a single StepKind. Its array length (2) is unrelated to its
				// count argument (-1).
				return new FunctionInfo( funcType, "INDEX", StepKind.Value, -1, new StepKind[] { StepKind.Reference, StepKind.Value } );
			case 30:
				return new FunctionInfo( funcType, "REPT", StepKind.Value, 2, StepKind.Value );
			case 31:
				return new FunctionInfo( funcType, "MID", true, StepKind.Value, 3, StepKind.Value );
			case 32:
				return new FunctionInfo( funcType, "LEN", true, StepKind.Value, 1, StepKind.Value );
			case 33:
				return new FunctionInfo( funcType, "VALUE", StepKind.Value, 1, StepKind.Value );
			case 34:
				return new FunctionInfo( funcType, "TRUE", StepKind.Value, 0, StepKind.Value );
			case 35:
				return new FunctionInfo( funcType, "FALSE", StepKind.Value, 0, StepKind.Value );
			case 36:
				return new FunctionInfo( funcType, "AND", StepKind.Value, -1, StepKind.Value );
			case 37:
				return new FunctionInfo( funcType, "OR", StepKind.Value, -1, StepKind.Value );
			case 38:
				return new FunctionInfo( funcType, "NOT", StepKind.Value, 1, StepKind.Value );
			case 39:
				return new FunctionInfo( funcType, "MOD", StepKind.Value, 2, StepKind.Value );
			case 40:
				return new FunctionInfo( funcType, "DCOUNT", StepKind.Value, 3, StepKind.Reference );
			case 41:
				return new FunctionInfo( funcType, "DSUM", StepKind.Value, 3, StepKind.Reference );
			case 42:
				return new FunctionInfo( funcType, "DAVERAGE", StepKind.Value, 3, StepKind.Reference );
			case 43:
				return new FunctionInfo( funcType, "DMIN", StepKind.Value, 3, StepKind.Reference );
			case 44:
				return new FunctionInfo( funcType, "DMAX", StepKind.Value, 3, StepKind.Reference );
			case 45:
				return new FunctionInfo( funcType, "DSTDEV", StepKind.Value, 3, StepKind.Reference );
			case 46:
				return new FunctionInfo( funcType, "VAR", StepKind.Value, -1, StepKind.Reference );
			case 47:
				return new FunctionInfo( funcType, "DVAR", StepKind.Value, 3, StepKind.Reference );
			case 48:
				return new FunctionInfo( funcType, "TEXT", StepKind.Value, 2, StepKind.Value );
			case 49:
				return new FunctionInfo( funcType, "LINEST", StepKind.Value, -1, StepKind.Reference );
			case 50:
				return new FunctionInfo( funcType, "TREND", StepKind.Value, -1, StepKind.Reference );
			case 51:
				return new FunctionInfo( funcType, "LOGEST", StepKind.Value, -1, StepKind.Reference );
			case 52:
				return new FunctionInfo( funcType, "GROWTH", StepKind.Value, -1, StepKind.Reference );
			case 53:
				return new FunctionInfo( funcType, "GOTO", StepKind.None, 0, StepKind.None );
			case 54:
				return new FunctionInfo( funcType, "HALT", StepKind.None, 0, StepKind.None );
			case 56:
				return new FunctionInfo( funcType, "PV", StepKind.Value, -1, StepKind.Value );
			case 57:
				return new FunctionInfo( funcType, "FV", StepKind.Value, -1, StepKind.Value );
			case 58:
				return new FunctionInfo( funcType, "NPER", StepKind.Value, -1, StepKind.Value );
			case 59:
				return new FunctionInfo( funcType, "PMT", StepKind.Value, -1, StepKind.Value );
			case 60:
				return new FunctionInfo( funcType, "RATE", StepKind.Value, -1, StepKind.Value );
			case 61:
				return new FunctionInfo( funcType, "MIRR", StepKind.Value, 3, StepKind.Value );
			case 62:
				return new FunctionInfo( funcType, "IRR", StepKind.Value, -1, StepKind.Reference );
			case 63:
				return new FunctionInfo( funcType, "RAND", StepKind.Value, 0, StepKind.Reference );
			case 64:
				return new FunctionInfo( funcType, "MATCH", StepKind.Value, -1, StepKind.Reference );
			case 65:
				return new FunctionInfo( funcType, "DATE", StepKind.Value, 3, StepKind.Value );
			case 66:
				return new FunctionInfo( funcType, "TIME", StepKind.Value, 3, StepKind.Value );
			case 67:
				return new FunctionInfo( funcType, "DAY", StepKind.Value, 1, StepKind.Value );
			case 68:
				return new FunctionInfo( funcType, "MONTH", StepKind.Value, 1, StepKind.Value );
			case 69:
				return new FunctionInfo( funcType, "YEAR", StepKind.Value, 1, StepKind.Value );
			case 70:
				return new FunctionInfo( funcType, "WEEKDAY", StepKind.Value, -1, StepKind.Value );
			case 71:
				return new FunctionInfo( funcType, "HOUR", StepKind.Value, 1, StepKind.Value );
			case 72:
				return new FunctionInfo( funcType, "MINUTE", StepKind.Value, 1, StepKind.Value );
			case 73:
				return new FunctionInfo( funcType, "SECOND", StepKind.Value, 1, StepKind.Value );
			case 74:
				return new FunctionInfo( funcType, "NOW", StepKind.Value, 0, StepKind.Reference );
			case 75:
				return new FunctionInfo( funcType, "AREAS", StepKind.Value, 1, StepKind.Reference );
			case 76:
				return new FunctionInfo( funcType, "ROWS", StepKind.Value, 1, StepKind.Reference );
			case 77:
				return new FunctionInfo( funcType, "COLUMNS", StepKind.Value, 1, StepKind.Reference );
			case 78:
				// Three-element StepKind array with count -1. This is the key that the IsOffset
				// property tests for by enum member.
				return new FunctionInfo( funcType, "OFFSET", StepKind.Reference, -1, new StepKind[] { StepKind.Reference, StepKind.Value, StepKind.Reference } );
			case 79:
				return new FunctionInfo( funcType, "ABSREF", StepKind.Reference, 0, StepKind.None );
			case 80:
				return new FunctionInfo( funcType, "RELREF", StepKind.Reference, 0, StepKind.None );
			case 81:
				return new FunctionInfo( funcType, "ARGUMENT", true, StepKind.Value, 0, StepKind.None );
			case 82:
				return new FunctionInfo( funcType, "SEARCH", StepKind.Value, -1, StepKind.Value );
			case 83:
				return new FunctionInfo( funcType, "TRANSPOSE", StepKind.Value, 1, StepKind.Value );
			case 84:
				return new FunctionInfo( funcType, "ERROR", StepKind.None, 0, StepKind.None );
			case 85:
				return new FunctionInfo( funcType, "STEP", StepKind.None, 0, StepKind.None );
			case 86:
				return new FunctionInfo( funcType, "TYPE", StepKind.Value, 1, StepKind.Value );
			case 87:
				return new FunctionInfo( funcType, "ECHO", StepKind.Value, 1, StepKind.Value );
			case 88:
				return new FunctionInfo( funcType, "SETNAME", StepKind.Value, 1, StepKind.Value );
			case 89:
				return new FunctionInfo( funcType, "CALLER", true, StepKind.Value, 0, StepKind.None );
			case 90:
				return new FunctionInfo( funcType, "DEREF", true, StepKind.Value, 0, StepKind.None );
			case 91:
				return new FunctionInfo( funcType, "WINDOWS", StepKind.Reference, 0, StepKind.None );
			case 92:
				return new FunctionInfo( funcType, "SERIES", StepKind.Reference, 0, StepKind.None );
			case 93:
				return new FunctionInfo( funcType, "DOCUMENTS", StepKind.Reference, 0, StepKind.None );
			case 94:
				return new FunctionInfo( funcType, "ACTIVECELL", StepKind.Reference, 0, StepKind.None );
			case 95:
				return new FunctionInfo( funcType, "SELECTION", StepKind.Reference, 0, StepKind.None );
			case 96:
				return new FunctionInfo( funcType, "RESULT", StepKind.Reference, 0, StepKind.None );
			case 97:
				return new FunctionInfo( funcType, "ATAN2", StepKind.Value, 2, StepKind.Value );
			case 98:
				return new FunctionInfo( funcType, "ASIN", StepKind.Value, 1, StepKind.Value );
			case 99:
				return new FunctionInfo( funcType, "ACOS", StepKind.Value, 1, StepKind.Value );
			case 100:
				return new FunctionInfo( funcType, "CHOOSE", StepKind.Reference, -1, StepKind.None );
			case 101:
				return new FunctionInfo( funcType, "HLOOKUP", StepKind.Value, -1, StepKind.Reference );
			case 102:
				return new FunctionInfo( funcType, "VLOOKUP", StepKind.Value, -1, StepKind.Reference );
			case 103:
				return new FunctionInfo( funcType, "LINKS", StepKind.Reference, 0, StepKind.None );
			case 104:
				return new FunctionInfo( funcType, "INPUT", StepKind.Reference, 0, StepKind.None );
			case 105:
				return new FunctionInfo( funcType, "ISREF", StepKind.Value, 1, StepKind.Reference );
			case 106:
				return new FunctionInfo( funcType, "GETFORMULA", StepKind.Reference, 0, StepKind.None );
			case 107:
				return new FunctionInfo( funcType, "GETNAME", StepKind.Reference, 0, StepKind.None );
			case 108:
				return new FunctionInfo( funcType, "SETVALUE", StepKind.Value, 1, StepKind.Value );
			case 109:
				return new FunctionInfo( funcType, "LOG", StepKind.Value, -1, StepKind.Value );
			case 110:
				return new FunctionInfo( funcType, "EXEC", StepKind.Value, -1, StepKind.Value );
			case 111:
				return new FunctionInfo( funcType, "CHAR", StepKind.Value, 1, StepKind.Value );
			case 112:
				return new FunctionInfo( funcType, "LOWER", true, StepKind.Value, 1, StepKind.Value );
			case 113:
				return new FunctionInfo( funcType, "UPPER", true, StepKind.Value, 1, StepKind.Value );
			case 114:
				return new FunctionInfo( funcType, "PROPER", StepKind.Value, 1, StepKind.Value );
			case 115:
				return new FunctionInfo( funcType, "LEFT", StepKind.Value, -1, StepKind.Value );
			case 116:
				return new FunctionInfo( funcType, "RIGHT", StepKind.Value, -1, StepKind.Value );
			case 117:
				return new FunctionInfo( funcType, "EXACT", StepKind.Value, 2, StepKind.Value );
			case 118:
				return new FunctionInfo( funcType, "TRIM", true, StepKind.Value, 1, StepKind.Value );
			case 119:
				return new FunctionInfo( funcType, "REPLACE", StepKind.Value, 4, StepKind.Value );
			case 120:
				return new FunctionInfo( funcType, "SUBSTITUTE", StepKind.Value, -1, StepKind.Value );
			case 121:
				return new FunctionInfo( funcType, "CODE", StepKind.Value, 1, StepKind.Value );
			case 122:
				return new FunctionInfo( funcType, "NAMES", StepKind.Reference, 0, StepKind.None );
			case 123:
				return new FunctionInfo( funcType, "DIRECTORY", true, StepKind.Value, 0, StepKind.None );
			case 124:
				return new FunctionInfo( funcType, "FIND", StepKind.Value, -1, StepKind.Value );
			case 125:
				// CELL combines the -2 count with a two-element StepKind array. It is the only
				// entry that uses both.
				return new FunctionInfo( funcType, "CELL", StepKind.Value, -2, new StepKind[] { StepKind.Value, StepKind.Reference } );
			case 126:
				return new FunctionInfo( funcType, "ISERR", StepKind.Value, 1, StepKind.Value );
			case 127:
				return new FunctionInfo( funcType, "ISTEXT", StepKind.Value, 1, StepKind.Value );
			case 128:
				return new FunctionInfo( funcType, "ISNUMBER", true, StepKind.Value, 1, StepKind.Value );
			case 129:
				return new FunctionInfo( funcType, "ISBLANK", true, StepKind.Value, 1, StepKind.Value );
			case 130:
				return new FunctionInfo( funcType, "T", StepKind.Value, 1, StepKind.Reference );
			case 131:
				return new FunctionInfo( funcType, "N", StepKind.Value, 1, StepKind.Reference );
			case 132:
				return new FunctionInfo( funcType, "FOPEN", StepKind.Value, -1, StepKind.Value );
			case 133:
				return new FunctionInfo( funcType, "FCLOSE", StepKind.None, 1, StepKind.Value );
			case 134:
				return new FunctionInfo( funcType, "FSIZE", StepKind.Value, 1, StepKind.Value );
			case 135:
				return new FunctionInfo( funcType, "FREADLN", StepKind.Value, 1, StepKind.Value );
			case 136:
				return new FunctionInfo( funcType, "FREAD", StepKind.Value, 1, StepKind.Value );
			case 137:
				return new FunctionInfo( funcType, "FWRITELN", StepKind.Value, -1, StepKind.Value );
			case 138:
				return new FunctionInfo( funcType, "FWRITE", StepKind.Value, -1, StepKind.Value );
			case 139:
				return new FunctionInfo( funcType, "FPOS", StepKind.Value, -1, StepKind.Value );
			case 140:
				return new FunctionInfo( funcType, "DATEVALUE", StepKind.Value, 1, StepKind.Value );
			case 141:
				return new FunctionInfo( funcType, "TIMEVALUE", StepKind.Value, 1, StepKind.Value );
			case 142:
				return new FunctionInfo( funcType, "SLN", StepKind.Value, 3, StepKind.Value );
			case 143:
				return new FunctionInfo( funcType, "SYD", StepKind.Value, 4, StepKind.Value );
			case 144:
				return new FunctionInfo( funcType, "DDB", StepKind.Value, -1, StepKind.Value );
			case 145:
				return new FunctionInfo( funcType, "GETDEF", StepKind.Value, 1, StepKind.Value );
			case 146:
				return new FunctionInfo( funcType, "REFTEXT", StepKind.Value, 1, StepKind.Value );
			case 147:
				return new FunctionInfo( funcType, "TEXTREF", StepKind.Value, 1, StepKind.Value );
			case 148:
				// INDIRECT is the key checked by IsIndirect. Like OFFSET it is built with
				// StepKind.Reference as its first StepKind, which sets both apart from most
				// entries.
				return new FunctionInfo( funcType, "INDIRECT", StepKind.Reference, -1, StepKind.Value );
			case 149:
				return new FunctionInfo( funcType, "REGISTER", StepKind.Value, 1, StepKind.Value );
			case 150:
				return new FunctionInfo( funcType, "CALL", StepKind.Value, -1, StepKind.Value );
			case 151:
				return new FunctionInfo( funcType, "ADDBAR", StepKind.Value, 1, StepKind.Value );
			case 152:
				return new FunctionInfo( funcType, "ADDMENU", StepKind.Value, 1, StepKind.Value );
			case 153:
				return new FunctionInfo( funcType, "ADDCOMMAND", StepKind.Value, 1, StepKind.Value );
			case 154:
				return new FunctionInfo( funcType, "ENABLECOMMAND", StepKind.Value, 1, StepKind.Value );
			case 155:
				return new FunctionInfo( funcType, "CHECKCOMMAND", StepKind.Value, 1, StepKind.Value );
			case 156:
				return new FunctionInfo( funcType, "RENAMECOMMAND", StepKind.Value, 1, StepKind.Value );
			case 157:
				return new FunctionInfo( funcType, "SHOWBAR", StepKind.Value, 1, StepKind.Value );
			case 158:
				return new FunctionInfo( funcType, "DELETEMENU", StepKind.Value, 1, StepKind.Value );
			case 159:
				return new FunctionInfo( funcType, "DELETECOMMAND", StepKind.Value, 1, StepKind.Value );
			case 160:
				return new FunctionInfo( funcType, "GETCHARTITEM", StepKind.Value, 1, StepKind.Value );
			case 161:
				return new FunctionInfo( funcType, "DIALOGBOX", StepKind.Value, 1, StepKind.Value );
			case 162:
				return new FunctionInfo( funcType, "CLEAN", StepKind.Value, 1, StepKind.Value );
			case 163:
				// MDETERM, MINVERSE, MMULT, SUMPRODUCT, the group from SUMXMY2 to SLOPE, and MODE
				// are the entries whose single trailing StepKind is Array.
				return new FunctionInfo( funcType, "MDETERM", StepKind.Value, 1, StepKind.Array );
			case 164:
				return new FunctionInfo( funcType, "MINVERSE", StepKind.Value, 1, StepKind.Array );
			case 165:
				return new FunctionInfo( funcType, "MMULT", StepKind.Value, 2, StepKind.Array );
			case 166:
				return new FunctionInfo( funcType, "FILES", StepKind.Value, -1, StepKind.Value );
			case 167:
				return new FunctionInfo( funcType, "IPMT", StepKind.Value, -1, StepKind.Value );
			case 168:
				return new FunctionInfo( funcType, "PPMT", StepKind.Value, -1, StepKind.Reference );
			case 169:
				return new FunctionInfo( funcType, "COUNTA", StepKind.Value, -1, StepKind.Reference );
			case 170:
				// Many of the entries from here on use -2 as their count. ArgumentCount and
				// OperandCount pass it on as is, so callers comparing counts must treat -2 as
				// distinct from -1.
				return new FunctionInfo( funcType, "CANCELKEY", StepKind.Value, -2, StepKind.Value );
			case 175:
				return new FunctionInfo( funcType, "INITIATE", StepKind.Value, -2, StepKind.Value );
			case 176:
				return new FunctionInfo( funcType, "REQUEST", StepKind.Value, -2, StepKind.Value );
			case 177:
				return new FunctionInfo( funcType, "POKE", StepKind.Value, -2, StepKind.Value );
			case 178:
				return new FunctionInfo( funcType, "EXECUTE", StepKind.Value, -2, StepKind.Value );
			case 179:
				return new FunctionInfo( funcType, "TERMINATE", StepKind.Value, -2, StepKind.Value );
			case 180:
				return new FunctionInfo( funcType, "RESTART", StepKind.Value, -2, StepKind.Value );
			case 181:
				return new FunctionInfo( funcType, "HELP", StepKind.Value, -2, StepKind.Value );
			case 182:
				return new FunctionInfo( funcType, "GETBAR", StepKind.Value, -2, StepKind.Value );
			case 183:
				return new FunctionInfo( funcType, "PRODUCT", StepKind.Value, -1, StepKind.Reference );
			case 184:
				return new FunctionInfo( funcType, "FACT", StepKind.Value, 1, StepKind.Value );
			case 185:
				return new FunctionInfo( funcType, "GETCELL", StepKind.Reference, -2, StepKind.Value );
			case 186:
				return new FunctionInfo( funcType, "GETWORKSPACE", StepKind.Reference, -2, StepKind.Value );
			case 187:
				return new FunctionInfo( funcType, "GETWINDOW", StepKind.Reference, -2, StepKind.Value );
			case 188:
				return new FunctionInfo( funcType, "GETDOCUMENT", StepKind.Reference, -2, StepKind.Value );
			case 189:
				return new FunctionInfo( funcType, "DPRODUCT", StepKind.Value, 3, StepKind.Reference );
			case 190:
				return new FunctionInfo( funcType, "ISNONTEXT", StepKind.Value, 1, StepKind.Value );
			case 191:
				return new FunctionInfo( funcType, "GETNOTE", StepKind.Value, -2, StepKind.Value );
			case 192:
				return new FunctionInfo( funcType, "NOTE", StepKind.Value, -2, StepKind.Value );
			case 193:
				return new FunctionInfo( funcType, "STDEVP", StepKind.Value, -1, StepKind.Reference );
			case 194:
				return new FunctionInfo( funcType, "VARP", StepKind.Value, -1, StepKind.Reference );
			case 195:
				return new FunctionInfo( funcType, "DSTDEVP", StepKind.Value, 3, StepKind.Reference );
			case 196:
				return new FunctionInfo( funcType, "DVARP", StepKind.Value, 3, StepKind.Reference );
			case 197:
				return new FunctionInfo( funcType, "TRUNC", StepKind.Value, -1, StepKind.Value );
			case 198:
				return new FunctionInfo( funcType, "ISLOGICAL", StepKind.Value, 1, StepKind.Value );
			case 199:
				return new FunctionInfo( funcType, "DCOUNTA", StepKind.Value, 3, StepKind.Reference );
			case 200:
				return new FunctionInfo( funcType, "DELETEBAR", StepKind.Value, -2, StepKind.Value );
			case 201:
				return new FunctionInfo( funcType, "UNREGISTER", StepKind.Value, -2, StepKind.Value );
			case 204:
				return new FunctionInfo( funcType, "USDOLLAR", StepKind.Value, -1, StepKind.Value );
			case 205:
				return new FunctionInfo( funcType, "FINDB", StepKind.Value, -1, StepKind.Value );
			case 206:
				return new FunctionInfo( funcType, "SEARCHB", StepKind.Value, -1, StepKind.Value );
			case 207:
				return new FunctionInfo( funcType, "REPLACEB", StepKind.Value, 4, StepKind.Value );
			case 208:
				return new FunctionInfo( funcType, "LEFTB", StepKind.Value, -1, StepKind.Value );
			case 209:
				return new FunctionInfo( funcType, "RIGHTB", StepKind.Value, -1, StepKind.Value );
			case 210:
				return new FunctionInfo( funcType, "MIDB", StepKind.Value, 3, StepKind.Value );
			case 211:
				return new FunctionInfo( funcType, "LENB", StepKind.Value, 1, StepKind.Value );
			case 212:
				return new FunctionInfo( funcType, "ROUNDUP", StepKind.Value, 2, StepKind.Value );
			case 213:
				return new FunctionInfo( funcType, "ROUNDDOWN", StepKind.Value, 2, StepKind.Value );
			case 214:
				return new FunctionInfo( funcType, "ASC", StepKind.Value, 1, StepKind.Value );
			case 215:
				return new FunctionInfo( funcType, "DBCS", StepKind.Value, 1, StepKind.Value );
			case 216:
				return new FunctionInfo( funcType, "RANK", StepKind.Value, -2, StepKind.Value );
			case 219:
				return new FunctionInfo( funcType, "ADDRESS", StepKind.Value, -1, StepKind.Value );
			case 220:
				return new FunctionInfo( funcType, "DAYS360", StepKind.Value, -2, StepKind.Value );
			case 221:
				return new FunctionInfo( funcType, "TODAY", StepKind.Value, 0, StepKind.Reference );
			case 222:
				return new FunctionInfo( funcType, "VDB", StepKind.Value, -1, StepKind.Value );
			case 227:
				return new FunctionInfo( funcType, "MEDIAN", StepKind.Value, -1, StepKind.Reference );
			case 228:
				return new FunctionInfo( funcType, "SUMPRODUCT", StepKind.Value, -1, StepKind.Array );
			case 229:
				return new FunctionInfo( funcType, "SINH", StepKind.Value, 1, StepKind.Value );
			case 230:
				return new FunctionInfo( funcType, "COSH", StepKind.Value, 1, StepKind.Value );
			case 231:
				return new FunctionInfo( funcType, "TANH", StepKind.Value, 1, StepKind.Value );
			case 232:
				return new FunctionInfo( funcType, "ASINH", StepKind.Value, 1, StepKind.Value );
			case 233:
				return new FunctionInfo( funcType, "ACOSH", StepKind.Value, 1, StepKind.Value );
			case 234:
				return new FunctionInfo( funcType, "ATANH", StepKind.Value, 1, StepKind.Value );
			case 235:
				return new FunctionInfo( funcType, "DGET", StepKind.Value, 3, StepKind.Reference );
			case 236:
				return new FunctionInfo( funcType, "CREATEOBJECT", StepKind.Value, -2, StepKind.Value );
			case 237:
				return new FunctionInfo( funcType, "VOLATILE", StepKind.Value, -2, StepKind.Value );
			case 238:
				return new FunctionInfo( funcType, "LASTERROR", StepKind.Value, -2, StepKind.Value );
			case 239:
				return new FunctionInfo( funcType, "CUSTOMUNDO", StepKind.Value, -2, StepKind.Value );
			case 240:
				return new FunctionInfo( funcType, "CUSTOMREPEAT", StepKind.Value, -2, StepKind.Value );
			case 241:
				return new FunctionInfo( funcType, "FORMULACONVERT", StepKind.Value, -2, StepKind.Value );
			case 242:
				return new FunctionInfo( funcType, "GETLINKINFO", StepKind.Value, -2, StepKind.Value );
			case 243:
				return new FunctionInfo( funcType, "TEXTBOX", StepKind.Value, -2, StepKind.Value );
			case 244:
				return new FunctionInfo( funcType, "INFO", StepKind.Value, 1, StepKind.Value );
			case 245:
				return new FunctionInfo( funcType, "GROUP", StepKind.Value, -2, StepKind.Value );
			case 246:
				return new FunctionInfo( funcType, "GETOBJECT", StepKind.Value, -2, StepKind.Value );
			case 247:
				return new FunctionInfo( funcType, "DB", StepKind.Value, -2, StepKind.Value );
			case 248:
				return new FunctionInfo( funcType, "PAUSE", StepKind.Value, -2, StepKind.Value );
			case 250:
				return new FunctionInfo( funcType, "RESUME", StepKind.Value, -2, StepKind.Value );
			case 251:
				return new FunctionInfo( funcType, "REQUENCY", StepKind.Value, -2, StepKind.Value );
			case 252:
				return new FunctionInfo( funcType, "FREQUENCY", StepKind.Value, 2, StepKind.Reference );
			case 253:
				return new FunctionInfo( funcType, "ADDTOOLBAR", StepKind.Value, -2, StepKind.Value );
			case 254:
				return new FunctionInfo( funcType, "DELETETOOLBAR", StepKind.Value, -2, StepKind.Value );
			case 255:
				// EXTERNAL is the key that makes Text and Format take the function name from an
				// argument slot. Its entry here uses -1 as the count.
				return new FunctionInfo( funcType, "EXTERNAL", StepKind.Value, -1, StepKind.Value );
			case 256:
				return new FunctionInfo( funcType, "RESETTOOLBAR", StepKind.Value, -2, StepKind.Value );
			case 257:
				return new FunctionInfo( funcType, "EVALUATE", StepKind.Value, -2, StepKind.Value );
			case 258:
				return new FunctionInfo( funcType, "GETTOOLBAR", StepKind.Value, -2, StepKind.Value );
			case 259:
				return new FunctionInfo( funcType, "GETTOOL", StepKind.Value, -2, StepKind.Value );
			case 260:
				return new FunctionInfo( funcType, "SPELLINGCHECK", StepKind.Value, -2, StepKind.Value );
			case 261:
				return new FunctionInfo( funcType, "ERRORTYPE", StepKind.Value, 1, StepKind.Value );
			case 262:
				return new FunctionInfo( funcType, "APPTITLE", StepKind.Value, -2, StepKind.Value );
			case 263:
				return new FunctionInfo( funcType, "WINDOWTITLE", StepKind.Value, -2, StepKind.Value );
			case 264:
				return new FunctionInfo( funcType, "SAVETOOLBAR", StepKind.Value, -2, StepKind.Value );
			case 265:
				return new FunctionInfo( funcType, "ENABLETOOL", StepKind.Value, -2, StepKind.Value );
			case 266:
				return new FunctionInfo( funcType, "PRESSTOOL", StepKind.Value, -2, StepKind.Value );
			case 267:
				return new FunctionInfo( funcType, "REGISTERID", StepKind.Value, -2, StepKind.Value );
			case 268:
				return new FunctionInfo( funcType, "GETWORKBOOK", StepKind.Value, -2, StepKind.Value );
			case 269:
				return new FunctionInfo( funcType, "AVEDEV", StepKind.Value, -1, StepKind.Reference );
			case 270:
				return new FunctionInfo( funcType, "BETADIST", StepKind.Value, -1, StepKind.Value );
			case 271:
				return new FunctionInfo( funcType, "GAMMALN", StepKind.Value, 1, StepKind.Value );
			case 272:
				return new FunctionInfo( funcType, "BETAINV", StepKind.Value, -1, StepKind.Value );
			case 273:
				return new FunctionInfo( funcType, "BINOMDIST", StepKind.Value, 4, StepKind.Value );
			case 274:
				return new FunctionInfo( funcType, "CHIDIST", StepKind.Value, 2, StepKind.Value );
			case 275:
				return new FunctionInfo( funcType, "CHIINV", StepKind.Value, 2, StepKind.Value );
			case 276:
				return new FunctionInfo( funcType, "COMBIN", StepKind.Value, 2, StepKind.Value );
			case 277:
				return new FunctionInfo( funcType, "CONFIDENCE", StepKind.Value, 3, StepKind.Value );
			case 278:
				return new FunctionInfo( funcType, "CRITBINOM", StepKind.Value, 3, StepKind.Value );
			case 279:
				return new FunctionInfo( funcType, "EVEN", StepKind.Value, 1, StepKind.Value );
			case 280:
				return new FunctionInfo( funcType, "EXPONDIST", StepKind.Value, 3, StepKind.Value );
			case 281:
				return new FunctionInfo( funcType, "FDIST", StepKind.Value, 3, StepKind.Value );
			case 282:
				return new FunctionInfo( funcType, "FINV", StepKind.Value, 3, StepKind.Value );
			case 283:
				return new FunctionInfo( funcType, "FISHER", StepKind.Value, 1, StepKind.Value );
			case 284:
				return new FunctionInfo( funcType, "FISHERINV", StepKind.Value, 1, StepKind.Value );
			case 285:
				return new FunctionInfo( funcType, "FLOOR", StepKind.Value, 2, StepKind.Value );
			case 286:
				return new FunctionInfo( funcType, "GAMMADIST", StepKind.Value, 4, StepKind.Value );
			case 287:
				return new FunctionInfo( funcType, "GAMMAINV", StepKind.Value, 3, StepKind.Value );
			case 288:
				return new FunctionInfo( funcType, "CEILING", StepKind.Value, 2, StepKind.Value );
			case 289:
				return new FunctionInfo( funcType, "HYPGEOMDIST", StepKind.Value, 4, StepKind.Value );
			case 290:
				return new FunctionInfo( funcType, "LOGNORMDIST", StepKind.Value, 3, StepKind.Value );
			case 291:
				return new FunctionInfo( funcType, "LOGINV", StepKind.Value, 3, StepKind.Value );
			case 292:
				return new FunctionInfo( funcType, "NEGBINOMDIST", StepKind.Value, 3, StepKind.Value );
			case 293:
				return new FunctionInfo( funcType, "NORMDIST", StepKind.Value, 4, StepKind.Value );
			case 294:
				return new FunctionInfo( funcType, "NORMSDIST", StepKind.Value, 1, StepKind.Value );
			case 295:
				return new FunctionInfo( funcType, "NORMINV", StepKind.Value, 3, StepKind.Value );
			case 296:
				return new FunctionInfo( funcType, "NORMSINV", StepKind.Value, 1, StepKind.Value );
			case 297:
				return new FunctionInfo( funcType, "STANDARDIZE", StepKind.Value, 3, StepKind.Value );
			case 298:
				return new FunctionInfo( funcType, "ODD", StepKind.Value, 1, StepKind.Value );
			case 299:
				return new FunctionInfo( funcType, "PERMUT", StepKind.Value, 2, StepKind.Value );
			case 300:
				return new FunctionInfo( funcType, "POISSON", StepKind.Value, 3, StepKind.Value );
			case 301:
				return new FunctionInfo( funcType, "TDIST", StepKind.Value, 3, StepKind.Value );
			case 302:
				return new FunctionInfo( funcType, "WEIBULL", StepKind.Value, 4, StepKind.Value );
			case 303:
				return new FunctionInfo( funcType, "SUMXMY2", StepKind.Value, 2, StepKind.Array );
			case 304:
				return new FunctionInfo( funcType, "SUMX2MY2", StepKind.Value, 2, StepKind.Array );
			case 305:
				return new FunctionInfo( funcType, "SUMX2PY2", StepKind.Value, 2, StepKind.Array );
			case 306:
				return new FunctionInfo( funcType, "CHITEST", StepKind.Value, 2, StepKind.Array );
			case 307:
				return new FunctionInfo( funcType, "CORREL", StepKind.Value, 2, StepKind.Array );
			case 308:
				return new FunctionInfo( funcType, "COVAR", StepKind.Value, 2, StepKind.Array );
			case 309:
				return new FunctionInfo( funcType, "FORECAST", StepKind.Value, 3, StepKind.Array );
			case 310:
				return new FunctionInfo( funcType, "FTEST", StepKind.Value, 2, StepKind.Array );
			case 311:
				return new FunctionInfo( funcType, "INTERCEPT", StepKind.Value, 2, StepKind.Array );
			case 312:
				return new FunctionInfo( funcType, "PEARSON", StepKind.Value, 2, StepKind.Array );
			case 313:
				return new FunctionInfo( funcType, "RSQ", StepKind.Value, 2, StepKind.Array );
			case 314:
				return new FunctionInfo( funcType, "STEYX", StepKind.Value, 2, StepKind.Array );
			case 315:
				return new FunctionInfo( funcType, "SLOPE", StepKind.Value, 2, StepKind.Array );
			case 316:
				return new FunctionInfo( funcType, "TTEST", StepKind.Value, 4, StepKind.Value );
			case 317:
				return new FunctionInfo( funcType, "PROB", StepKind.Value, -1, StepKind.Value );
			case 318:
				return new FunctionInfo( funcType, "DEVSQ", StepKind.Value, -1, StepKind.Reference );
			case 319:
				return new FunctionInfo( funcType, "GEOMEAN", StepKind.Value, -1, StepKind.Reference );
			case 320:
				return new FunctionInfo( funcType, "HARMEAN", StepKind.Value, -1, StepKind.Reference );
			case 321:
				return new FunctionInfo( funcType, "SUMSQ", StepKind.Value, -1, StepKind.Reference );
			case 322:
				return new FunctionInfo( funcType, "KURT", StepKind.Value, -1, StepKind.Reference );
			case 323:
				return new FunctionInfo( funcType, "SKEW", StepKind.Value, -1, StepKind.Reference );
			case 324:
				return new FunctionInfo( funcType, "ZTEST", StepKind.Value, -1, StepKind.Value );
			case 325:
				return new FunctionInfo( funcType, "LARGE", StepKind.Value, 2, StepKind.Value );
			case 326:
				return new FunctionInfo( funcType, "SMALL", true, StepKind.Value, 2, StepKind.Value );
			case 327:
				return new FunctionInfo( funcType, "QUARTILE", StepKind.Value, 2, StepKind.Value );
			case 328:
				return new FunctionInfo( funcType, "PERCENTILE", StepKind.Value, 2, StepKind.Value );
			case 329:
				return new FunctionInfo( funcType, "PERCENTRANK", StepKind.Value, -1, StepKind.Value );
			case 330:
				return new FunctionInfo( funcType, "MODE", StepKind.Value, -1, StepKind.Array );
			case 331:
				return new FunctionInfo( funcType, "TRIMMEAN", StepKind.Value, 2, StepKind.Value );
			case 332:
				return new FunctionInfo( funcType, "TINV", StepKind.Value, 2, StepKind.Value );
			case 334:
				return new FunctionInfo( funcType, "MOVIECOMMAND", StepKind.Value, -2, StepKind.Value );
			case 335:
				return new FunctionInfo( funcType, "GETMOVIE", StepKind.Value, -2, StepKind.Value );
			case 336:
				return new FunctionInfo( funcType, "CONCATENATE", StepKind.Value, -1, StepKind.Value );
			case 337:
				return new FunctionInfo( funcType, "POWER", StepKind.Value, 2, StepKind.Value );
			case 338:
				return new FunctionInfo( funcType, "PIVOTADDDATA", StepKind.Value, -2, StepKind.Value );
			case 339:
				return new FunctionInfo( funcType, "GETPIVOTTABLE", StepKind.Value, -2, StepKind.Value );
			case 340:
				return new FunctionInfo( funcType, "GETPIVOTFIELD", StepKind.Value, -2, StepKind.Value );
			case 341:
				return new FunctionInfo( funcType, "GETPIVOTITEM", StepKind.Value, -2, StepKind.Value );
			case 342:
				return new FunctionInfo( funcType, "RADIANS", StepKind.Value, 1, StepKind.Value );
			case 343:
				return new FunctionInfo( funcType, "DEGREES", StepKind.Value, 1, StepKind.Value );
			case 344:
				return new FunctionInfo( funcType, "SUBTOTAL", StepKind.Value, -1, StepKind.Reference );
			case 345:
				// SUMIF passes the boolean flag explicitly as false. It is the only entry that
				// does, while all other flagged entries pass true.
				return new FunctionInfo( funcType, "SUMIF", false, StepKind.Value, -1, StepKind.Value );
			case 346:
				return new FunctionInfo( funcType, "COUNTIF", true, StepKind.Value, 2, StepKind.Value );
			case 347:
				return new FunctionInfo( funcType, "COUNTBLANK", StepKind.Value, 1, StepKind.Reference );
			case 348:
				return new FunctionInfo( funcType, "SCENARIOGET", StepKind.Value, -2, StepKind.Value );
			case 349:
				return new FunctionInfo( funcType, "OPTIONSLISTSGET", StepKind.Value, -2, StepKind.Value );
			case 350:
				return new FunctionInfo( funcType, "ISPMT", StepKind.Value, 4, StepKind.Value );
			case 351:
				return new FunctionInfo( funcType, "DATEDIF", StepKind.Value, 3, StepKind.Value );
			case 352:
				return new FunctionInfo( funcType, "DATESTRING", StepKind.Value, 1, StepKind.Value );
			case 353:
				return new FunctionInfo( funcType, "NUMBERSTRING", StepKind.Value, 2, StepKind.Value );
			case 354:
				return new FunctionInfo( funcType, "ROMAN", StepKind.Value, -1, StepKind.Value );
			case 355:
				return new FunctionInfo( funcType, "OPENDIALOG", StepKind.Value, -2, StepKind.Value );
			case 356:
				return new FunctionInfo( funcType, "SAVEDIALOG", StepKind.Value, -2, StepKind.Value );
			case 357:
				return new FunctionInfo( funcType, "VIEWGET", StepKind.Value, -2, StepKind.Value );
			case 358:
				return new FunctionInfo( funcType, "GETPIVOTDATA", StepKind.Value, -1, StepKind.Value );
			case 359:
				return new FunctionInfo( funcType, "HYPERLINK", StepKind.Value, -1, StepKind.Value );
			case 360:
				return new FunctionInfo( funcType, "PHONETIC", StepKind.Value, 1, StepKind.Reference );
			case 361:
				return new FunctionInfo( funcType, "AVERAGEA", StepKind.Value, -1, StepKind.Reference );
			case 362:
				return new FunctionInfo( funcType, "MAXA", StepKind.Value, -1, StepKind.Reference );
			case 363:
				return new FunctionInfo( funcType, "MINA", StepKind.Value, -1, StepKind.Reference );
			case 364:
				return new FunctionInfo( funcType, "STDEVPA", StepKind.Value, -1, StepKind.Reference );
			case 365:
				return new FunctionInfo( funcType, "VARPA", StepKind.Value, -1, StepKind.Reference );
			case 366:
				return new FunctionInfo( funcType, "STDEVA", StepKind.Value, -1, StepKind.Reference );
			case 367:
				return new FunctionInfo( funcType, "VARA", StepKind.Value, -1, StepKind.Reference );
			// Every other value, such as 55, 171 to 174, 202, 203, 217, 218, 223 to 226, 249, 333,
			// anything above 367, negatives and the 9000-range keys used by ParseExtendedType,
			// falls back to the shared FunctionInfo.Empty.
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
		// Linear scan over every integer from 0 to 367 inclusive, 368 candidates, matching the
		// upper bound of InfoFor's table. Keys outside this range, such as the 9000 range, are
		// never found here.
		for ( int i = 0; i <= 367; i++ )
		{
			// Casting an integer that has no named member still succeeds. Its ToString is then its
			// digits, so the loop also compares against strings like "55".
			FuncItemType type = (FuncItemType)i;
			// String == is ordinal and case-sensitive, so "sum" does not match SUM. A null name
			// never equals a ToString result and ends as UNKNOWN. The match is against enum member
			// names, not the display strings in InfoFor.
			if ( name == type.ToString() ) return type;
		}

		// No key in range produced an equal name. The caller gets UNKNOWN, which Info maps to
		// FunctionInfo.Empty.
		return FuncItemType.UNKNOWN;
	}

	/// <summary>
	/// Возвращает ключ специальной функции по имени.
	/// </summary>
	/// <param name="name">Имя функции.</param>
	internal static FuncItemType ParseExtendedType( string name )
	{
		// Same search as ParseItemType, but over the 11 values from 9000 to 9010 inclusive.
		// InfoFor has no cases for these, so their FunctionInfo comes from its default branch.
		for ( int i = 9000; i <= 9010; i++ )
		{
			FuncItemType type = (FuncItemType)i;
			// Comparison is ordinal and case-sensitive, as in ParseItemType, and an unnamed value
			// in the range is compared by its digit string.
			if ( name == type.ToString() ) return type;
		}

		// Returned when no value in 9000 to 9010 matches, including for a null name. It is the
		// same UNKNOWN key that the constructor starts with.
		return FuncItemType.UNKNOWN;
	}
	#endregion
}
