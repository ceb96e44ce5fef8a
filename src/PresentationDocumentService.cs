/*
 * Shrinks the embedded raster images of a PPTX package while leaving every other part
 * byte-for-byte unchanged. A strict-lossless run only copies the file. Otherwise the archive is
 * indexed, rejected if it is signed, holds macros, has risky paths or has dangling references, and
 * each image target is extracted to a scratch folder, re-encoded through FFmpeg and checked.
 * Relationship targets and content-type overrides are then rewritten for any renamed image, and a
 * new archive is written and re-read to confirm that nothing else changed. Only a package that
 * passes these checks is moved to the output path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ImageCompressorUI
{
    /// <summary>
    /// Stateless; every call works on its own scratch folder, so concurrent runs share nothing but
    /// the output directory.
    /// </summary>
    internal static class PresentationDocumentService
    {
        private static readonly XNamespace ContentNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        /// <summary>
        /// Per-part and whole-package ceilings checked by Index against each entry's uncompressed
        /// Length: 256 MiB for one part and 2 GiB in total.
        /// </summary>
        private const long MaxPartBytes = 256L * 1024L * 1024L;
        private const long MaxPackageBytes = 2L * 1024L * 1024L * 1024L;

        /// <summary>
        /// Only the extension is checked, case-insensitively, so "Deck.PPTX" passes; the file's
        /// content is not read here.
        /// </summary>
        public static bool IsPresentation(string path)
        {
            string ext = Path.GetExtension(path);
            return string.Equals(ext, ".pptx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a result whose OutputPath, byte counts, image counters and Warnings describe the
        /// run; invalid input, a missing FFmpeg or a failed check throws, and in those cases no
        /// file is moved to the output path.
        /// </summary>
        public static PresentationDocumentResult Execute(string input, string outputDirectory, string ffmpeg, ProcessingMode mode, QualityChoice quality, AlphaOutputPolicy alpha, Action<string> progress)
        {
            // The path is made absolute first, so the extension checks and BuildOutputPath all see
            // the same resolved path.
            input = Path.GetFullPath(input);
            // The legacy binary format is rejected before the generic check so the user gets a
            // specific message.
            if (string.Equals(Path.GetExtension(input), ".ppt", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("不支持旧版 PPT；请使用 PPTX 文件。软件不需要 PowerPoint 或 WPS。");
            if (!IsPresentation(input) || !File.Exists(input)) throw new InvalidDataException("请选择可读取的 PPTX 文件。");
            string output = ImagePathService.BuildOutputPath(input, outputDirectory, ".pptx");
            
            string outputDir = Path.GetDirectoryName(output);
            Directory.CreateDirectory(outputDir);
            
            var result = new PresentationDocumentResult { OutputPath = output, InputBytes = new FileInfo(input).Length };
            // In strict mode nothing is decoded or re-zipped, so FFmpeg is not required on this
            // path.
            if (mode == ProcessingMode.StrictLossless)
            {
                // overwrite is false, so an existing file at the output path makes the copy throw
                // rather than replace it.
                File.Copy(input, output, false);
                result.OutputBytes = result.InputBytes;
                result.Warnings.Add("严格无损：文档原样复制，不重新编码图片。");
                return result;
            }
            // FFmpeg is checked only after the strict branch, because only smart mode encodes
            // images.
            if (string.IsNullOrWhiteSpace(ffmpeg) || !File.Exists(ffmpeg)) throw new FileNotFoundException("智能模式需要 FFmpeg。");
            // The scratch folder sits inside the output directory under a random GUID name, so two
            // runs never collide and the staged package is written beside its destination.
            string work = Path.Combine(outputDir, ".imagezip-ppt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string stagedRaw = Path.Combine(work, "result.pptx");
                // The package is built under the scratch folder and moved into place only after
                // CompressPackage returns, which happens only if its final verification passed.
                CompressPackage(input, stagedRaw, work, ffmpeg, quality, alpha, result, progress);
                result.OutputBytes = new FileInfo(stagedRaw).Length;
                // File.Move does not overwrite, so an existing output file throws here and the
                // staged package is deleted with the scratch folder.
                File.Move(stagedRaw, output);
                return result;
            }
            finally
            {
                // Cleanup runs on success and on failure; a delete that fails for IO or permission
                // reasons becomes a warning instead of hiding the original outcome.
                try
                {
                    Directory.Delete(work, true);
                }
                catch (IOException)
                {
                    result.Warnings.Add("临时目录清理失败：" + work);
                }
                catch (UnauthorizedAccessException)
                {
                    result.Warnings.Add("临时目录清理失败：" + work);
                }
            }
        }

        /// <summary>
        /// Reads source, writes a new archive to destination and records counts and warnings in
        /// result; any rejection or failed check throws, leaving destination as a discardable file
        /// in the scratch folder.
        /// </summary>
        private static void CompressPackage(string source, string destination, string work, string ffmpeg, QualityChoice quality, AlphaOutputPolicy alpha, PresentationDocumentResult result, Action<string> progress)
        {
            using (FileStream input = File.OpenRead(source))
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                // Index has already applied the path, size and duplicate checks, so every later
                // lookup by part name can use these validated keys.
                Dictionary<string, ZipArchiveEntry> entries = Index(zip);
                // These three parts are the minimum that marks the archive as a presentation
                // package; anything else fails before any image is touched.
                if (!entries.ContainsKey("[Content_Types].xml") || !entries.ContainsKey("ppt/presentation.xml") || !entries.ContainsKey("_rels/.rels")) throw new InvalidDataException("不是有效的 PPTX 演示文稿。");
                // Signature parts are detected three ways: by folder here, by content type below
                // and by relationship type in ReadRelationships.
                if (entries.Keys.Any(n => n.StartsWith("_xmlsignatures/", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("此文档带数字签名，不能在保留签名的情况下压缩。");
                XDocument contentTypes = ReadXml(entries["[Content_Types].xml"]);
                if (contentTypes.Root == null || contentTypes.Root.Name != ContentNs + "Types") throw new InvalidDataException("无效的内容类型表。");
                    // Any content type mentioning digital signatures aborts as well, since
                    // rewriting parts would invalidate a signature.
                    if (contentTypes.Descendants().Attributes("ContentType").Any(a => a.Value.IndexOf("digital-signature", StringComparison.OrdinalIgnoreCase) >= 0)) throw new InvalidDataException("此文档带数字签名，不能在保留签名的情况下压缩。");
                if (contentTypes.Descendants().Attributes("ContentType").Any(a => a.Value.IndexOf("macroEnabled", StringComparison.OrdinalIgnoreCase) >= 0 || a.Value.IndexOf("vbaProject", StringComparison.OrdinalIgnoreCase) >= 0)) throw new InvalidDataException("暂不处理包含宏的演示文稿。");
                var documents = new Dictionary<string, XDocument>(StringComparer.Ordinal);
                // documents collects each parsed .rels XDocument by part name; the rewrite step
                // later edits elements inside these same objects and serializes only the ones it
                // changed.
                var rels = ReadRelationships(entries, documents);
                // Every internal target must already exist, so the later output check ("all
                // targets still exist") compares like with like.
                foreach (Relationship r in rels)
                {
                    if (!entries.ContainsKey(r.Target)) throw new InvalidDataException("文档存在缺失的内部引用：" + r.Target);
                }
                // Images that any slide, layout or master draws with a colour-change effect are
                // found before encoding so they can be skipped outright.
                HashSet<string> colorKeyImages = FindColorKeyImages(entries, rels);
                var imageMap = new Dictionary<string, string>(StringComparer.Ordinal);
                var replacementParts = new Dictionary<string, string>(StringComparer.Ordinal);
                // used starts with every existing part name and compares case-insensitively, so a
                // new name can never clash with an existing part that differs only in letter case.
                var used = new HashSet<string>(entries.Keys, StringComparer.OrdinalIgnoreCase);
                // An image shared by several relationships is encoded once; Distinct keeps the
                // first-seen order, so index numbering is stable within a run.
                List<string> images = rels.Where(r => r.IsImage).Select(r => r.Target).Distinct(StringComparer.Ordinal).ToList();
                int index = 0;
                foreach (string part in images)
                {
                    index++;
                    if (progress != null) progress("处理嵌入图片 " + index + "/" + images.Count);
                    string ext = Path.GetExtension(part).ToLowerInvariant();
                    // Only these raster extensions are attempted; vector, animated or unknown
                    // formats are counted as preserved with a warning.
                    if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".tif" && ext != ".tiff") { Preserve(result, part, "不支持的格式（动画/矢量等不转换）"); continue; }
                    if (colorKeyImages.Contains(part)) { Preserve(result, part, "使用透明色键效果，保留避免 JPG 破坏透明区域"); continue; }
                    // index gives each image a unique scratch file name, e.g. the third image
                    // becomes "input-3.png", so parts with equal file names in different folders
                    // do not collide.
                    string inputPath = Path.Combine(work, "input-" + index + ext);
                    using (var entryStream = entries[part].Open())
                    using (var file = File.Create(inputPath))
                        entryStream.CopyTo(file);
                    try
                    {
                        // The APNG test runs before System.Drawing loads the file, because a
                        // decoder reading only the first frame would silently drop the animation.
                        if (ext == ".png" && IsAnimatedPng(inputPath)) { Preserve(result, part, "APNG 动画不展开"); continue; }
                        int width;
                        int height;
                        using (System.Drawing.Image img = System.Drawing.Image.FromFile(inputPath))
                        {
                            width = img.Width;
                            height = img.Height;
                            // The product is computed in long so that a large width times height
                            // cannot overflow int before the 80,000,000-pixel limit is compared.
                            if ((long)width * height > 80000000L) { Preserve(result, part, "图片超过 8000 万像素安全限制"); continue; }
                            // A multi-frame image (e.g. a multi-page TIFF) is kept, since one
                            // encoded output could hold only one frame.
                            if (img.FrameDimensionsList.Any(id => img.GetFrameCount(new System.Drawing.Imaging.FrameDimension(id)) > 1)) { Preserve(result, part, "多帧图片不展开"); continue; }
                            // The property tag that the warning calls EXIF orientation is read as
                            // an unsigned 16-bit value; any value other than 1 keeps the image so
                            // its displayed rotation does not change.
                            if (img.PropertyIdList.Contains(0x0112) && BitConverter.ToUInt16(img.GetPropertyItem(0x0112).Value, 0) != 1) { Preserve(result, part, "含 EXIF 旋转方向，保留避免显示方向改变"); continue; }
                            if (img.PropertyIdList.Contains(0x8773)) { Preserve(result, part, "含 ICC 色彩配置，保留避免颜色管理变化"); continue; }
                        }
                        // The independent classifier decides alpha and support after
                        // System.Drawing has released the file at the end of the using block.
                        ImageFormatInfo format = ImageClassifier.Analyze(inputPath);
                        if (!format.IsSupported || format.IsAnimated) { Preserve(result, part, "无法安全解码或为动画"); continue; }
                        // The output format follows alpha alone: images with transparency stay PNG
                        // and all others become JPEG.
                        string outExt = format.HasAlpha ? ".png" : ".jpg";
                        string outputPath = Path.Combine(work, "output-" + index + outExt);
                        ImageConversionPlan plan = ImageCommandBuilder.Build(format, inputPath, outputPath, ProcessingMode.Smart, quality, alpha, false);
                        // The replacement inserts -noautorotate before each input so FFmpeg writes
                        // pixels as stored, matching the width and height checked below.
                        RunEncoder(ffmpeg, plan.Arguments.Replace(" -i ", " -noautorotate -i "));
                        using (System.Drawing.Image encoded = System.Drawing.Image.FromFile(outputPath))
                        {
                            // The encoded file is reloaded and must keep the original pixel size
                            // and the format chosen above; either mismatch throws and is caught
                            // below, which keeps the original.
                            if (encoded.Width != width || encoded.Height != height) throw new InvalidDataException("重新编码改变了像素尺寸。");
                            if (encoded.RawFormat.Guid != (format.HasAlpha ? System.Drawing.Imaging.ImageFormat.Png.Guid : System.Drawing.Imaging.ImageFormat.Jpeg.Guid)) throw new InvalidDataException("输出格式不符合策略。");
                        }
                        // For transparent sources the output is re-analysed as well, so a PNG that
                        // came out opaque is rejected.
                        if (format.HasAlpha && !ImageClassifier.Analyze(outputPath).HasAlpha) throw new InvalidDataException("输出丢失透明度。");
                        // alreadyTarget means the part keeps its name: a transparent .png stays
                        // .png, an opaque .jpg or .jpeg stays JPEG.
                        bool alreadyTarget = format.HasAlpha ? ext == ".png" : (ext == ".jpg" || ext == ".jpeg");
                        // When the format is unchanged and the new file is not smaller, the
                        // original bytes are kept; this counts as preserved but adds no warning.
                        if (alreadyTarget && new FileInfo(outputPath).Length >= entries[part].Length) { result.PreservedImages++; continue; }
                        string newPart = part;
                        // A format change needs a new part name; e.g. opaque
                        // "ppt/media/image1.png" becomes "ppt/media/image1_imagezip.jpg", then
                        // "_imagezip_2.jpg", "_imagezip_3.jpg" if the earlier names are taken.
                        if (!alreadyTarget)
                        {
                            int dot = part.LastIndexOf('.');
                            string baseName = (dot >= 0 ? part.Substring(0, dot) : part) + "_imagezip";
                            newPart = baseName + outExt;
                            int suffix = 2;
                            while (!used.Add(newPart)) newPart = baseName + "_" + (suffix++) + outExt;
                        }
                        // imageMap maps old to new part name (equal when the name is kept);
                        // replacementParts maps the part name to write to the scratch file holding
                        // its bytes.
                        imageMap[part] = newPart;
                        replacementParts[newPart] = outputPath;
                        result.ReencodedImages++;
                    }
                    catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is IOException || e is InvalidDataException || e is System.Runtime.InteropServices.ExternalException || e is TimeoutException || e is OutOfMemoryException)
                    {
                        // Only the listed failure types fall back to keeping the original with its
                        // message; any other exception escapes and aborts the whole package.
                        Preserve(result, part, "处理失败，保留原图：" + e.Message);
                    }
                }
                // Replace every relationship target first. This covers layouts, masters
                // and slides that share an image.
                var modified = new HashSet<string>(StringComparer.Ordinal);
                // Because one image part can be targeted from several .rels files, every
                // relationship is scanned, not just the first one found per image.
                foreach (Relationship r in rels)
                {
                    string replacement;
                    if (imageMap.TryGetValue(r.Target, out replacement) && replacement != r.Target)
                    {
                        // The new target is written relative to the part that owns the .rels file,
                        // matching how ResolveTarget reads it back.
                        r.Element.SetAttributeValue("Target", RelativeTarget(r.RelPart, replacement));
                        modified.Add(r.RelPart);
                    }
                }
                bool contentTypesChanged = false;
                // Renamed parts need a content type: any Override naming the old part is removed,
                // and an explicit Override for the new name is added, so no Default extension
                // entry is needed.
                foreach (var map in imageMap)
                {
                        if (map.Key == map.Value) continue;
                        contentTypesChanged = true;
                        // Stored PartName values are percent-decoded and stripped of the leading
                        // slash before comparison, because map keys are decoded package-relative
                        // names.
                        contentTypes.Root.Elements(ContentNs + "Override").Where(e =>
                                DecodePartName((string)e.Attribute("PartName")) == map.Key).Remove();
                        contentTypes.Root.Add(new XElement(ContentNs + "Override",
                                new XAttribute("PartName", "/" + EncodePart(map.Value)),
                                new XAttribute("ContentType", Path.GetExtension(map.Value) == ".jpg" ? "image/jpeg" : "image/png")));
                }
                // Only .rels files that were edited, plus the content-type table if it changed,
                // are re-serialized; every other XML part is copied untouched.
                var replacementXml = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (string rel in modified) replacementXml[rel] = XmlBytes(documents[rel]);
                if (contentTypesChanged) replacementXml["[Content_Types].xml"] = XmlBytes(contentTypes);
                // The original entry order and timestamps are kept; new parts are appended after
                // the originals.
                using (ZipArchive output = ZipFile.Open(destination, ZipArchiveMode.Create))
                {
                    foreach (var entry in entries)
                    {
                        string replacement;
                        // An original image that was renamed is dropped; its replacement is
                        // written in the loop after this one.
                        if (imageMap.TryGetValue(entry.Key, out replacement) && replacement != entry.Key) continue;
                        var newEntry = output.CreateEntry(entry.Key, CompressionLevel.Optimal);
                        newEntry.LastWriteTime = entry.Value.LastWriteTime;
                        using (Stream target = newEntry.Open())
                        {
                            // Precedence: rewritten XML, then a same-name re-encoded image, then
                            // the original entry bytes streamed unchanged.
                            if (replacementXml.ContainsKey(entry.Key)) target.Write(replacementXml[entry.Key], 0, replacementXml[entry.Key].Length);
                            else if (replacementParts.ContainsKey(entry.Key)) using (Stream partStream = File.OpenRead(replacementParts[entry.Key])) partStream.CopyTo(target);
                            else using (Stream partStream = entry.Value.Open()) partStream.CopyTo(target);
                        }
                    }
                    // Only renamed images are still missing from the archive at this point;
                    // same-name replacements were written in place above.
                    foreach (string newPart in replacementParts.Keys.Where(n => !entries.ContainsKey(n)))
                        using (Stream target = output.CreateEntry(newPart, CompressionLevel.Optimal).Open())
                        using (Stream partStream = File.OpenRead(replacementParts[newPart])) partStream.CopyTo(target);
                }

                // Re-parse the completed package. A failed validation leaves only a
                // temporary candidate on disk; the caller will never move it into place.
                using (ZipArchive outputZip = ZipFile.OpenRead(destination))
                {
                    // Index re-applies its path, size and duplicate checks to the archive just
                    // written.
                    var outputEntries = Index(outputZip);
                    var outputDocuments = new Dictionary<string, XDocument>();
                    foreach (Relationship r in ReadRelationships(outputEntries, outputDocuments))
                        if (!outputEntries.ContainsKey(r.Target)) throw new InvalidDataException("输出验证失败：图片引用丢失。");
                    // Each original part that is neither an image candidate nor rewritten XML must
                    // exist with an identical SHA-256 of its decompressed contents, or the whole
                    // result is rejected.
                    foreach (var original in entries)
                    {
                        if (imageMap.ContainsKey(original.Key) || replacementXml.ContainsKey(original.Key)) continue;
                        if (!outputEntries.ContainsKey(original.Key) || !Hash(original.Value).SequenceEqual(Hash(outputEntries[original.Key]))) throw new InvalidDataException("输出验证失败：非目标内容发生变化：" + original.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Every image that is not replaced goes through here or through the
        /// unchanged-and-not-smaller case, so PreservedImages plus ReencodedImages equals the
        /// number of distinct image targets.
        /// </summary>
        private static void Preserve(PresentationDocumentResult result, string part, string reason)
        {
            result.PreservedImages++;
            result.Warnings.Add(part + "：" + reason);
        }

        /// <summary>
        /// One internal relationship: the .rels part that holds it, its live XML element (edited in
        /// place on rename), its resolved package-relative target and whether its type ends in
        /// "/image".
        /// </summary>
        private sealed class Relationship
        {
            public string RelPart;
            public XElement Element;
            public string Target;
            public bool IsImage;
        }

        /// <summary>
        /// Maps entry names, compared ordinally, to entries; it throws on too many entries, unsafe
        /// names, oversize parts or totals, and names that repeat when case is ignored.
        /// </summary>
        private static Dictionary<string, ZipArchiveEntry> Index(ZipArchive zip)
        {
            var result = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            // More than 30,000 entries is refused before any entry is examined.
            if (zip.Entries.Count > 30000) throw new InvalidDataException("文档条目过多。");
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string name = entry.FullName;
                // Only zero-length names ending in "/" are skipped as folders; a non-empty entry
                // named like a folder reaches the path checks and is rejected for its empty final
                // segment.
                bool isDirectory = name.EndsWith("/", StringComparison.Ordinal) && entry.Length == 0;
                if (isDirectory) continue;
                string[] parts = name.Split('/');
                // Rejects absolute, backslash, drive-like, percent-escaped, empty-segment and
                // dot-segment names, so every key is a plain forward-slash relative path.
                if (string.IsNullOrEmpty(name) || name.StartsWith("/", StringComparison.Ordinal) || name.Contains("\\") || name.Contains(":") || name.Contains("%") || parts.Any(p => p == ".." || p == "." || p == ""))
                    throw new InvalidDataException("文档包含不安全或不支持的部件路径。");
                total += entry.Length;
                // The running total includes the current entry, so the package limit trips at the
                // first entry that pushes the sum past 2 GiB.
                if (entry.Length > MaxPartBytes || total > MaxPackageBytes || !seen.Add(name)) throw new InvalidDataException("文档过大或有重复部件。");
                result.Add(name, entry);
            }
            return result;
        }

        /// <summary>
        /// Parts over 32 MiB are refused before reading, and the reader itself also stops at 32 MiB
        /// of characters.
        /// </summary>
        private static XDocument ReadXml(ZipArchiveEntry entry)
        {
            if (entry.Length > 32L * 1024L * 1024L) throw new InvalidDataException("XML 部件过大。");
            // DTDs are prohibited and no resolver is set, so entity expansion and external fetches
            // cannot happen during parsing.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024L * 1024L };
            using (Stream stream = entry.Open()) using (XmlReader reader = XmlReader.Create(stream, settings)) return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Parses every .rels part into documents and returns its internal relationships; external
        /// ones are not returned, so they are never checked or rewritten.
        /// </summary>
        private static List<Relationship> ReadRelationships(Dictionary<string, ZipArchiveEntry> entries, Dictionary<string, XDocument> documents)
        {
            var result = new List<Relationship>();
            // Matches "_rels/.rels" and any "folder/_rels/name.rels"; parts are visited in
            // dictionary enumeration order.
            foreach (string relPart in entries.Keys.Where(n => (n.StartsWith("_rels/", StringComparison.Ordinal) || n.Contains("/_rels/")) && n.EndsWith(".rels", StringComparison.Ordinal)))
            {
                XDocument document = ReadXml(entries[relPart]);
                if (document.Root == null || document.Root.Name.LocalName != "Relationships") throw new InvalidDataException("关系文件无效。");
                documents.Add(relPart, document);
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (XElement rel in document.Root.Elements())
                {
                    string id = (string)rel.Attribute("Id");
                    string type = (string)rel.Attribute("Type");
                    string target = (string)rel.Attribute("Target");
                    // Ids must be present and unique within one .rels file, and type and target
                    // must be non-empty.
                    if (string.IsNullOrEmpty(id) || !ids.Add(id) || string.IsNullOrEmpty(type) || string.IsNullOrEmpty(target)) throw new InvalidDataException("关系文件字段无效。");
                    if (type.IndexOf("/digital-signature/", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new InvalidDataException("文档包含数字签名关系，已停止压缩。");
                    // TargetMode is compared case-insensitively; a missing attribute counts as
                    // internal.
                    if (!string.Equals((string)rel.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
                        result.Add(new Relationship { RelPart = relPart, Element = rel, Target = ResolveTarget(relPart, target), IsImage = type.EndsWith("/image", StringComparison.Ordinal) });
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a .rels part name to the part it describes; the package-level "_rels/.rels" maps to
        /// "". For example "ppt/slides/_rels/slide1.xml.rels" has idx 10, giving "ppt/slides/" plus
        /// "slide1.xml".
        /// </summary>
        private static string SourcePart(string relPart)
        {
            if (relPart == "_rels/.rels") return "";
            // Root-level case: "_rels/foo.rels" (14 chars) takes Substring(6, 3), giving "foo";
            // the 11 removed characters are "_rels/" and ".rels".
            if (relPart.StartsWith("_rels/", StringComparison.Ordinal)) return relPart.Substring(6, relPart.Length - 11);
            int idx = relPart.LastIndexOf("/_rels/", StringComparison.Ordinal);
            return relPart.Substring(0, idx + 1) + relPart.Substring(idx + 7, relPart.Length - idx - 12);
        }

        /// <summary>
        /// Resolves a target against the folder of the part that owns the .rels file. For example,
        /// "../media/image1.png" from "ppt/slides/_rels/slide1.xml.rels" starts at
        /// ["ppt","slides"], pops to ["ppt"] and yields "ppt/media/image1.png".
        /// </summary>
        private static string ResolveTarget(string relPart, string target)
        {
            // Backslashes, colons, queries and fragments are refused before decoding, so only
            // plain relative or root-absolute paths are resolved.
            if (target.Contains("\\") || target.Contains(":") || target.Contains("?") || target.Contains("#")) throw new InvalidDataException("不支持的内部引用路径。");
            string source = SourcePart(relPart);
            int dir = source.LastIndexOf('/');
            var stack = new List<string>();
            // A target starting with "/" is resolved from the package root, so the stack starts
            // empty.
            if (!target.StartsWith("/", StringComparison.Ordinal) && dir >= 0) stack.AddRange(source.Substring(0, dir).Split('/'));
            foreach (string raw in target.TrimStart('/').Split('/'))
            {
                string decoded = Uri.UnescapeDataString(raw);
                if (decoded == ".") continue;
                // A ".." that would climb above the package root throws instead of being dropped.
                if (decoded == "..") { if (stack.Count == 0) throw new InvalidDataException("内部引用越过文档根目录。"); stack.RemoveAt(stack.Count - 1); continue; }
                if (decoded.Length == 0 || decoded.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0) throw new InvalidDataException("无效内部引用。");
                stack.Add(decoded);
            }
            return string.Join("/", stack.ToArray());
        }

        /// <summary>
        /// Percent-encodes each segment but keeps the "/" separators, e.g. "ppt/media/a b.jpg"
        /// becomes "ppt/media/a%20b.jpg".
        /// </summary>
        private static string EncodePart(string name)
        {
            return string.Join("/", name.Split('/').Select(Uri.EscapeDataString).ToArray());
        }

        /// <summary>
        /// Inverse of the "/" + EncodePart form written to content types; a missing attribute
        /// becomes "" and so matches no part.
        /// </summary>
        private static string DecodePartName(string name)
        {
            return name == null ? "" : Uri.UnescapeDataString(name.TrimStart('/'));
        }

        /// <summary>
        /// Both names are placed under one fixed dummy base URI so MakeRelativeUri can compute the
        /// path; e.g. from "ppt/slides/slide1.xml" to "ppt/media/x.jpg" it gives "../media/x.jpg",
        /// still percent-encoded.
        /// </summary>
        private static string RelativeTarget(string relPart, string target)
        {
            Uri source = new Uri("https://package.invalid/" + EncodePart(SourcePart(relPart)));
            Uri image = new Uri("https://package.invalid/" + EncodePart(target));
            return source.MakeRelativeUri(image).ToString();
        }

        /// <summary>
        /// Serializes as UTF-8 without a byte-order mark and without added indentation; whitespace
        /// kept by ReadXml is written back as loaded.
        /// </summary>
        private static byte[] XmlBytes(XDocument document)
        {
            using (MemoryStream stream = new MemoryStream())
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false })) { document.Save(writer); writer.Flush(); return stream.ToArray(); }
        }

        /// <summary>
        /// Hashes the decompressed entry contents, so two archives with different compression still
        /// compare equal.
        /// </summary>
        private static byte[] Hash(ZipArchiveEntry entry)
        {
            using (Stream stream = entry.Open()) using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(stream);
        }

        /// <summary>
        /// Returns the targets of image relationships that a blip element with a clrChange
        /// descendant references through its embed attribute, grouped by the XML part that owns
        /// each .rels file.
        /// </summary>
        private static HashSet<string> FindColorKeyImages(Dictionary<string, ZipArchiveEntry> entries, List<Relationship> rels)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in rels.Where(r => r.IsImage).GroupBy(r => r.RelPart))
            {
                string relationshipOwner = SourcePart(group.Key);
                if (!entries.ContainsKey(relationshipOwner) || !relationshipOwner.EndsWith(".xml", StringComparison.Ordinal)) continue;
                XDocument xml = ReadXml(entries[relationshipOwner]);
                // Attributes are matched by local name only, so the namespace prefix used by the
                // embed attribute does not matter.
                foreach (XElement blip in xml.Descendants().Where(e => e.Name.LocalName == "blip" && e.Descendants().Any(d => d.Name.LocalName == "clrChange")))
                    foreach (XAttribute id in blip.Attributes().Where(a => a.Name.LocalName == "embed"))
                        foreach (Relationship r in group.Where(r => (string)r.Element.Attribute("Id") == id.Value)) result.Add(r.Target);
            }
            return result;
        }

        /// <summary>
        /// Walks PNG chunks, reporting true if an acTL chunk appears before IEND; a bad signature
        /// or a chunk length that overruns the file throws.
        /// </summary>
        private static bool IsAnimatedPng(string path)
        {
            using (FileStream stream = File.OpenRead(path)) using (BinaryReader reader = new BinaryReader(stream))
            {
                byte[] signature = reader.ReadBytes(8);
                if (!signature.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new InvalidDataException("PNG 文件签名无效。");
                // Twelve bytes is the smallest complete chunk: length, type and CRC fields with no
                // data.
                while (stream.Position + 12 <= stream.Length)
                {
                    byte[] lengthBytes = reader.ReadBytes(4);
                    // Chunk lengths are stored big-endian, so the four bytes are assembled most
                    // significant first.
                    uint length = ((uint)lengthBytes[0] << 24) | ((uint)lengthBytes[1] << 16) | ((uint)lengthBytes[2] << 8) | lengthBytes[3];
                    string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    // The type is checked before the length, so an animation-control chunk is
                    // reported even if its declared length is damaged.
                    if (type == "acTL") return true;
                    if (length > (ulong)(stream.Length - stream.Position - 4)) throw new InvalidDataException("PNG 数据损坏。");
                    // Skips the chunk data plus its 4-byte CRC, landing on the next chunk's length
                    // field.
                    stream.Seek(length + 4L, SeekOrigin.Current);
                    if (type == "IEND") return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs FFmpeg without a window and throws on a timeout or a non-zero exit code; it returns
        /// nothing, and callers read the output file themselves.
        /// </summary>
        internal static void RunEncoder(string ffmpeg, string arguments)
        {
            var start = new ProcessStartInfo(ffmpeg, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                // Standard error is drained on another task while waiting, so a full pipe buffer
                // cannot stall FFmpeg until the timeout.
                Task<string> errorTask = Task.Factory.StartNew(() => process.StandardError.ReadToEnd());
                // 180,000 ms is three minutes; after Kill the second wait ensures the process has
                // exited before the error is thrown.
                if (!process.WaitForExit(180000)) { process.Kill(); process.WaitForExit(); throw new TimeoutException("图片编码超过 3 分钟。"); }
                string error = errorTask.Result;
                // Only the first 1,200 characters of FFmpeg's error output go into the exception
                // message.
                if (process.ExitCode != 0) throw new InvalidOperationException("FFmpeg 编码失败：" + error.Substring(0, Math.Min(error.Length, 1200)));
            }
        }
    }
}
