/*
 * Computes a file's SHA-256 digest as 64 uppercase hexadecimal characters with no separators,
 * streaming the file; the compressor stores the result in ChromiumFile.Hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DotNetBrowser.Internals.Binaries
{
    internal static class FileHash
    {
        public static string Compute(string path)
        {
            using (FileStream fileStream = File.OpenRead(path))
            {
                byte[] hash;
                using (var sha = SHA256.Create())
                    hash = sha.ComputeHash(fileStream);
                return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            }
        }
    }
}
