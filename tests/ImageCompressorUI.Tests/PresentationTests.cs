/*
 * Builds minimal .pptx packages as zip archives from a dictionary of part names to bytes, then
 * checks how the window and PresentationDocumentService handle them. Parts assembles the package,
 * Rels and Xml produce the bytes of relationship and XML parts, Write zips the dictionary, and
 * Read pulls one entry back out. Tests compare output parts against the dictionary, so any part
 * left untouched must stay byte-identical.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace ImageCompressorUI.Tests
{
    public class PresentationTests
    {
        /// <summary>
        /// Prefix for relationship type URIs; callers append officeDocument, slide, image or
        /// slideLayout.
        /// </summary>
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
        /// <summary>
        /// Content-types template whose {0} slot string.Format fills with extra Default entries,
        /// empty for the plain package.
        /// </summary>
        private const string Types = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>{0}</Types>";

        /// <summary>
        /// A one-slide package showing an opaque PNG, a transparent PNG, a JPEG and a PNG that
        /// holds only its end chunk and cannot be decoded; the layout shows the opaque PNG too.
        /// </summary>
        private static Dictionary<string, byte[]> Parts(string directory)
        {
            // image1.png is referenced by both the slide and the layout, so renaming it must
            // update two relationship parts.
            var parts = new Dictionary<string, byte[]>
            {
                ["[Content_Types].xml"] = Xml(string.Format(Types, "")),
                ["_rels/.rels"] = Rels(Rel + "officeDocument", "ppt/presentation.xml"),
                ["ppt/presentation.xml"] = Xml("<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"/>"),
                ["ppt/_rels/presentation.xml.rels"] = Rels(Rel + "slide", "slides/slide1.xml"),
                ["ppt/slides/slide1.xml"] = Xml("<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"/>"),
                ["ppt/slides/_rels/slide1.xml.rels"] = Rels(Rel + "image", "../media/image1.png", Rel + "image", "../media/image2.png", Rel + "image", "../media/image3.jpeg", Rel + "image", "../media/image4.png", Rel + "slideLayout", "../slideLayouts/slideLayout1.xml"),
                ["ppt/slideLayouts/slideLayout1.xml"] = Xml("<p:sldLayout xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"/>"),
                ["ppt/slideLayouts/_rels/slideLayout1.xml.rels"] = Rels(Rel + "image", "../media/image1.png"),
                ["ppt/media/image1.png"] = File.ReadAllBytes(TestImages.Photo(directory, "image1.png")),
                ["ppt/media/image2.png"] = File.ReadAllBytes(TestImages.Transparent(directory, "image2.png")),
                ["ppt/media/image3.jpeg"] = File.ReadAllBytes(TestImages.Photo(directory, "image3.jpeg")),
                ["ppt/media/image4.png"] = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 0, 73, 69, 78, 68, 174, 66, 96, 130 }
            };
            return parts;
        }

        private static byte[] Xml(string text)
        {
            // Every part gets the same UTF-8 XML declaration prepended; GetBytes emits no byte
            // order mark.
            return System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + text);
        }

        private static byte[] Rels(params string[] typesAndTargets)
        {
            var root = new XElement(XName.Get("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships"));
            // Arguments come as type-target pairs, and ids are numbered per pair, so five pairs
            // give rId1 to rId5.
            for (int i = 0; i < typesAndTargets.Length; i += 2)
                root.Add(new XElement(root.Name.Namespace + "Relationship", new XAttribute("Id", "rId" + (i / 2 + 1)), new XAttribute("Type", typesAndTargets[i]), new XAttribute("Target", typesAndTargets[i + 1])));
            // DisableFormatting keeps the element on one line with no added whitespace.
            return Xml(root.ToString(SaveOptions.DisableFormatting));
        }

        private static string Write(string path, Dictionary<string, byte[]> parts)
        {
            // Entries are written in dictionary order, and disposing the archive finishes the zip
            // before the path is returned.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var part in parts)
                    using (Stream stream = zip.CreateEntry(part.Key).Open()) stream.Write(part.Value, 0, part.Value.Length);
            return path;
        }

        private static byte[] Read(ZipArchive zip, string name)
        {
            // GetEntry gives null for an absent part, so the tests call Read only for parts
            // expected to exist.
            using (Stream stream = zip.GetEntry(name).Open())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        [Fact]
        public void SmartModeReencodesEmbeddedImagesAndKeepsThePackageValid()
        {
            string directory = Window.TempDirectory();
            Dictionary<string, byte[]> parts = Parts(directory);
            string deck = Write(Path.Combine(directory, "deck.pptx"), parts);
            using (Window window = Window.Ready())
            {
                window.Add(deck);
                window.Execute();
                // The row completes with a notice rather than as a plain success.
                Assert.Equal("完成 · 有提示", window.Cell(0, 4));
                Assert.StartsWith("演示文稿完成：重新编码 ", window.Status);
                string extracted = Window.TempDirectory();
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(directory, "deck_compressed.pptx")))
                {
                    // The opaque PNG is re-encoded to JPEG under a new part name with an _imagezip
                    // suffix, so the old entry must be gone.
                    Assert.Null(zip.GetEntry("ppt/media/image1.png"));
                    File.WriteAllBytes(Path.Combine(extracted, "image1.jpg"), Read(zip, "ppt/media/image1_imagezip.jpg"));
                    File.WriteAllBytes(Path.Combine(extracted, "image2.png"), Read(zip, "ppt/media/image2.png"));
                    // The .jpg part needs an Override entry because the template declares Defaults
                    // only for png and jpeg, not jpg.
                    Assert.Contains("PartName=\"/ppt/media/image1_imagezip.jpg\"", System.Text.Encoding.UTF8.GetString(Read(zip, "[Content_Types].xml")));
                    foreach (string rels in new[] { "ppt/slides/_rels/slide1.xml.rels", "ppt/slideLayouts/_rels/slideLayout1.xml.rels" })
                        Assert.Contains("Target=\"../media/image1_imagezip.jpg\"", System.Text.Encoding.UTF8.GetString(Read(zip, rels)));
                    // Parts without image references and the undecodable PNG stay byte-identical.
                    foreach (string unchanged in new[] { "ppt/presentation.xml", "ppt/slides/slide1.xml", "_rels/.rels", "ppt/media/image4.png" })
                        Assert.Equal(parts[unchanged], Read(zip, unchanged));
                }
                // The extracted JPEG keeps the original pixel size, and the transparent PNG keeps
                // its alpha.
                Assert.Equal(TestImages.PixelSize(Path.Combine(directory, "image1.png")), TestImages.PixelSize(Path.Combine(extracted, "image1.jpg")));
                Assert.True(ImageClassifier.Analyze(Path.Combine(extracted, "image2.png")).HasAlpha);

                // A second run onto the same output fails and leaves no work folder behind.
                window.Click("executeButton");
                window.Add(deck);
                window.Execute();
                Assert.Equal("失败", window.Cell(0, 4));
                // Only the source and the first output remain, and no work folder is left in the
                // directory.
                Assert.Equal(new[] { "deck.pptx", "deck_compressed.pptx" }, Directory.GetFileSystemEntries(directory, "deck*").Select(Path.GetFileName).OrderBy(n => n));
                Assert.Empty(Directory.GetDirectories(directory));
            }
        }

        [Fact]
        public void StrictModeCopiesThePresentationByteForByte()
        {
            string directory = Window.TempDirectory();
            string deck = Write(Path.Combine(directory, "deck.pptx"), Parts(directory));
            // No component is prepared here, yet strict mode still produces a byte-identical copy.
            using (var window = new Window(Window.TempDirectory(), Window.TempDirectory(), () => DialogResult.Cancel))
            {
                window.Click("strictButton");
                window.Add(deck);
                window.Execute();
                Assert.Equal(File.ReadAllBytes(deck), File.ReadAllBytes(Path.Combine(directory, "deck_compressed.pptx")));
            }
        }

        /// <summary>
        /// Each case damages the package in one way: dropping a referenced image part, adding a
        /// signature part, or adding a macro part. The error message must name that reason.
        /// </summary>
        [Theory]
        [InlineData("ppt/media/image3.jpeg", null, "缺失的内部引用")]
        [InlineData("_xmlsignatures/sig1.xml", "<x/>", "数字签名")]
        [InlineData("ppt/vbaProject.bin", "macro", "宏")]
        public void BrokenSignedOrMacroPackagesAreRefused(string part, string content, string reason)
        {
            string directory = Window.TempDirectory();
            Dictionary<string, byte[]> parts = Parts(directory);
            if (content == null) parts.Remove(part);
            else parts[part] = Xml(content);
            // The macro case also declares a content type for .bin, so the added part is
            // registered in the package.
            if (part.EndsWith(".bin")) parts["[Content_Types].xml"] = Xml(string.Format(Types, "<Default Extension=\"bin\" ContentType=\"application/vnd.ms-office.vbaProject\"/>"));
            string deck = Write(Path.Combine(directory, "deck.pptx"), parts);
            string ffmpeg = Path.Combine(Window.ProgramDirectoryWithFfmpeg(), "ffmpeg.exe");
            // The call goes straight to the service, with null for the folder and the last
            // argument, and must throw InvalidDataException rather than write output.
            var error = Assert.Throws<InvalidDataException>(() => PresentationDocumentService.Execute(deck, null, ffmpeg, ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.PngLossless, null));
            Assert.Contains(reason, error.Message);
            // A refused package leaves no work folder in the source directory.
            Assert.Empty(Directory.GetDirectories(directory));
        }
    }
}
