/*
 * Exercises Markdown handling: scanning a .md file for local image references, copying the
 * document and its images into a notes_compressed folder, and reporting counts in the window
 * status. One test drives the window. The others call MarkdownDocumentService.Scan and Execute
 * directly, and Execute takes a callback that writes each asset.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ImageCompressorUI.Tests
{
    public class MarkdownTests
    {
        [Fact]
        public void DocumentIsCopiedWithItsLocalImagesAtTheSamePaths()
        {
            string directory = Window.TempDirectory();
            Directory.CreateDirectory(Path.Combine(directory, "images"));
            string a = TestImages.Photo(directory, Path.Combine("images", "a.png"));
            string b = TestImages.Photo(directory, Path.Combine("images", "b.jpg"));
            TestImages.Make(directory, "c.gif", "testsrc2=s=32x32:r=5", "-frames:v 3");
            string notes = Path.Combine(directory, "notes.md");
            // Seven references: two local images (b with a title), an HTML img tag for a GIF, an
            // absent d.png, a remote URL and a data URI. The last two are the skipped references
            // and the first four become rows.
            File.WriteAllText(notes, "# 笔记\n![a](images/a.png)\n![b](images/b.jpg \"标题\")\n<img src=\"c.gif\">\n![d](d.png)\n"
                + "![远程](https://example.invalid/e.png)\n![内嵌](data:image/png;base64,iVBORw0KGgo=)\n");
            using (Window window = Window.Ready())
            {
                window.Add(notes);
                Assert.Equal("已读取 Markdown：本地图片 4 张，跳过 2 条引用", window.Status);
                // Before any run, the GIF row is marked 将保留 (will be kept) and the absent file is
                // marked 缺失.
                Assert.Equal(new[] { "待处理", "待处理", "将保留", "缺失" }, Enumerable.Range(0, 4).Select(row => window.Cell(row, 4)));
                window.Execute();

                string output = Path.Combine(directory, "notes_compressed");
                // The Markdown text is copied byte for byte with no paths rewritten, so each image
                // keeps its relative path under the output folder.
                Assert.Equal(File.ReadAllBytes(notes), File.ReadAllBytes(Path.Combine(output, "notes.md")));
                // The <= comparison allows an image that does not shrink to be kept unchanged.
                Assert.True(new FileInfo(Path.Combine(output, "images", "a.png")).Length <= new FileInfo(a).Length);
                Assert.True(new FileInfo(Path.Combine(output, "images", "b.jpg")).Length <= new FileInfo(b).Length);
                Assert.True(File.Exists(Path.Combine(output, "c.gif")));
                string[] statuses = Enumerable.Range(0, 4).Select(row => window.Cell(row, 4)).ToArray();
                Assert.Equal("缺失", statuses[3]);
                // The counts are read back from the grid because the test does not fix whether
                // each image gets compressed or kept.
                Assert.Equal("Markdown 未修改；压缩 " + statuses.Count(s => s == "已完成") + " 张，保留 " + statuses.Count(s => s == "已保留")
                    + " 张，缺失 1 张；输出：" + output, window.Status);

                window.Click("executeButton");
                string remote = Path.Combine(directory, "remote.md");
                File.WriteAllText(remote, "![远程](http://example.invalid/x.png)");
                window.Add(remote);
                // A document with only remote references adds no rows and reports that there is
                // nothing to process.
                Assert.Equal("Markdown 中没有可处理的本地图片", window.Status);
                Assert.Equal(0, window.Grid.Rows.Count);
            }
        }

        [Fact]
        public void ScanMergesOneFileUnderSeveralSpellingsAndSkipsWhatIsNotLocal()
        {
            string directory = Window.TempDirectory();
            string notes = Path.Combine(directory, "notes.md");
            File.WriteAllText(notes, "![a](<sub dir/x.png> \"标题\")\n![b](sub%20dir/x.png)\n![c](<SUB DIR/X.PNG>)\n<img alt='' src='y.png'>\n"
                + "![d](../outside.png)\n![e](http://example.invalid/e.png)\n![f](data:image/png;base64,AAAA)\n");
            // The three spellings of one file (angle brackets with a title, a percent-encoded
            // space, upper case) are expected to merge into one asset. The parent-relative path,
            // the URL and the data URI make up the three skipped references.
            MarkdownDocumentPlan plan = MarkdownDocumentService.Scan(notes);
            Assert.Equal(directory, plan.RootDirectory);
            // RelativePath keeps the first spelling's case and uses the platform's separator.
            Assert.Equal(new[] { Path.Combine("sub dir", "x.png"), "y.png" }, plan.Assets.Select(asset => asset.RelativePath));
            Assert.Equal(Path.Combine(directory, "y.png"), plan.Assets[1].InputPath);
            Assert.Equal(3, plan.SkippedReferenceCount);
        }

        [Fact]
        public void ExecuteWritesOnlyIntoTheChosenFolderAndRecordsMissingImages()
        {
            string directory = Window.TempDirectory();
            string chosen = Window.TempDirectory();
            string image = TestImages.Photo(directory, "a.png");
            string notes = Path.Combine(directory, "notes.md");
            File.WriteAllText(notes, "![a](a.png) ![b](b.png)");
            // The callback only copies each file and reports it as encoded, which is what
            // CompressedCount counts; no b.png gets written.
            MarkdownDocumentResult result = MarkdownDocumentService.Execute(MarkdownDocumentService.Scan(notes), chosen, (asset, outputPath) =>
            {
                File.Copy(asset.InputPath, outputPath);
                return new MarkdownAssetWriteResult { Encoded = true };
            });
            Assert.Equal(Path.Combine(chosen, "notes_compressed"), result.OutputDirectory);
            Assert.Equal(new[] { false, true }, result.Assets.Select(asset => asset.Missing));
            Assert.Equal(1, result.CompressedCount);
            Assert.Equal(1, result.MissingCount);
            Assert.False(File.Exists(Path.Combine(result.OutputDirectory, "b.png")));
            // The source folder still holds only the image and the document, so nothing is written
            // beside the input when a folder is chosen.
            Assert.Equal(new[] { image, notes }, Directory.GetFiles(directory).OrderBy(path => path, StringComparer.Ordinal));
        }
    }
}
