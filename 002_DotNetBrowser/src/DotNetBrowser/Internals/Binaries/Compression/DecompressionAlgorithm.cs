/*
 * Restores the files described by a Metadata list from a gzip stream in the layout
 * CompressionAlgorithm writes. The metadata order drives the read: each non-symlink entry consumes
 * one length-prefixed record, while symlink entries consume nothing and go to the delegate. Every
 * target path is checked against the output folder, and missing parent folders are created. One
 * reusable buffer copies data in chunks of at most 1 MiB. Any mismatch between metadata and stream
 * stops the run with BadImageFormatException.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace DotNetBrowser.Internals.Binaries.Compression
{
    internal class DecompressionAlgorithm
    {
        /// <summary>
        /// Size of the scratch buffer used to stream decompressed data to disk.
        /// </summary>
        private const int CopyBufferSize = 1024 * 1024;

        /// <summary>
        /// Decompress file in place or into another directory
        /// </summary>
        /// <param name="inFile">Input file stream, which will be decompressed</param>
        /// <param name="sDir">Output decompressed directory</param>
        public static void DecompressToDirectory(Stream inFile, string sDir, Metadata metadata, DecompressionDelegateBase decompressionDelegate = null)
        {
            if (inFile == null)
            {
                throw new ArgumentNullException(nameof(inFile));
            }
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }
            if (string.IsNullOrWhiteSpace(sDir))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(sDir));
            }
            // The base delegate only writes progress, symlink and permission messages; it creates
            // no links and changes no modes.
            decompressionDelegate = decompressionDelegate ?? new DecompressionDelegateBase();
            // leaveOpen keeps the caller's stream open after the gzip stream is disposed, so the
            // caller remains its owner.
            using (var decompressionStream = new GZipStream(inFile, CompressionMode.Decompress, leaveOpen: true))
            {
                var copyBuffer = new byte[CopyBufferSize];
                // The trailing separator stops the prefix test in EnsureInsideDirectory from
                // accepting a sibling folder, such as 'C:\out2' against the base 'C:\out'.
                var basePath = Path.GetFullPath(sDir);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                // Entries must come in the same order as at compression time, because the stream
                // holds only lengths and bytes, with no names.
                foreach (var chromiumFile in metadata.Files)
                {
                    // Path.Combine returns a rooted RelativePath unchanged, so the containment
                    // check that follows is what rejects both rooted paths and '..' paths.
                    var outFilePath = Path.Combine(sDir, chromiumFile.RelativePath);
                    EnsureInsideDirectory(basePath, outFilePath, chromiumFile.RelativePath);
                    var directoryName = Path.GetDirectoryName(outFilePath);
                    if (directoryName != null && !Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    decompressionDelegate.UpdateProgress(chromiumFile.RelativePath);
                    // Symlink entries read nothing from the stream, mirroring the compressor,
                    // which wrote no data for them.
                    if (chromiumFile.IsSymlink)
                    {
                        decompressionDelegate.CreateSymlink(outFilePath, chromiumFile.SymlinkPath);
                    }
                    else
                    {
                        // FileMode.Create truncates any existing file, so its earlier contents are
                        // replaced.
                        using (var outFile = new FileStream(outFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            DecompressFile(decompressionStream, (long) chromiumFile.Length, outFile, copyBuffer);
                        }
                        // Zero means no mode was recorded, so the file keeps whatever permissions
                        // it was created with.
                        if (chromiumFile.UnixAttributes > 0)
                        {
                            decompressionDelegate.UpdateUnixPermissions(outFilePath, chromiumFile.UnixAttributes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// GetFullPath resolves '.' and '..' before the comparison, which ignores case. For
        /// example, base 'C:\out\' with relative path '..\x.dll' resolves to 'C:\x.dll', which
        /// lacks the prefix and throws.
        /// </summary>
        private static void EnsureInsideDirectory(string basePath, string outFilePath, string relativePath)
        {
            var fullPath = Path.GetFullPath(outFilePath);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new BadImageFormatException(string.Format(
                    "The Chromium binaries are corrupted. The file path '{0}' lies outside the output directory.",
                    relativePath));
            }
        }

        /// <summary>
        /// Consumes exactly one record: a 4-byte length, checked against the metadata Length,
        /// followed by that many bytes. For example, a 2.5 MiB file with the 1 MiB buffer is copied
        /// as 1 MiB, 1 MiB, then 0.5 MiB.
        /// </summary>
        private static void DecompressFile(GZipStream zipStream, long fileSize, Stream outFile, byte[] copyBuffer)
        {
            const int prefixSize = 4;
            var prefix = new byte[prefixSize];
            if (ReadBytes(zipStream, prefix, prefix.Length) < prefix.Length)
            {
                throw new BadImageFormatException(string.Format(
                    "The Chromium binaries are corrupted. The stream ended while reading the length prefix for a file " +
                    "of expected size {0}.", fileSize));
            }
            // A mismatch means metadata and stream are out of step, for example an entry skipped
            // or reordered. Reading further would write bytes into the wrong files.
            var actualFileSize = BitConverter.ToInt32(prefix, 0);
            if (actualFileSize != fileSize)
            {
                throw new BadImageFormatException(string.Format(
                    "The Chromium binaries are corrupted. Expected file size was {0}, actual file size is {1}",
                    fileSize, actualFileSize));
            }
            var remaining = (long) actualFileSize;
            while (remaining > 0)
            {
                // Min bounds the value by the buffer length, so the cast to int cannot lose
                // digits.
                var chunkSize = (int) Math.Min(copyBuffer.Length, remaining);
                var read = ReadBytes(zipStream, copyBuffer, chunkSize);
                if (read < chunkSize) // Defensive against a truncated archive whose prefix lies about the data.
                {
                    // The reported count is the bytes already copied plus this partial read.
                    throw new BadImageFormatException(string.Format(
                        "The Chromium binaries are corrupted. Expected file size was {0}, but the stream ended after " +
                        "{1} bytes.", fileSize, actualFileSize - remaining + read));
                }
                outFile.Write(copyBuffer, 0, read);
                remaining -= read;
            }
        }
        
        /// <summary>
        /// Reads from the stream until <paramref name="count"/> bytes are gathered or the stream ends.
        /// </summary>
        /// <returns>The number of bytes read, which is smaller than <paramref name="count"/> only at end of stream.</returns>
        private static int ReadBytes(GZipStream gZipStream, byte[] buffer, int count)
        {
            // The loop is needed because GZipStream.Read can return fewer bytes than requested
            // before the end. A zero return is taken as end of stream.
            var totalRead = 0;
            while (totalRead < count)
            {
                var read = gZipStream.Read(buffer, totalRead, count - totalRead);
                if (read == 0)
                {
                    break;
                }
                totalRead += read;
            }
            return totalRead;
        }
    }
}
