using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace DaltaNex.Services;

/// <summary>
/// Finds the MP4 index (the moov box) in a file that is still being written.
/// </summary>
public static class Mp4Index
{
    /// <summary>
    /// The offset just past the moov box, found by walking the top-level boxes of the first
    /// <paramref name="length"/> bytes. -2 when the media data comes first, so the file can never
    /// play before it is whole; 0 when the index is not written yet.
    /// </summary>
    public static long End(SafeFileHandle file, long length)
    {
        ArgumentNullException.ThrowIfNull(file);
        Span<byte> head = stackalloc byte[16];
        long at = 0;
        while (at + head.Length <= length && RandomAccess.Read(file, head, at) == head.Length)
        {
            // A size of 1 means a 64-bit size follows the type; 0 means "to the end of the file".
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            if (size == 1) size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
            var type = head.Slice(4, 4);
            if (type.SequenceEqual("moov"u8)) return size < 8 ? -2 : at + size;
            if (type.SequenceEqual("mdat"u8) || size < 8) return -2;
            at += size;
        }
        return 0;
    }
}
