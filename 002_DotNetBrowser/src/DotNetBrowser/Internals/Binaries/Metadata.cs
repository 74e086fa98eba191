/*
 * Models a package description: a build string, a version string and an ordered list of file
 * entries, convertible to and from XML. Deserialize walks the document with an XmlReader and steps
 * into the Metadata and Files wrappers. It reads Build and Version, discards IsCodecEnabled, and
 * hands each ChromiumFile to ReadChromiumFile. Any other element stops with XmlException.
 * Serialize writes the same shape into a new MemoryStream, and ReadFrom finds the XML as an
 * embedded resource of an assembly and feeds it to Deserialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace DotNetBrowser.Internals.Binaries
{
    internal class Metadata
    {
        public string Build { get; set; }
        public string Version { get; set; }
        public List<ChromiumFile> Files { get; set; } = new List<ChromiumFile>();

        /// <summary>
        /// Only Build is compared, using an ordinal, case-sensitive match, and Version is ignored.
        /// A null Build on either side, or a null otherMetadata, gives false.
        /// </summary>
        public bool IsCompatible(Metadata otherMetadata)
        {
            return Build?.Equals(otherMetadata?.Build) ?? false;
        }

        public static Metadata ReadFrom(Assembly assembly, string metadataXml)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            if (string.IsNullOrWhiteSpace(metadataXml))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(metadataXml));
            }
            // The first resource whose name ends with metadataXml is used, so a short suffix such
            // as '.xml' picks whichever match is listed first. EndsWith here uses the current
            // culture's comparison.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(metadataXml));
            if (resourceName != null)
            {
                using (Stream metadataStream = assembly.GetManifestResourceStream(resourceName))
                    return MetadataSerializer.Deserialize(metadataStream);
            }
            // A missing resource yields null rather than an exception, so callers must check the
            // result.
            return null;
        }
    }

    /// <summary>
    /// One package entry. Length is the byte count of its stream record, or zero for folder links.
    /// Hash is set by the compressor only for non-symlink files. A zero UnixAttributes means no
    /// mode is applied on extraction.
    /// </summary>
    internal class ChromiumFile
    {
        public string Hash { get; set; }
        public bool IsSymlink { get; set; }
        public ulong Length { get; set; }
        public string RelativePath { get; set; }
        public string SymlinkPath { get; set; }
        public int UnixAttributes { get; set; }
    }

    internal static class MetadataSerializer
    {
        private const string IsCodecEnabledTag = "IsCodecEnabled";

        public static Metadata Deserialize(Stream stream)
        {
            var result = new Metadata();
            var xmlReaderSettings = new XmlReaderSettings();
            xmlReaderSettings.IgnoreComments = true;
            xmlReaderSettings.IgnoreWhitespace = true;
            using (XmlReader xmlReader = XmlReader.Create(stream, xmlReaderSettings))
            {
                // MoveToContent skips the XML declaration and lands on the root element, so the
                // loop starts on Metadata.
                xmlReader.MoveToContent();
                while (!xmlReader.EOF)
                {
                    // Each case must move the reader forward. Wrapper elements step inside with
                    // Read, value elements consume start tag, text and end tag through
                    // ReadElementContent, and file entries are consumed by ReadChromiumFile.
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        switch (xmlReader.Name)
                        {
                            case "Metadata":
                            case "Files":
                                xmlReader.Read();
                                break;
                            case IsCodecEnabledTag:
                                // The value is still parsed, so it must be a valid xsd boolean,
                                // but it is not kept.
                                xmlReader.ReadElementContentAsBoolean();
                                break;
                            case "Build":
                                result.Build = xmlReader.ReadElementContentAsString();
                                break;
                            case "Version":
                                result.Version = xmlReader.ReadElementContentAsString();
                                break;
                            case "ChromiumFile":
                                ChromiumFile file = ReadChromiumFile(xmlReader);
                                result.Files.Add(file);
                                break;
                            default:
                                throw new XmlException("Unexpected element: " + xmlReader.Name);
                        }
                    }
                    // The wrappers' closing tags are stepped over; after the last one the reader
                    // reaches EOF and the loop ends.
                    if (xmlReader.NodeType == XmlNodeType.EndElement)
                    {
                        if (xmlReader.Name == "Files" || xmlReader.Name == "Metadata")
                        {
                            xmlReader.Read();
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Expects the reader on a ChromiumFile start tag and leaves it just past the matching end
        /// tag; the start tag is stepped over by the 'ChromiumFile' case on the first pass.
        /// Children may come in any order, and missing ones keep their defaults (false, 0, null).
        /// </summary>
        private static ChromiumFile ReadChromiumFile(XmlReader reader)
        {
            var result = new ChromiumFile();
            // A self-closing <ChromiumFile/> has no end tag to wait for, so an entry with all
            // defaults is returned at once.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return result;
            }
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ChromiumFile")
                {
                    reader.Read();
                    break;
                }
                // Text and other non-element nodes between children are skipped.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                }
                else
                {
                    switch (reader.Name)
                    {
                        case "IsSymlink":
                            result.IsSymlink = reader.ReadElementContentAsBoolean();
                            break;
                        case "UnixAttributes":
                            result.UnixAttributes = reader.ReadElementContentAsInt();
                            break;
                        case "Hash":
                            result.Hash = reader.ReadElementContentAsString();
                            break;
                        case "Length":
                            result.Length = (ulong) reader.ReadElementContentAsLong();
                            break;
                        case "RelativePath":
                            result.RelativePath = reader.ReadElementContentAsString();
                            break;
                        case "SymlinkPath":
                            result.SymlinkPath = reader.ReadElementContentAsString();
                            break;
                        case "ChromiumFile":
                            reader.Read();
                            break;
                        default:
                            throw new XmlException("Unexpected element in ChromiumFile: " + reader.Name);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a new MemoryStream at position 0 that the caller owns; CloseOutput=false keeps
        /// it open when the writer is disposed. An empty Hash or SymlinkPath is omitted, while a
        /// null Build, Version or RelativePath is written as an empty element.
        /// </summary>
        public static Stream Serialize(Metadata metadata)
        {
            var stream = new MemoryStream();
            XmlWriter xmlWriter = XmlWriter.Create(stream,
                new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = System.Text.Encoding.UTF8,
                    OmitXmlDeclaration = false,
                    CloseOutput = false
                });
            using (xmlWriter)
            {
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("Metadata");
                xmlWriter.WriteElementString("Build", metadata.Build ?? string.Empty);
                xmlWriter.WriteElementString("Version", metadata.Version ?? string.Empty);
                xmlWriter.WriteStartElement("Files");
                foreach (ChromiumFile chromiumFile in metadata.Files)
                {
                    xmlWriter.WriteStartElement("ChromiumFile");
                    // Lowercased because Boolean.ToString gives 'True' or 'False', while
                    // ReadElementContentAsBoolean in Deserialize expects the xsd forms 'true' and
                    // 'false'.
                    xmlWriter.WriteElementString("IsSymlink", chromiumFile.IsSymlink.ToString().ToLowerInvariant());
                    xmlWriter.WriteElementString("UnixAttributes", chromiumFile.UnixAttributes.ToString());
                    if (!string.IsNullOrEmpty(chromiumFile.Hash))
                    {
                        xmlWriter.WriteElementString("Hash", chromiumFile.Hash);
                    }
                    xmlWriter.WriteElementString("Length", chromiumFile.Length.ToString());
                    xmlWriter.WriteElementString("RelativePath", chromiumFile.RelativePath ?? string.Empty);
                    if (!string.IsNullOrEmpty(chromiumFile.SymlinkPath))
                    {
                        xmlWriter.WriteElementString("SymlinkPath", chromiumFile.SymlinkPath);
                    }
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
            }
            // Rewinding lets the caller read from the start, as Program does with CopyTo.
            stream.Seek(0L, SeekOrigin.Begin);
            return stream;
        }
    }
}
