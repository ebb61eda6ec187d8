// Stand-in for the outside library GrapeCity.Documents.Imaging (GcImaging bitmaps), which cannot be had here.
// Written from the callers in src/; pixels and drawing hand on to SkiaSharp.
using System;
using System.Drawing;
using System.IO;
using GrapeCity.Documents.Drawing;
using SkiaSharp;

namespace GrapeCity.Documents.Imaging
{
	/// <summary>A raster bitmap with straight ARGB pixels.</summary>
	public class GcBitmap : IDisposable
	{
		private static string _licenseKey;

		internal SKBitmap Bitmap { get; private set; }

		/// <summary>Creates an empty 0x0 bitmap (see <see cref="Load(Stream)"/>).</summary>
		public GcBitmap()
		{
			Bitmap = new SKBitmap(new SKImageInfo(0, 0, SKColorType.Bgra8888, SKAlphaType.Premul));
			DpiX = DpiY = 96;
		}

		/// <summary>Creates a bitmap of the given size, transparent (or opaque black when <paramref name="opaque"/>).</summary>
		public GcBitmap(int pixelWidth, int pixelHeight, bool opaque, float dpiX = 96, float dpiY = 96, bool premultiplied = false)
		{
			Bitmap = new SKBitmap(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
			Bitmap.Erase(opaque ? SKColors.Black : SKColors.Transparent);
			Opaque = opaque;
			DpiX = dpiX;
			DpiY = dpiY;
		}

		/// <summary>Stores the licence key (nothing checks it).</summary>
		public static void SetLicenseKey(string key) => _licenseKey = key;

		/// <summary>True when created opaque.</summary>
		public bool Opaque { get; }

		/// <summary>Width in pixels.</summary>
		public int PixelWidth => Bitmap.Width;

		/// <summary>Height in pixels.</summary>
		public int PixelHeight => Bitmap.Height;

		/// <summary>Horizontal resolution (dpi).</summary>
		public float DpiX { get; set; }

		/// <summary>Vertical resolution (dpi).</summary>
		public float DpiY { get; set; }

		/// <summary>The pixel at (x, y) as straight (not premultiplied) ARGB.</summary>
		public uint this[int x, int y]
		{
			get => (uint)Bitmap.GetPixel(x, y);
			set => Bitmap.SetPixel(x, y, new SKColor(value));
		}

		/// <summary>Replaces the pixels by the image decoded from a stream.</summary>
		public void Load(Stream stream)
		{
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			Load(ms.ToArray());
		}

		/// <summary>Replaces the pixels by the image decoded from encoded bytes.</summary>
		public void Load(byte[] data)
		{
			var decoded = SKBitmap.Decode(data, new SKImageInfo(0, 0, SKColorType.Bgra8888, SKAlphaType.Premul));
			if (decoded == null)
			{
				using (var raw = SKBitmap.Decode(data))
				{
					if (raw == null)
						throw new ArgumentException("The image data cannot be decoded.");
					decoded = new SKBitmap(new SKImageInfo(raw.Width, raw.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
					raw.CopyTo(decoded, SKColorType.Bgra8888);
				}
			}
			Bitmap.Dispose();
			Bitmap = decoded;
			var img = Image.FromBytes(data, 0);
			DpiX = img != null && img.HorizontalResolution > 0 ? img.HorizontalResolution : 96;
			DpiY = img != null && img.VerticalResolution > 0 ? img.VerticalResolution : 96;
		}

		/// <summary>Writes the bitmap as PNG.</summary>
		public void SaveAsPng(Stream stream)
		{
			using (var data = SKImage.FromBitmap(Bitmap).Encode(SKEncodedImageFormat.Png, 100))
				data.SaveTo(stream);
		}

		/// <summary>Creates graphics drawing on this bitmap, cleared to <paramref name="backColor"/> when given.</summary>
		public GcBitmapGraphics CreateGraphics(Color? backColor = null) => new GcBitmapGraphics(this, backColor);

		/// <summary>Changes brightness and contrast of every pixel in place.</summary>
		public void ApplyEffect(BrightnessContrastEffect effect)
		{
			double c = effect.Contrast;
			double factor = 259.0 * (c + 255) / (255.0 * (259 - c));
			for (int y = 0; y < PixelHeight; y++)
			{
				for (int x = 0; x < PixelWidth; x++)
				{
					var p = Bitmap.GetPixel(x, y);
					byte f(byte v) => (byte)Math.Max(0, Math.Min(255, Math.Round(factor * (v - 128) + 128 + effect.Brightness)));
					Bitmap.SetPixel(x, y, new SKColor(f(p.Red), f(p.Green), f(p.Blue), p.Alpha));
				}
			}
		}

		/// <summary>Releases the pixels.</summary>
		public void Dispose()
		{
			Bitmap?.Dispose();
			Bitmap = null;
		}
	}

	/// <summary>Graphics drawing onto a <see cref="GcBitmap"/> through an SKCanvas (units = pixels).</summary>
	public class GcBitmapGraphics : GcGraphics
	{
		internal GcBitmapGraphics(GcBitmap bitmap, Color? backColor) : base(bitmap.PixelWidth, bitmap.PixelHeight)
		{
			Bitmap = bitmap;
			SetCanvas(new SKCanvas(bitmap.Bitmap));
			if (backColor.HasValue)
				Canvas.Clear(ToSK(backColor.Value));
		}

		/// <summary>The bitmap drawn on.</summary>
		public GcBitmap Bitmap { get; }

		/// <summary>Flushes and releases the canvas (the bitmap stays).</summary>
		public override void Dispose()
		{
			Canvas?.Flush();
			base.Dispose();
		}
	}

	/// <summary>A brightness/contrast change; each in -255..255.</summary>
	public class BrightnessContrastEffect
	{
		private BrightnessContrastEffect(int brightness, int contrast)
		{
			Brightness = Math.Max(-255, Math.Min(255, brightness));
			Contrast = Math.Max(-254, Math.Min(254, contrast));
		}

		/// <summary>Brightness added to each channel.</summary>
		public int Brightness { get; }

		/// <summary>Contrast change.</summary>
		public int Contrast { get; }

		/// <summary>Gets the effect for the given values.</summary>
		public static BrightnessContrastEffect Get(int brightness, int contrast) => new BrightnessContrastEffect(brightness, contrast);
	}

	/// <summary>Quarter-turn rotations.</summary>
	public enum FlipRotateAction
	{
		/// <summary>No change.</summary>
		None,
		/// <summary>Rotate 90° clockwise.</summary>
		RotateClockwise,
		/// <summary>Rotate 90° counter-clockwise.</summary>
		RotateCounterClockwise,
	}
}
