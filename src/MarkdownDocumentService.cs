using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ImageCompressorUI
{
    internal sealed class MarkdownDocumentPlan
    {
        public string InputPath { get; set; }
        public string RootDirectory { get; set; }
        public List<MarkdownAsset> Assets { get; } = new List<MarkdownAsset>();
        public int SkippedReferenceCount { get; set; }
    }

    internal sealed class MarkdownAsset
    {
        public string InputPath { get; set; }
        public string RelativePath { get; set; }
    }

    internal sealed class MarkdownAssetWriteResult
    {
        public bool Encoded { get; set; }
        public string Message { get; set; }
    }

    internal sealed class MarkdownAssetResult
    {
        public string InputPath { get; set; }
        public string OutputPath { get; set; }
        public long OutputBytes { get; set; }
        public string Message { get; set; }
        public bool Missing { get; set; }
        public bool Compressed { get; set; }
    }

    internal sealed class MarkdownDocumentResult
    {
        public List<MarkdownAssetResult> Assets { get; } = new List<MarkdownAssetResult>();
        public int CompressedCount { get; set; }
        public int PreservedCount { get; set; }
        public int MissingCount { get; set; }
        public string OutputDirectory { get; set; }
    }

    internal static class MarkdownDocumentService
    {
        // Inline images ![alt](target "title"), the target optionally in <>, and HTML <img src>.
        private static readonly Regex ImageReference = new Regex(
            "!\\[[^\\]]*\\]\\(\\s*(?:<(?<target>[^>]*)>|(?<target>[^)\\s]+))(?:\\s+\"[^\"]*\")?\\s*\\)"
            + "|<img\\b[^>]*?\\bsrc\\s*=\\s*[\"'](?<target>[^\"']*)[\"']",
            RegexOptions.IgnoreCase);
        // A scheme of two or more letters (http:, https:, data:, …); a drive letter is a path.
        private static readonly Regex RemoteTarget = new Regex("^[a-z][a-z0-9+.-]+:", RegexOptions.IgnoreCase);

        /// <summary>
        /// Lists the local images of one document. Remote and data: targets, and targets that
        /// resolve outside the document's folder, are counted as skipped. A file referenced more
        /// than once, also under paths that differ only in case, is one asset; a missing file is
        /// still an asset.
        /// </summary>
        public static MarkdownDocumentPlan Scan(string path)
        {
            string input = Path.GetFullPath(path);
            string root = Path.GetDirectoryName(input);
            var plan = new MarkdownDocumentPlan { InputPath = input, RootDirectory = root };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in ImageReference.Matches(File.ReadAllText(path)))
            {
                string target = Uri.UnescapeDataString(match.Groups["target"].Value.Trim());
                string full = target.Length == 0 || RemoteTarget.IsMatch(target) ? null : Path.GetFullPath(Path.Combine(root, target));
                if (full == null || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    plan.SkippedReferenceCount++;
                    continue;
                }
                if (seen.Add(full)) plan.Assets.Add(new MarkdownAsset { InputPath = full, RelativePath = full.Substring(root.Length + 1) });
            }
            return plan;
        }

        /// <summary>
        /// Writes "&lt;name&gt;_compressed" beside the document, or in outputDirectory when that is
        /// set: the document copied byte for byte, and each present asset at its relative path
        /// through writer. Existing files are never replaced.
        /// </summary>
        public static MarkdownDocumentResult Execute(MarkdownDocumentPlan plan, string outputDirectory, Func<MarkdownAsset, string, MarkdownAssetWriteResult> writer)
        {
            string root = String.IsNullOrWhiteSpace(outputDirectory) ? plan.RootDirectory : outputDirectory;
            var result = new MarkdownDocumentResult { OutputDirectory = Path.Combine(root, Path.GetFileNameWithoutExtension(plan.InputPath) + "_compressed") };
            Directory.CreateDirectory(result.OutputDirectory);
            File.Copy(plan.InputPath, Path.Combine(result.OutputDirectory, Path.GetFileName(plan.InputPath)), false);
            foreach (MarkdownAsset asset in plan.Assets)
            {
                var assetResult = new MarkdownAssetResult { InputPath = asset.InputPath, OutputPath = Path.Combine(result.OutputDirectory, asset.RelativePath) };
                result.Assets.Add(assetResult);
                if (!File.Exists(asset.InputPath))
                {
                    assetResult.Missing = true;
                    result.MissingCount++;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(assetResult.OutputPath));
                MarkdownAssetWriteResult written = writer(asset, assetResult.OutputPath);
                assetResult.Compressed = written.Encoded;
                assetResult.Message = written.Message;
                assetResult.OutputBytes = new FileInfo(assetResult.OutputPath).Length;
                if (written.Encoded) result.CompressedCount++; else result.PreservedCount++;
            }
            return result;
        }
    }
}
