/*
 * Copies UnixAttributes and IsSymlink onto each entry of one Metadata from the first entry in the
 * other with the same RelativePath; entries without a match on either side are left untouched.
 */
using System.Linq;

namespace DotNetBrowser.Internals.Binaries
{
    static class MetadataExtensions
    {
        /// <summary>
        /// Move information about resources in this metadata from another.
        /// </summary>
        public static void MergeFrom(this Metadata current, Metadata other)
        {
            foreach (var file in current.Files)
            {
                var newInfo = other.Files.FirstOrDefault(f => Equals(f.RelativePath, file.RelativePath));
                if (newInfo != null)
                {
                    file.UnixAttributes = newInfo.UnixAttributes;
                    file.IsSymlink = newInfo.IsSymlink;
                }
            }
        }
    }
}
