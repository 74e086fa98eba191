/*
 * Tests the packing tool in the assembly that defines Metadata by calling its entry point directly
 * with command-line arguments. Given a folder and an archive path, it packs the folder into the
 * archive plus an XML manifest named after it beside the archive. Given a DLL holding those two as
 * Binaries.* resources and a target folder, it unpacks them. Each test works in its own temporary
 * root holding src/bin (a shell script and a 3000-byte sub/data.bin) and out, and the root is
 * deleted afterwards. Other tests call MetadataSerializer, DecompressionAlgorithm and Metadata
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml;
using DotNetBrowser.Internals.Binaries;
using DotNetBrowser.Internals.Binaries.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GZipCompress.Tests
{
    public class GZipCompressTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder and no files are
        /// shared.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "gzc-" + Guid.NewGuid().ToString("N"));

        public GZipCompressTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "src", "bin", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "out"));
            File.WriteAllText(Path.Combine(root, "src", "bin", "run.sh"), "#!/bin/sh\necho hi\n");
            // The file holds 3000 bytes of i × 7 cut to a byte, so the pattern wraps every 256
            // values. 3000 is the Length that the manifest tests expect.
            File.WriteAllBytes(Path.Combine(root, "src", "bin", "sub", "data.bin"), Enumerable.Range(0, 3000).Select(i => (byte) (i * 7)).ToArray());
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs the tool in-process and captures what it writes. The entry point must return an int
        /// exit code. The real console writers are restored in finally, even when the entry point
        /// throws, so later tests write to the real console again.
        /// </summary>
        private static (int code, string output, string error) RunMain(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                var code = (int) typeof(Metadata).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        private static string BuildResourceDll(string directory, params string[] resourceFiles)
        {
            var name = new AssemblyName("Res" + Guid.NewGuid().ToString("N"));
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, directory);
            ModuleBuilder module = assembly.DefineDynamicModule(name.Name, name.Name + ".dll");
            foreach (var file in resourceFiles)
            {
                module.DefineManifestResource("Binaries." + Path.GetFileName(file), new MemoryStream(File.ReadAllBytes(file)), ResourceAttributes.Public);
            }
            assembly.Save(name.Name + ".dll");
            return Path.Combine(directory, name.Name + ".dll");
        }

        /// <summary>
        /// Packs src/bin with no version or build and requires exit code 0. The manifest lands
        /// beside the archive as out/bin.xml.
        /// </summary>
        private string Pack()
        {
            var archive = Path.Combine(root, "out", "bin.gz");
            Assert.Equal(0, RunMain(Path.Combine(root, "src", "bin"), archive).code);
            return archive;
        }

        private static Metadata ReadManifest(string path)
        {
            using (var stream = File.OpenRead(path))
                return MetadataSerializer.Deserialize(stream);
        }

        [Fact]
        public void PackWritesArchiveAndManifestWithVersionAndExtraInfo()
        {
            // Extra metadata in src/bin.7z.xml, beside the source folder, is merged into the
            // manifest. run.sh gets UnixAttributes 493 (octal 755), and data.bin keeps 0.
            var extra = new Metadata { Files = { new ChromiumFile { RelativePath = "run.sh", UnixAttributes = 493 } } };
            using (var file = File.Create(Path.Combine(root, "src", "bin.7z.xml")))
                MetadataSerializer.Serialize(extra).CopyTo(file);

            var archive = Path.Combine(root, "out", "bin.gz");
            // The third and fourth arguments become the manifest's Version and Build.
            var result = RunMain(Path.Combine(root, "src", "bin"), archive, "1.2.3", "77");

            Assert.Equal(0, result.code);
            Assert.Contains("7zip metadata found", result.output);
            Assert.True(new FileInfo(archive).Length > 0);
            Metadata manifest = ReadManifest(Path.Combine(root, "out", "bin.xml"));
            Assert.Equal("1.2.3", manifest.Version);
            Assert.Equal("77", manifest.Build);
            // Paths are relative to the packed folder and use forward slashes. data.bin is listed
            // with its length of 3000 bytes and a 64-character hash.
            Assert.Equal(new[] { "run.sh", "sub/data.bin" }, manifest.Files.Select(f => f.RelativePath));
            Assert.Equal(493, manifest.Files[0].UnixAttributes);
            Assert.Equal(0, manifest.Files[1].UnixAttributes);
            Assert.Equal(3000UL, manifest.Files[1].Length);
            Assert.Equal(64, manifest.Files[1].Hash.Length);
        }

        [Fact]
        public void UnpackFromDllResourcesRestoresFilesAndReportsPermissions()
        {
            // Hand-written XML also works as extra metadata; here it marks run.sh with 493.
            File.WriteAllText(Path.Combine(root, "src", "bin.7z.xml"),
                "<Metadata><Files><ChromiumFile><IsSymlink>false</IsSymlink><UnixAttributes>493</UnixAttributes><RelativePath>run.sh</RelativePath></ChromiumFile></Files></Metadata>");
            var archive = Pack();
            // The DLL carries the manifest and the archive as Binaries.bin.xml and
            // Binaries.bin.gz.
            var dll = BuildResourceDll(root, Path.Combine(root, "out", "bin.xml"), archive);
            var target = Path.Combine(root, "unpacked");

            var result = RunMain(dll, target);

            Assert.Equal(0, result.code);
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "src", "bin", "run.sh")), File.ReadAllBytes(Path.Combine(target, "run.sh")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "src", "bin", "sub", "data.bin")), File.ReadAllBytes(Path.Combine(target, "sub", "data.bin")));
            // The stored 493 is reported as 755, its octal form.
            Assert.Contains("Update permissions to 755 for", result.output);
        }

        [Fact]
        public void MistakesExitWithOne()
        {
            // A single argument is too few, so the usage text is printed and the exit code is 1.
            var tooFew = RunMain("only-one");
            Assert.Equal(1, tooFew.code);
            Assert.Contains("Usage:", tooFew.output);

            var missing = RunMain(Path.Combine(root, "nothing-here"), Path.Combine(root, "out"));
            Assert.Equal(1, missing.code);
            Assert.Contains("does not denote an existing folder or DLL", missing.error);

            var archive = Pack();
            var manifestPath = Path.Combine(root, "out", "bin.xml");
            // The recorded length of data.bin becomes 2999, so unpacking finds 3000 bytes against
            // the manifest and fails with exit code 1.
            File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("<Length>3000</Length>", "<Length>2999</Length>"));
            var dll = BuildResourceDll(root, manifestPath, archive);
            var corrupt = RunMain(dll, Path.Combine(root, "unpacked"));
            Assert.Equal(1, corrupt.code);
            Assert.Contains("Expected file size was 2999, actual file size is 3000", corrupt.error);
        }

        [Fact]
        public void SerializerRoundTripsAndRefusesUnknownElements()
        {
            var metadata = new Metadata { Build = "b1", Version = "v1" };
            metadata.Files.Add(new ChromiumFile { RelativePath = "a/b", Hash = "AB", Length = 12, UnixAttributes = 420 });
            metadata.Files.Add(new ChromiumFile { RelativePath = "link", IsSymlink = true, SymlinkPath = "a/b" });

            // Deserialize reads the stream that Serialize returns directly.
            Metadata back = MetadataSerializer.Deserialize(MetadataSerializer.Serialize(metadata));

            Assert.Equal("b1", back.Build);
            Assert.Equal("v1", back.Version);
            Assert.Equal(2, back.Files.Count);
            Assert.Equal(("a/b", "AB", 12UL, 420, false, (string) null),
                (back.Files[0].RelativePath, back.Files[0].Hash, back.Files[0].Length, back.Files[0].UnixAttributes, back.Files[0].IsSymlink, back.Files[0].SymlinkPath));
            // A symlink entry keeps its target in SymlinkPath and carries no hash.
            Assert.Equal((true, "a/b", (string) null), (back.Files[1].IsSymlink, back.Files[1].SymlinkPath, back.Files[1].Hash));

            // Unknown elements, whether at the top level or inside a ChromiumFile, make
            // Deserialize throw XmlException instead of being skipped.
            var unknown = new MemoryStream(Encoding.UTF8.GetBytes("<Metadata><Build>1</Build><Other>x</Other></Metadata>"));
            Assert.Throws<XmlException>(() => MetadataSerializer.Deserialize(unknown));
            var unknownInFile = new MemoryStream(Encoding.UTF8.GetBytes("<Metadata><Files><ChromiumFile><Size>1</Size></ChromiumFile></Files></Metadata>"));
            Assert.Throws<XmlException>(() => MetadataSerializer.Deserialize(unknownInFile));
        }

        [Fact]
        public void DecompressionRefusesPathOutsideOutputFolder()
        {
            // A path that climbs out with ../ is refused with BadImageFormatException. An empty
            // stream is enough because only the refusal is under test, and no file appears outside
            // the out folder.
            var metadata = new Metadata { Files = { new ChromiumFile { RelativePath = "../evil.txt", Length = 1 } } };
            var error = Assert.Throws<BadImageFormatException>(() =>
                DecompressionAlgorithm.DecompressToDirectory(new MemoryStream(), Path.Combine(root, "out"), metadata));
            Assert.Contains("lies outside the output directory", error.Message);
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }

        [Fact]
        public void MetadataCompatibilityReadingAndMerging()
        {
            // Compatibility requires both Build values to be set and equal. Two empty Metadata, or
            // a null other, are incompatible.
            Assert.True(new Metadata { Build = "5" }.IsCompatible(new Metadata { Build = "5" }));
            Assert.False(new Metadata { Build = "5" }.IsCompatible(new Metadata { Build = "6" }));
            Assert.False(new Metadata().IsCompatible(new Metadata()));
            Assert.False(new Metadata { Build = "5" }.IsCompatible(null));

            Pack();
            var dll = BuildResourceDll(root, Path.Combine(root, "out", "bin.xml"));
            // The built DLL is loaded so ReadFrom can find the manifest resource by file name. An
            // absent name gives null, and a blank one throws ArgumentException.
            Assembly assembly = Assembly.LoadFrom(dll);
            Assert.Equal(2, Metadata.ReadFrom(assembly, "bin.xml").Files.Count);
            Assert.Null(Metadata.ReadFrom(assembly, "other.xml"));
            Assert.Throws<ArgumentException>(() => Metadata.ReadFrom(assembly, " "));

            var current = new Metadata { Files = { new ChromiumFile { RelativePath = "a" }, new ChromiumFile { RelativePath = "b", UnixAttributes = 1 } } };
            var other = new Metadata { Files = { new ChromiumFile { RelativePath = "a", UnixAttributes = 493, IsSymlink = true, Hash = "X" }, new ChromiumFile { RelativePath = "c", UnixAttributes = 7 } } };
            // MergeFrom copies UnixAttributes and IsSymlink from the other's entry with the same
            // RelativePath but leaves Hash alone, so a keeps null. Unmatched b stays as it was,
            // and the other's new c is not added, so the count stays 2.
            current.MergeFrom(other);
            Assert.Equal((493, true, (string) null), (current.Files[0].UnixAttributes, current.Files[0].IsSymlink, current.Files[0].Hash));
            Assert.Equal((1, false), (current.Files[1].UnixAttributes, current.Files[1].IsSymlink));
            Assert.Equal(2, current.Files.Count);
        }
    }
}
