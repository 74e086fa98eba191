/*
 * Packs a directory tree into one gzip stream and returns a Metadata list whose order matches the
 * data in that stream. EnumerateEntries walks the tree into '/'-separated relative paths. It lists
 * a folder's files before its subfolders and keeps reparse-point folders as single entries.
 * CompressDirectory visits those paths in order and merges in symlink details from the optional
 * extra metadata. Each regular file is written as a 4-byte length followed by its bytes. Symlink
 * entries add metadata only, so a reader uses the metadata order to locate each file's bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DotNetBrowser.Internals.Binaries.Compression
{
    internal class CompressionAlgorithm
    {
        /// <summary>
        /// The action to invoke when a new file is about to be compressed.
        /// </summary>
        /// <param name="message">The <see cref="string"/> message to display on console.</param>
        internal delegate void ProgressDelegate(string message);

        /// <summary>
        /// The length prefix is bytes.Length as a 32-bit int in the machine's byte order;
        /// DecompressFile reads back exactly this layout.
        /// </summary>
        private static void CompressFile(string sDir, string relativePath, GZipStream zipStream)
        {
            var bytes = File.ReadAllBytes(Path.Combine(sDir, relativePath));
            zipStream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            zipStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The returned metadata has Version and Build unset for the caller. The output file is
        /// created or truncated and held exclusively until the gzip stream is flushed on dispose.
        /// </summary>
        public static Metadata CompressDirectory(string inputDirectory, string outputFilePath,
            ProgressDelegate progressDelegate = null, Metadata additionalMetadata = null)
        {
            if (string.IsNullOrWhiteSpace(inputDirectory))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(inputDirectory));
            }
            if (string.IsNullOrWhiteSpace(outputFilePath))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(outputFilePath));
            }
            var metadata = new Metadata();
            // The extra metadata supplies IsSymlink, SymlinkPath and UnixAttributes, which the
            // file system walk does not collect. A null value leaves every entry with defaults.
            var additionalFiles = additionalMetadata?.Files;
            var entries = EnumerateEntries(inputDirectory);
            using (var outputFile = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zipStream = new GZipStream(outputFile, CompressionMode.Compress))
            {
                foreach (var entry in entries)
                {
                    // Entries use '/', so converting them lets Path.Combine build a native path,
                    // e.g. 'locales/en-US.pak' becomes 'locales\en-US.pak' on Windows.
                    var normalizedPath = entry.Replace('/', Path.DirectorySeparatorChar);
                    var fullPath = Path.Combine(inputDirectory, normalizedPath);
                    // The match is an exact ordinal comparison on the '/' path, and the first
                    // match wins. The found object itself is then updated and added to the result.
                    var additionalInfo = additionalFiles?.FirstOrDefault(f => Equals(f.RelativePath, entry));
                    if (additionalInfo == null)
                    {
                        additionalInfo = new ChromiumFile { RelativePath = entry };
                    }
                    progressDelegate?.Invoke(entry);
                    // Only folders kept as single entries by EnumerateEntries reach this branch,
                    // since plain subfolders are recursed into rather than listed.
                    if (Directory.Exists(fullPath))
                    {
                        if (!additionalInfo.IsSymlink || string.IsNullOrEmpty(additionalInfo.SymlinkPath))
                        {
                            throw new InvalidOperationException(
                                $"'{entry}' is a directory symlink, but the additional metadata carries no link " +
                                $"target for it. Storing it as a regular file would flatten the link and break the " +
                                $"directory layout.");
                        }
                        // A folder link stores no bytes, so its Length is zero and nothing goes
                        // into the stream. This matches the decompressor, which reads no data for
                        // symlink entries.
                        additionalInfo.Length = 0;
                        metadata.Files.Add(additionalInfo);
                        continue;
                    }
                    // Length is set from FileInfo for every file entry, but stream bytes and a
                    // hash are produced only for entries not marked as symlinks.
                    additionalInfo.Length = (ulong) new FileInfo(fullPath).Length;
                    if (!additionalInfo.IsSymlink)
                    {
                        CompressFile(inputDirectory, entry, zipStream);
                        // The hash comes from reading the file from disk a second time, after its
                        // bytes were written to the stream.
                        additionalInfo.Hash = FileHash.Compute(fullPath);
                    }
                    metadata.Files.Add(additionalInfo);
                }
            }
            return metadata;
        }

        /// <summary>
        /// Produce the ordered list of entries to compress. A directory symlink stays a single entry and its
        /// target's contents are not traversed.
        /// </summary>
        internal static List<string> EnumerateEntries(string rootDirectory)
        {
            var relativePaths = new List<string>();
            CollectEntries(rootDirectory, string.Empty, relativePaths);
            return relativePaths;
        }

        /// <summary>
        /// Depth-first, with each path prefixed by its parent's path and '/'. For example, a root
        /// holding a.dll and sub/b.dat yields 'a.dll', then 'sub/b.dat'. The order follows
        /// Directory.GetFiles and GetDirectories, which are not sorted here.
        /// </summary>
        private static void CollectEntries(string directory, string relativePrefix, List<string> relativePaths)
        {
            foreach (var file in Directory.GetFiles(directory))
            {
                relativePaths.Add(relativePrefix + Path.GetFileName(file));
            }
            foreach (var subDirectory in Directory.GetDirectories(directory))
            {
                var name = Path.GetFileName(subDirectory);
                if (IsSymlink(subDirectory))
                {
                    // Do not descend into directory symlinks.
                    relativePaths.Add(relativePrefix + name);
                }
                else
                {
                    CollectEntries(subDirectory, relativePrefix + name + "/", relativePaths);
                }
            }
        }

        /// <summary>
        /// Any reparse point counts as a link, which includes junctions. If the attributes cannot
        /// be read, the folder is treated as regular and is descended into.
        /// </summary>
        private static bool IsSymlink(string directory)
        {
            try
            {
                return (new DirectoryInfo(directory).Attributes & FileAttributes.ReparsePoint)
                       == FileAttributes.ReparsePoint;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
