/*
 * A command-line tool that either packs a folder into a gzip file plus a metadata XML, or unpacks
 * a DLL that embeds both as resources into a folder. The direction depends on whether the first
 * argument is an existing folder or an existing file. Packing reads optional symlink details from
 * a nearby '.7z.xml' file and stamps version and build onto the result. Unpacking hands the
 * embedded XML and gzip resources to the decompressor. The exit code is 0 on success and 1 on bad
 * arguments or any exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DotNetBrowser.Internals.Binaries;
using DotNetBrowser.Internals.Binaries.Compression;

namespace GZipCompress
{
    internal class Program
    {
        private const string Usage =
            "Usage: GZipCompress.exe <in_dir compressed_file> | <compressed_file out_dir>";

        private const string IncorrectArguments =
            "The first argument does not denote an existing folder or DLL. Please check the correctness of the arguments";

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            var packing = false;
            try
            {
                string directory;
                string compressedFilePath;
                // An existing folder as the first argument means pack. An existing file means
                // unpack, with the argument roles swapped.
                if (Directory.Exists(args[0]))
                {
                    directory = args[0];
                    compressedFilePath = args[1];
                    packing = true;
                }
                else if (File.Exists(args[0]))
                {
                    compressedFilePath = args[0];
                    directory = args[1];
                }
                else
                {
                    Console.Error.WriteLine(IncorrectArguments);
                    return 1;
                }

                // Version and Build default to this tool's assembly version. With four or more
                // arguments they come from args[2] and args[3]; a lone third argument is ignored.
                var version = typeof(Program).Assembly.GetName().Version.ToString();
                var build = version;
                if (args.Length >= 4)
                {
                    version = args[2];
                    build = args[3];
                }
                if (packing)
                {
                    var metadataPath = Path.ChangeExtension(compressedFilePath, ".xml");
                    Console.WriteLine("Metadata file: " + metadataPath);
                    // Example: input 'C:\build\bin' and output 'C:\out\chromium.gz' give metadata
                    // 'C:\out\chromium.xml' and extra info 'C:\build\chromium.7z.xml', read from
                    // the input folder's parent. A trailing separator on the input makes
                    // GetDirectoryName return the folder itself instead.
                    var additionalDataFilePath = Path.Combine(Path.GetDirectoryName(directory),
                        Path.GetFileNameWithoutExtension(metadataPath));
                    additionalDataFilePath = Path.ChangeExtension(additionalDataFilePath, ".7z.xml");
                    Console.WriteLine("Additional info: " + additionalDataFilePath);
                    Metadata additionalMetadata = null;
                    if (File.Exists(additionalDataFilePath))
                    {
                        Console.WriteLine("7zip metadata found. Fetching additional info...");
                        using (Stream str = File.OpenRead(additionalDataFilePath))
                            additionalMetadata = MetadataSerializer.Deserialize(str);
                        Console.WriteLine("Done.");
                    }
                    Metadata metadata =
                        CompressionAlgorithm.CompressDirectory(directory,
                            compressedFilePath, (string fileName) =>
                            {
                                Console.WriteLine("Compressing {0}...", fileName);
                            }, additionalMetadata);
                    // CompressDirectory leaves Version and Build unset, so they are stamped here
                    // before the XML is written.
                    metadata.Version = version;
                    metadata.Build = build;
                    using (var outputFile = File.Open(metadataPath, FileMode.Create, FileAccess.Write))
                        MetadataSerializer.Serialize(metadata).CopyTo(outputFile);
                }
                else
                {
                    // The file is loaded as an assembly. The first resource ending in '.xml'
                    // supplies the metadata and the first ending in '.gz' supplies the data; any
                    // further matches are ignored.
                    var assembly = Assembly.UnsafeLoadFrom(compressedFilePath);
                    string metadataXml = assembly.GetManifestResourceNames().FirstOrDefault(str => str.EndsWith(".xml"));
                    Console.WriteLine("Metadata file: " + metadataXml);
                    Metadata metadata;
                    using (Stream metadataStream = assembly.GetManifestResourceStream(metadataXml))
                        metadata = MetadataSerializer.Deserialize(metadataStream);
                    string gzipFileName = assembly.GetManifestResourceNames().FirstOrDefault(str => str.EndsWith(".gz"));
                    using (Stream inputFile = assembly.GetManifestResourceStream(gzipFileName))
                        DecompressionAlgorithm.DecompressToDirectory(inputFile, directory, metadata);
                }
                return 0;
            }
            catch (Exception e)
            {
                // Exception.ToString includes the stack trace, so the full failure goes to
                // standard error.
                Console.Error.WriteLine(e);
                return 1;
            }
        }
    }
}
