// Stand-in for the outside library GrapeCity.Documents.Svg (GcDocs SVG), which cannot be had here.
// Written from the callers in src/ (SvgGraphicsRendering); hands on to SkiaSharp's SKSvgCanvas.
using System.IO;
using System.Text;
using GrapeCity.Documents.Drawing;
using SkiaSharp;

namespace GrapeCity.Documents.Svg
{
	/// <summary>Graphics writing SVG (user units = the given width and height) through an SKSvgCanvas.</summary>
	public class GcSvgGraphics : GcGraphics
	{
		private static string _licenseKey;
		private MemoryStream _stream = new MemoryStream();
		private GcSvgDocument _document;

		/// <summary>Creates SVG graphics of the given size.</summary>
		public GcSvgGraphics(float width, float height) : base(width, height)
		{
			SetCanvas(SKSvgCanvas.Create(SKRect.Create(width, height), _stream));
		}

		/// <summary>Stores the licence key (nothing checks it).</summary>
		public static void SetLicenseKey(string key) => _licenseKey = key;

		/// <summary>Ends drawing and returns the SVG document (the same one on later calls).</summary>
		public GcSvgDocument ToSvgDocument()
		{
			if (_document == null)
			{
				base.Dispose();
				_document = new GcSvgDocument(Encoding.UTF8.GetString(_stream.ToArray()));
				_stream = null;
			}
			return _document;
		}

		/// <summary>Ends drawing.</summary>
		public override void Dispose()
		{
			base.Dispose();
			_stream = null;
		}
	}

	/// <summary>An SVG document as text.</summary>
	public class GcSvgDocument
	{
		private readonly string _text;

		internal GcSvgDocument(string text)
		{
			_text = text;
		}

		/// <summary>Writes the SVG as UTF-8.</summary>
		public void Save(Stream stream)
		{
			var bytes = new UTF8Encoding(false).GetBytes(_text);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Appends the SVG text.</summary>
		public void Save(StringBuilder sb) => sb.Append(_text);
	}
}
