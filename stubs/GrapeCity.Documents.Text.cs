// Stand-in for the outside library GrapeCity.Documents.Text (GcDocs fonts), which cannot be had here.
// Written from the callers in src/ (XLFont); fonts hand on to SkiaSharp's SKTypeface.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace GrapeCity.Documents.Text
{
	/// <summary>A font face over an SKTypeface; metrics are in font units.</summary>
	public class Font
	{
		private Font(SKTypeface typeface)
		{
			Typeface = typeface;
			UnitsPerEm = typeface.UnitsPerEm > 0 ? typeface.UnitsPerEm : 2048;
			using (var f = new SKFont(typeface, UnitsPerEm))
			{
				var m = f.Metrics;
				HorizontalAscender = (int)Math.Round(-m.Ascent);
				HorizontalDescender = -(int)Math.Round(m.Descent);
				HorizontalLineGap = (int)Math.Round(m.Leading);
			}
		}

		internal SKTypeface Typeface { get; }

		internal static Font FromTypeface(SKTypeface typeface) => typeface == null ? null : new Font(typeface);

		/// <summary>Loads a font from a stream holding a TrueType/OpenType file; null when it cannot be read.</summary>
		public static Font FromStream(Stream stream, int index = -1, bool keepOpen = false)
		{
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			if (!keepOpen)
				stream.Dispose();
			var data = SKData.CreateCopy(ms.ToArray());
			return FromTypeface(SKTypeface.FromData(data, Math.Max(index, 0)));
		}

		/// <summary>Family name.</summary>
		public string FontFamilyName => Typeface.FamilyName;

		/// <summary>Font units per em.</summary>
		public int UnitsPerEm { get; }

		/// <summary>Ascender (font units, positive).</summary>
		public int HorizontalAscender { get; }

		/// <summary>Descender (font units, negative).</summary>
		public int HorizontalDescender { get; }

		/// <summary>Line gap (font units).</summary>
		public int HorizontalLineGap { get; }

		/// <summary>Ascender minus descender (font units).</summary>
		public int HorizontalHeight => HorizontalAscender - HorizontalDescender;

		/// <summary>Distance between baselines: height plus line gap (font units).</summary>
		public int HorizontalLineSpacing => HorizontalHeight + HorizontalLineGap;

		/// <summary>Distance from the baseline to the bottom of the line box (font units).</summary>
		public int MathBaseline => -HorizontalDescender;

		/// <summary>True for a monospaced face.</summary>
		public bool IsFixedPitch => Typeface.IsFixedPitch;

		/// <summary>True when the face is bold.</summary>
		public bool FontBold => Typeface.IsBold;

		/// <summary>True when the face is italic.</summary>
		public bool FontItalic => Typeface.IsItalic;

		/// <summary>Gives access to a font table.</summary>
		public FontTables CreateFontTables(TableTag tag) => new FontTables(this);
	}

	/// <summary>Font tables that can be asked for.</summary>
	public enum TableTag
	{
		/// <summary>Character to glyph mapping.</summary>
		cmap,
		/// <summary>Horizontal metrics.</summary>
		hmtx,
	}

	/// <summary>Glyph look-ups of a font.</summary>
	public class FontTables
	{
		private readonly SKFont _font;

		internal FontTables(Font font)
		{
			_font = new SKFont(font.Typeface, font.UnitsPerEm) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
		}

		/// <summary>Glyph index of a code point (0 when the font lacks it).</summary>
		public int MapChar(int codePoint) => _font.GetGlyph(codePoint);

		/// <summary>Advance width of a glyph, in font units.</summary>
		public int GetGlyphWidth(int glyph)
		{
			var w = _font.GetGlyphWidths(new ushort[] { (ushort)glyph }, null);
			return (int)Math.Round(w[0]);
		}
	}

	/// <summary>The installed fonts.</summary>
	public class FontCollection
	{
		private static FontCollection _system;
		private readonly SKFontManager _manager;
		private string[] _families;

		private FontCollection(SKFontManager manager)
		{
			_manager = manager;
		}

		/// <summary>The fonts installed on the machine.</summary>
		public static FontCollection SystemFonts => _system ?? (_system = new FontCollection(SKFontManager.Default));

		private string Family(string name) =>
			name == null ? null : (_families ?? (_families = _manager.FontFamilies.ToArray()))
				.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));

		/// <summary>Finds a face by full name ("Family", "Family Bold", "Family Bold Italic"...); null when none is installed.</summary>
		public Font FindFullName(string fullName)
		{
			if (string.IsNullOrWhiteSpace(fullName))
				return null;
			string name = fullName.Trim();
			bool bold = false, italic = false;
			while (true)
			{
				var family = Family(name);
				if (family != null)
					return Match(family, bold, italic);
				int sp = name.LastIndexOf(' ');
				if (sp <= 0)
					return null;
				string word = name.Substring(sp + 1).ToLowerInvariant();
				if (word == "bold")
					bold = true;
				else if (word == "italic" || word == "oblique")
					italic = true;
				else if (word != "regular")
					return null;
				name = name.Substring(0, sp);
			}
		}

		/// <summary>Finds a face by family name and style; null when no installed face has that family.</summary>
		public Font FindFamilyName(string familyName, bool bold = false, bool italic = false)
		{
			var family = Family(familyName);
			return family == null ? null : Match(family, bold, italic);
		}

		private Font Match(string family, bool bold, bool italic)
		{
			var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
				italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
			return Font.FromTypeface(_manager.MatchFamily(family, style));
		}
	}

	/// <summary>How text is drawn: face, size, colour and decorations.</summary>
	public class TextFormat
	{
		/// <summary>The face.</summary>
		public Font Font { get; set; }

		/// <summary>Size in canvas units (points).</summary>
		public float FontSize { get; set; } = 11;

		/// <summary>Text colour.</summary>
		public Color ForeColor { get; set; } = Color.Black;

		/// <summary>Embolden when the face is not bold.</summary>
		public bool FontBold { get; set; }

		/// <summary>Slant when the face is not italic.</summary>
		public bool FontItalic { get; set; }

		/// <summary>Underline.</summary>
		public bool Underline { get; set; }

		/// <summary>Strike through.</summary>
		public bool Strikethrough { get; set; }

		internal SKFont CreateSKFont()
		{
			var tf = Font?.Typeface ?? SKTypeface.Default;
			var f = new SKFont(tf, FontSize) { Subpixel = true, LinearMetrics = true };
			if (FontBold && !tf.IsBold)
				f.Embolden = true;
			if (FontItalic && !tf.IsItalic)
				f.SkewX = -0.2f;
			return f;
		}
	}
}
