/*
 * Exposes a fixed window of a parent stream, set by a start offset and a length, as a stream of
 * its own. Reads and seeks go to the parent, shifted by the offset, and the parent's position is
 * shared, so moving one moves the other.
 */
using System;
using System.IO;

// used to prevent extra Byte[] buffers allocation for streams inside streams
internal class SubStream : Stream
{
	long offset;
	long length;
	// There is 1 field which is not initialized in the constructor and could potentially be null. This checker does not want nullable types.
	#pragma warning disable CS8618 // non-nullable field is uninitialized
	Stream parent;
	#pragma warning restore CS8618 // non-nullable field is uninitialized

	public SubStream(Stream aParent, long aOffset, long aCount)
	{
		Initialize(aParent, aOffset, aCount);
	}

	public override bool CanRead
	{
		get
		{
			return parent.CanRead;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return parent.CanSeek;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return parent.CanWrite;
		}
	}

	public override long Length
	{
		get
		{
			return length;
		}
	}

	public override long Position
	{
		get
		{
			return parent.Position - offset;
		}
		set
		{
			CheckOffset(value);
			parent.Position = offset + value;
		}
	}

	public override void Flush()
	{
		parent.Flush();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Limits the count to what is left in the window: with length 50 and position 48, asking
		// for 10 bytes reads 2.
		return parent.Read(buffer, offset, (int)Math.Max(0L, Math.Min(count, length - Position)));
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		switch (origin)
		{
			case SeekOrigin.Begin:
				CheckOffset(offset);
				offset += this.offset;
				break;
			case SeekOrigin.Current:
				// The position is shared, so only the resulting window position is checked.
				CheckOffset(Position + offset);
				break;
			case SeekOrigin.End:
				CheckOffset(length + offset);
				// Maps an end-relative offset onto the parent's end: with parent length 100,
				// offset 10 and length 50, seeking -5 from End becomes -45, which is parent
				// position 55 and window position 45.
				offset -= parent.Length - length - this.offset;
				break;
			default:
				break;
		}
		return parent.Seek(offset, origin);
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException(ExceptionMessages.CannotSetStreamLength);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		parent.Write(buffer, offset, count);
	}

	public virtual void Initialize(Stream aParent, long aOffset, long aCount)
	{
		if (aParent == null)
		{
			throw new ArgumentNullException(ExceptionMessages.FailedToCreateStream);
		}

		// The window must fit inside the parent's current length.
		if (aOffset < 0 || aOffset + aCount > aParent.Length)
		{
			throw new ArgumentOutOfRangeException(ExceptionMessages.CannotSeekToEnd);
		}

		parent = aParent;
		offset = aOffset;
		length = aCount;
	}

	private void CheckOffset(long aOffset)
	{
		// A position equal to length is allowed, as the end of the window.
		if (aOffset < 0 || aOffset > length)
		{
			throw new EndOfStreamException(ExceptionMessages.FailedToCreateStream);
		}
	}
}
