// Stand-in for the outside library C1.Zip (ComponentOne zip), which cannot be had here.
// Written from the callers in src/ (XLFont.GetResourceFont, DrawingLoader); hands on to System.IO.Compression.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace C1.Zip
{
	/// <summary>A zip archive read from a stream.</summary>
	public class C1ZipFile : IDisposable
	{
		private ZipArchive _archive;

		/// <summary>Opens the zip archive held in a stream.</summary>
		public C1ZipFile(Stream stream)
		{
			_archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
			Entries = new C1ZipEntryCollection(_archive);
		}

		/// <summary>The entries of the archive.</summary>
		public C1ZipEntryCollection Entries { get; }

		/// <summary>Closes the archive (the stream stays open).</summary>
		public void Dispose()
		{
			_archive?.Dispose();
			_archive = null;
		}
	}

	/// <summary>The entries of a <see cref="C1ZipFile"/>.</summary>
	public class C1ZipEntryCollection : IEnumerable<C1ZipEntry>
	{
		private readonly List<C1ZipEntry> _entries = new List<C1ZipEntry>();

		internal C1ZipEntryCollection(ZipArchive archive)
		{
			foreach (var e in archive.Entries)
				_entries.Add(new C1ZipEntry(e));
		}

		/// <summary>Number of entries.</summary>
		public int Count => _entries.Count;

		/// <summary>The entry at an index.</summary>
		public C1ZipEntry this[int index] => _entries[index];

		/// <summary>The entry with a name (case-insensitive), or null.</summary>
		public C1ZipEntry this[string name] => _entries.Find(e => string.Equals(e.FileName, name, StringComparison.OrdinalIgnoreCase));

		/// <summary>Enumerates the entries.</summary>
		public IEnumerator<C1ZipEntry> GetEnumerator() => _entries.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>One entry of a zip archive.</summary>
	public class C1ZipEntry
	{
		private readonly ZipArchiveEntry _entry;

		internal C1ZipEntry(ZipArchiveEntry entry)
		{
			_entry = entry;
		}

		/// <summary>Full name of the entry.</summary>
		public string FileName => _entry.FullName;

		/// <summary>Uncompressed size.</summary>
		public long SizeUncompressed => _entry.Length;

		/// <summary>Returns the entry's uncompressed data as a readable stream.</summary>
		public Stream OpenReader()
		{
			var ms = new MemoryStream();
			using (var s = _entry.Open())
				s.CopyTo(ms);
			ms.Position = 0;
			return ms;
		}
	}

	/// <summary>A read-only stream inflating zlib-wrapped deflate data (RFC 1950) from a base stream.</summary>
	public class C1ZStreamReader : Stream
	{
		private readonly ZLibStream _inflater;

		/// <summary>Creates a reader over compressed data.</summary>
		public C1ZStreamReader(Stream baseStream)
		{
			_inflater = new ZLibStream(baseStream, CompressionMode.Decompress, true);
		}

		/// <inheritdoc/>
		public override bool CanRead => true;
		/// <inheritdoc/>
		public override bool CanSeek => false;
		/// <inheritdoc/>
		public override bool CanWrite => false;
		/// <inheritdoc/>
		public override long Length => throw new NotSupportedException();
		/// <inheritdoc/>
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		/// <inheritdoc/>
		public override int Read(byte[] buffer, int offset, int count) => _inflater.Read(buffer, offset, count);
		/// <inheritdoc/>
		public override void Flush() { }
		/// <inheritdoc/>
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		/// <inheritdoc/>
		public override void SetLength(long value) => throw new NotSupportedException();
		/// <inheritdoc/>
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_inflater.Dispose();
			base.Dispose(disposing);
		}
	}
}
