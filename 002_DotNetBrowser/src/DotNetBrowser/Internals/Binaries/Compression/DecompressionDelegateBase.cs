/*
 * Receives the per-entry callbacks of decompression. In this base form it only formats a message
 * for each one and passes it to a writer, which defaults to Console.WriteLine. Subclasses can
 * override the symlink and permission steps.
 */
using System;

namespace DotNetBrowser.Internals.Binaries.Compression
{
    internal class DecompressionDelegateBase
    {
        private readonly Action<string> writer;

        public DecompressionDelegateBase()
        {
            writer = Console.WriteLine;
        }

        public DecompressionDelegateBase(Action<string> writer)
        {
            this.writer = writer;
        }

        public virtual void CreateSymlink(string path, string target)
        {
            writer($"Create symlink to {target} at {path}");
        }

        public void UpdateProgress(string fileName)
        {
            writer($"Decompressing {fileName} ...");
        }

        public virtual void UpdateUnixPermissions(string path, int permissions)
        {
            // The mode is printed in octal, e.g. 493 shows as 755.
            writer($"Update permissions to {Convert.ToString(permissions, 8)} for {path}");
        }
    }
}
