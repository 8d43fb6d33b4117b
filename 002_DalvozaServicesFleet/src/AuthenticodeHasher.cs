using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Dalvoza.Services.Fleet;

/// <summary>
/// The offsets of a PE file that its Authenticode hash leaves out.
/// </summary>
internal sealed record PeLayout(
    long Length, long ChecksumOffset, long CertificateEntryOffset, long CertificateTableOffset, long CertificateTableSize)
{
    public bool HasCertificateTable => CertificateTableSize > 0;
}

/// <summary>
/// The SHA-256 Authenticode hash of a PE file: the file minus the
/// CheckSum field (4 bytes in the optional header), the Certificate Table
/// entry in the data directories (8 bytes) and, on a signed file, the
/// certificate table itself. An unsigned file is padded with zeros to an
/// 8 byte boundary.
///
/// Every offset comes out of the headers, and every one is checked
/// against the length the run started at, so a file truncated while it
/// was hashed reads back unproven rather than proven on a prefix of it.
/// </summary>
internal static class AuthenticodeHasher
{
    private const int BufferSize = 80 * 1024;

    /// <returns>
    /// The SHA-256 of the hashed region, or null when the file could not be
    /// read or is not the PE it seems.
    /// </returns>
    internal static string? ComputeSha256(string path)
    {
        try
        {
            // ReadWrite and Delete sharing let the file be hashed while another process holds it
            // open; the layout checks catch it changing underneath.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
            return ComputeSha256(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string? ComputeSha256(Stream stream) => Compute(stream)?.Sha256;

    internal static (string Sha256, string SignedSha1)? Compute(Stream stream)
    {
        var layout = ReadLayout(stream);
        if (layout is null)
        {
            return null;
        }

        try
        {
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            // The same bytes feed SHA-256 and SHA-1 in one pass, so the file is read only once.
            var hashes = new[] { sha256, sha1 };

            // The hash stops at the certificate table, so the signature's
            // own bytes never enter it.
            var totalHashed = layout.HasCertificateTable ? layout.CertificateTableOffset : layout.Length;
            // Three ranges skip the 4-byte CheckSum and the 8-byte Certificate Table entry;
            // HashRange refuses any range whose end precedes its start.
            if (!HashRange(stream, hashes, 0, layout.ChecksumOffset) ||
                !HashRange(stream, hashes, layout.ChecksumOffset + sizeof(uint), layout.CertificateEntryOffset) ||
                !HashRange(stream, hashes, layout.CertificateEntryOffset + sizeof(ulong), totalHashed))
            {
                return null;
            }
            if (layout.HasCertificateTable)
            {
                // Whatever follows the certificate table is hashed too.
                if (!HashRange(stream, hashes, layout.CertificateTableOffset + layout.CertificateTableSize, layout.Length))
                {
                    return null;
                }
            }
            else if (layout.Length % 8 != 0)
            {
                var padding = new byte[8 - (layout.Length % 8)];
                sha256.AppendData(padding);
                sha1.AppendData(padding);
            }

            return (Convert.ToHexString(sha256.GetHashAndReset()), Convert.ToHexString(sha1.GetHashAndReset()));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The few numbers the hash is over. Null when the file is not a PE or
    /// names an offset that lies outside the file it has. An unsigned file
    /// has a certificate table offset and size of zero.
    /// </summary>
    internal static PeLayout? ReadLayout(Stream stream)
    {
        try
        {
            if (!stream.CanSeek || !stream.CanRead)
            {
                return null;
            }

            var length = stream.Length;
            if (length < 64)
            {
                return null;
            }

            Span<byte> start = stackalloc byte[64];
            if (!ReadAt(stream, 0, start) || start[0] != 'M' || start[1] != 'Z')
            {
                return null;
            }

            var elfanew = BinaryPrimitives.ReadInt32LittleEndian(start[60..]);
            // The PE header offset must leave room for its 24 bytes before the end of the file,
            // and a 256 MiB cap rejects an absurd value early.
            if (elfanew <= 0 || elfanew > length - 24 || elfanew > 256 * 1024 * 1024)
            {
                return null;
            }

            Span<byte> signature = stackalloc byte[24];
            if (!ReadAt(stream, elfanew, signature) || signature[0] != 'P' || signature[1] != 'E' || signature[2] != 0 || signature[3] != 0)
            {
                return null;
            }

            // The optional header size sits at offset 20 of the 24 bytes read from the PE
            // signature on, and bounds where the data directories may end.
            var optionalHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(signature[20..]);
            var optionalStart = elfanew + 24;
            Span<byte> magicBytes = stackalloc byte[2];
            if (!ReadAt(stream, optionalStart, magicBytes))
            {
                return null;
            }
            var magic = BinaryPrimitives.ReadUInt16LittleEndian(magicBytes);
            bool plus;
            switch (magic)
            {
                // 0x10B is PE32 and 0x20B PE32+; PE32+ moves the directories 16 bytes later
                // because its image base and stack fields are wider.
                case 0x10B: plus = false; break;
                case 0x20B: plus = true; break;
                default: return null;
            }

            // The number of data directories sits just before them; entry 4
            // is the Certificate Table: a file offset, then a size.
            var dataDirectory = optionalStart + (plus ? 108 : 92);
            // CheckSum sits 64 bytes into the optional header in both PE32 and PE32+.
            var checksumOffset = optionalStart + 64;
            var entryOffset = optionalStart + (plus ? 144 : 128);
            // The Certificate Table entry must fit inside the optional header as declared and
            // inside the file.
            if (entryOffset + 8 > optionalStart + optionalHeaderSize || entryOffset + 8 > length)
            {
                return null;
            }

            Span<byte> count = stackalloc byte[4];
            // Fewer than five directories means there is no Certificate Table entry at index 4.
            if (!ReadAt(stream, dataDirectory, count) || BinaryPrimitives.ReadUInt32LittleEndian(count) < 5)
            {
                return null;
            }

            Span<byte> entry = stackalloc byte[8];
            if (!ReadAt(stream, entryOffset, entry))
            {
                return null;
            }
            var tableOffset = (long)BinaryPrimitives.ReadUInt32LittleEndian(entry);
            var tableSize = (long)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            // Either field zero is treated as unsigned, so the whole file after the entry is
            // hashed with padding.
            if (tableOffset == 0 || tableSize == 0)
            {
                tableOffset = 0;
                tableSize = 0;
            }
            else if (tableOffset < entryOffset + 8 || tableOffset + tableSize > length)
            {
                return null;
            }

            // The section table follows the optional header, and every
            // section it names must lie inside the file.
            if (!SectionsFit(stream, signature, optionalStart, optionalHeaderSize, length))
            {
                return null;
            }

            return new PeLayout(length, checksumOffset, entryOffset, tableOffset, tableSize);
        }
        catch (IOException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fills the buffer from exactly this offset, or false because the
    /// file is shorter than this read believed and every offset after it
    /// would be wrong too.
    /// </summary>
    private static bool ReadAt(Stream stream, long offset, Span<byte> buffer)
    {
        stream.Position = offset;
        // A short read means the file is shorter than the header claims, so the layout is refused
        // instead of hashed over stale buffer contents.
        return stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) == buffer.Length;
    }

    /// <summary>
    /// The header size and section extents, bounds-checked against the
    /// length of the file.
    /// </summary>
    private static bool SectionsFit(Stream stream, ReadOnlySpan<byte> coff, long optionalStart, ushort optionalHeaderSize, long length)
    {
        Span<byte> headerSize = stackalloc byte[4];
        if (!ReadAt(stream, optionalStart + 60, headerSize) || BinaryPrimitives.ReadUInt32LittleEndian(headerSize) > length)
        {
            return false;
        }

        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(coff[6..]);
        // PE allows 96; a count above it is a header a signature should
        // never carry, and stopping there keeps a hostile one from
        // demanding the allocation.
        if (sectionCount > 96)
        {
            return false;
        }

        // Each section header is 40 bytes; with at most 96 sections this is under 4 KB.
        var descriptors = new byte[sectionCount * 40];
        if (!ReadAt(stream, optionalStart + optionalHeaderSize, descriptors))
        {
            return false;
        }
        for (var index = 0; index < sectionCount; index++)
        {
            var descriptor = descriptors.AsSpan(index * 40, 40);
            // At offsets 16 and 20 of a section header are its raw data size and file offset; an
            // empty section may name any offset.
            var rawSize = (long)BinaryPrimitives.ReadUInt32LittleEndian(descriptor[16..]);
            var rawOffset = (long)BinaryPrimitives.ReadUInt32LittleEndian(descriptor[20..]);
            if (rawSize > 0 && rawOffset + rawSize > length)
            {
                return false;
            }
        }

        return true;
    }

    private static bool HashRange(Stream stream, IncrementalHash[] hashes, long start, long end)
    {
        if (end < start)
        {
            // The positions came out of order, so the headers cannot be
            // trusted.
            return false;
        }

        stream.Position = start;
        var remaining = end - start;
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            while (remaining > 0)
            {
                // The result fits an int because it never exceeds the rented buffer's length.
                var take = (int)Math.Min(buffer.Length, remaining);
                var read = stream.Read(buffer, 0, take);
                if (read <= 0)
                {
                    // The file was truncated while it was being hashed: no
                    // digest over what was promised, so the caller reads the
                    // file as unproven rather than proven on a prefix of the
                    // hashed region.
                    return false;
                }
                foreach (var hash in hashes)
                {
                    hash.AppendData(buffer, 0, read);
                }
                remaining -= read;
            }

            return true;
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
