using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace RalvoRio;

internal static class FssVfs
{
    public readonly record struct CycleInfo(string Provider, string Supplier, string Cycle, string Build,
        string Revision, string ValidFrom, string ValidTo, string Format)
    {
        // ValidFrom/ValidTo 是 QuickStore 的 ddMMyy，不是 ISO。显式放进 UI 文本，
        // 避免原始 "190526" 被读者误解成六位版本号或 2019-05-26。
        public string VersionKey => Cycle + Revision;

        public override string ToString()
        {
            string from = Date(ValidFrom);
            string to = Date(ValidTo);
            return $"周期 {Cycle}  修订 {Revision}  有效期 {from}~{to}";
        }

        /// <summary>
        /// Only exact six-character ddMMyy strings are reformatted, e.g. "190526" becomes
        /// "2026-05-19"; anything else is shown unchanged.
        /// </summary>
        private static string Date(string value) =>
            value.Length == 6 &&
            DateTime.TryParseExact(value, "ddMMyy", null,
                System.Globalization.DateTimeStyles.None, out DateTime parsed)
                ? parsed.ToString("yyyy-MM-dd")
                : value;
    }

    /// <summary>
    /// Reads the cycle metadata at the head of an FSS navdata.vfs. Returns null when the file is
    /// missing, cannot be read, or its head is not in the layout below.
    /// <code>
    /// offset 0      u32 little-endian  n: byte length of the metadata block
    /// offset 4      n bytes            metadata block, raw Deflate (RFC 1951)
    /// offset 4 + n  ...                the packed navdata itself (not read here)
    ///
    /// metadata block, inflated: eight strings in this order, each a u32 little-endian byte
    /// length followed by that many bytes of UTF-8:
    ///   Provider, Supplier, Cycle, Build, Revision, ValidFrom (ddMMyy), ValidTo (ddMMyy), Format
    /// </code>
    /// Only the head is read, so a large navdata file costs one small read.
    /// </summary>
    public static CycleInfo? TryReadCycle(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;

            byte[] packed;
            using (var file = File.OpenRead(path))
            {
                Span<byte> prefix = stackalloc byte[4];
                // A file shorter than the prefix ends in EndOfStreamException, an IOException.
                file.ReadExactly(prefix);
                uint packedLength = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
                // The block must fit in what is left of the file, so a damaged prefix cannot ask
                // for a huge buffer.
                if (packedLength > file.Length - 4) throw new InvalidDataException();
                packed = new byte[packedLength];
                file.ReadExactly(packed);
            }

            byte[] body;
            using (var inflater = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
            using (var inflated = new MemoryStream())
            {
                // Data that is not Deflate raises InvalidDataException here.
                inflater.CopyTo(inflated);
                body = inflated.ToArray();
            }

            var cursor = new ByteCursor { position = 0, body = body };
            string provider = ReadLengthPrefixedString(ref cursor);
            string supplier = ReadLengthPrefixedString(ref cursor);
            string cycle = ReadLengthPrefixedString(ref cursor);
            string build = ReadLengthPrefixedString(ref cursor);
            string revision = ReadLengthPrefixedString(ref cursor);
            string validFrom = ReadLengthPrefixedString(ref cursor);
            string validTo = ReadLengthPrefixedString(ref cursor);
            string format = ReadLengthPrefixedString(ref cursor);
            return new CycleInfo(provider, supplier, cycle, build, revision, validFrom, validTo, format);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (InvalidDataException) { return null; }
    }

    private static string ReadLengthPrefixedString(ref ByteCursor cursor)
    {
        // A four-byte length prefix must fit before it is read, so a truncated body raises
        // InvalidDataException instead of reading past the array.
        if (cursor.position + 4 > cursor.body.Length) throw new InvalidDataException();

        // 读取字符串长度 (4 字节小端序)
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(cursor.body.AsSpan(cursor.position));
        cursor.position += 4;

        // A prefix above int.MaxValue casts to a negative length, so the negative check also
        // rejects oversized lengths; the remaining bytes are compared so the sum cannot overflow.
        if (length < 0 || length > cursor.body.Length - cursor.position) throw new InvalidDataException();

        // FSS 内部元数据仅使用 UTF-8
        string text = Encoding.UTF8.GetString(cursor.body, cursor.position, length);

        // The cursor only advances after a successful decode, so a failed read leaves the position
        // unchanged.
        cursor.position += length;
        return text;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ByteCursor
    {
        public int position;
        public byte[] body;
    }
}
