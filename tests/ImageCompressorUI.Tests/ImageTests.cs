/*
 * Checks the image path end to end through the real window, and directly through the classifier,
 * the output-path rules and the compression engine. Every test uses images that ffmpeg generates
 * into fresh temp folders. The window tests add files, read grid cells for alpha, output format
 * and status, then run the queue and inspect the files written. The direct tests call static
 * methods with hand-built ImageFormatInfo values or analysed files, so they need no window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ImageCompressorUI.Tests
{
    public class ImageTests
    {
        [Fact]
        public void SmartModeWritesJpgForOpaqueAndPngWithAlphaForTransparentAndNeverOverwrites()
        {
            string directory = Window.TempDirectory();
            string photo = TestImages.Photo(directory, "photo.png");
            string clear = TestImages.Transparent(directory, "clear.png");
            string text = Path.Combine(directory, "text.png");
            // A file with a .png name but text content; the grid is expected to list it as
            // unsupported with dashes rather than refuse it when it is added.
            File.WriteAllText(text, "不是图片");
            using (Window window = Window.Ready())
            {
                window.Add(photo, clear, text);
                // Column 1 is the transparency column: the opaque photo reads 否, the transparent
                // image reads 是, and the text file shows a dash because it was never decoded.
                Assert.Equal(new[] { "否", "是", "—" }, Enumerable.Range(0, 3).Select(row => window.Cell(row, 1)));
                // Column 3 shows the chosen output format: JPG for the opaque source and lossless
                // PNG for the one with alpha.
                Assert.Equal(new[] { "JPG", "PNG · 无损", "—" }, Enumerable.Range(0, 3).Select(row => window.Cell(row, 3)));
                Assert.Equal("不支持", window.Cell(2, 4));
                window.Execute();
                // The summary counts only failures and unsupported rows, which here is one
                // unsupported row (the text file) and no failures.
                Assert.Equal("完成：失败 0 个，不支持 1 个", window.Status);
                string jpg = Path.Combine(directory, "photo_compressed.jpg");
                // The JPG must be smaller than the noisy PNG yet keep the same pixel dimensions,
                // so re-encoding must not resize.
                Assert.True(new FileInfo(jpg).Length < new FileInfo(photo).Length);
                Assert.Equal(TestImages.PixelSize(photo), TestImages.PixelSize(jpg));
                // Re-analysing the written PNG confirms that transparency survived encoding.
                Assert.True(ImageClassifier.Analyze(Path.Combine(directory, "clear_compressed.png")).HasAlpha);

                // 完成 clears the queue; a second run onto the existing output fails that row only.
                window.Click("executeButton");
                // A copy under a new name gives the second batch one row whose output name is
                // free. It sits next to photo.png, whose photo_compressed.jpg already exists from
                // the first run.
                string other = Path.Combine(directory, "other.png");
                File.Copy(photo, other);
                window.Add(photo, other);
                window.Execute();
                // The existing output makes row 0 fail rather than overwrite the file, while row 1
                // still completes on its own.
                Assert.Equal(new[] { "失败", "已完成" }, Enumerable.Range(0, 2).Select(row => window.Cell(row, 4)));
                // The failing row carries its reason in the status cell's tooltip.
                Assert.NotEmpty(window.Grid.Rows[0].Cells[4].ToolTipText);
                Assert.Equal("完成：失败 1 个，不支持 0 个", window.Status);
            }
        }

        [Fact]
        public void StrictModeCopiesByteForByteIntoTheChosenFolderWithoutTheComponent()
        {
            string directory = Window.TempDirectory();
            string output = Window.TempDirectory();
            string photo = TestImages.Photo(directory, "photo.png");
            // This window's program folder is empty and the consent callback cancels, so no
            // component is prepared; the strict run below must still succeed.
            using (var window = new Window(Window.TempDirectory(), Window.TempDirectory(), () => DialogResult.Cancel))
            {
                window.Click("strictButton");
                // The private folder field is set by reflection, which bypasses the picker, so
                // output lands in the second temp folder rather than beside the input.
                window.Set("customOutputDirectory", output);
                window.Add(photo);
                window.Execute();
                Assert.Equal("处理完成", window.Status);
                // Strict mode keeps the .png extension and copies the bytes unchanged.
                Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(Path.Combine(output, "photo_compressed.png")));
            }
        }

        [Fact]
        public void ClassifierReadsKindFromBytesAndCountsOnlyRealTransparency()
        {
            string directory = Window.TempDirectory();
            // An RGBA frame from testsrc2 has an alpha channel but every pixel is opaque. The
            // classifier is expected to report no alpha here, so a pixel format with alpha is not
            // enough.
            ImageFormatInfo opaqueAlpha = ImageClassifier.Analyze(TestImages.Make(directory, "rgba.png", "testsrc2=s=64x64,format=rgba", "-frames:v 1"));
            Assert.True(opaqueAlpha.IsSupported);
            Assert.False(opaqueAlpha.HasAlpha);
            Assert.True(ImageClassifier.Analyze(TestImages.Transparent(directory, "clear.png")).HasAlpha);
            // PNG bytes under a .jpg name must be classified as PNG, so the kind comes from the
            // content, not the extension.
            Assert.Equal(ImageKind.Png, ImageClassifier.Analyze(TestImages.Make(directory, "named.jpg", "testsrc2=s=32x32", "-frames:v 1 -c:v png -f image2")).Kind);
            // A three-frame GIF is expected to be flagged as animated and unsupported.
            ImageFormatInfo animated = ImageClassifier.Analyze(TestImages.Make(directory, "moving.gif", "testsrc2=s=32x32:r=5", "-frames:v 3"));
            Assert.True(animated.IsAnimated);
            Assert.False(animated.IsSupported);
            // A missing path and a text file that starts with the letters PNG both report
            // unsupported rather than throwing.
            Assert.False(ImageClassifier.Analyze(Path.Combine(directory, "missing.png")).IsSupported);
            string text = Path.Combine(directory, "text.png");
            File.WriteAllText(text, "PNG");
            Assert.False(ImageClassifier.Analyze(text).IsSupported);
        }
    
        [Fact]
        public void OutputNamesFollowModeAndTransparencyAndNeverMatchTheInput()
        {
            var opaque = new ImageFormatInfo { Kind = ImageKind.Png, IsSupported = true };
            var clear = new ImageFormatInfo { Kind = ImageKind.Png, IsSupported = true, HasAlpha = true };
            // Opaque smart-mode input becomes .jpg even under the lossless alpha policy, while
            // transparent input stays .png under the slight-loss policy.
            Assert.Equal(".jpg", ImagePathService.GetOutputExtension(opaque, ProcessingMode.Smart, AlphaOutputPolicy.PngLossless, false));
            Assert.Equal(".png", ImagePathService.GetOutputExtension(clear, ProcessingMode.Smart, AlphaOutputPolicy.PngSlightLoss, false));
            // Strict mode keeps .png for the same opaque input, and setting the last argument to
            // true also yields .png in smart mode.
            Assert.Equal(".png", ImagePathService.GetOutputExtension(opaque, ProcessingMode.StrictLossless, AlphaOutputPolicy.PngLossless, false));
            Assert.Equal(".png", ImagePathService.GetOutputExtension(opaque, ProcessingMode.Smart, AlphaOutputPolicy.PngLossless, true));
            string directory = Window.TempDirectory();
            string other = Window.TempDirectory();
            string input = Path.Combine(directory, "photo.png");
            // A null output folder places the file beside the input, and the name gains
            // _compressed, which keeps it from matching the input name.
            Assert.Equal(Path.Combine(directory, "photo_compressed.png"), ImagePathService.BuildOutputPath(input, null, ".png"));
            Assert.Equal(Path.Combine(other, "photo_compressed.jpg"), ImagePathService.BuildOutputPath(input, other, ".jpg"));
        }

        [Fact]
        public void EngineFollowsQualityKeepsAlphaWhenQuantisingAndCopiesWhatItCannotShrink()
        {
            string directory = Window.TempDirectory();
            string ffmpeg = Path.Combine(Window.ProgramDirectoryWithFfmpeg(), "ffmpeg.exe");
            string photo = TestImages.Photo(directory, "photo.jpg");
            ImageFormatInfo info = ImageClassifier.Analyze(photo);
            // The same JPEG encoded at High and at Small quality; High must yield more bytes.
            long high = ImageCompressionEngine.Execute(ffmpeg, photo, Path.Combine(directory, "high.jpg"), info, ProcessingMode.Smart, QualityChoice.High, AlphaOutputPolicy.PngLossless, false).OutputBytes;
            long small = ImageCompressionEngine.Execute(ffmpeg, photo, Path.Combine(directory, "small.jpg"), info, ProcessingMode.Smart, QualityChoice.Small, AlphaOutputPolicy.PngLossless, false).OutputBytes;
            Assert.True(high > small);

            string clear = TestImages.Transparent(directory, "clear.png");
            string light = Path.Combine(directory, "light.png");
            // Slight-loss PNG output of the transparent image must still carry alpha after
            // quantising.
            ImageCompressionEngine.Execute(ffmpeg, clear, light, ImageClassifier.Analyze(clear), ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.PngSlightLoss, false);
            Assert.True(ImageClassifier.Analyze(light).HasAlpha);

            string lossless = Path.Combine(directory, "lossless.png");
            ImageCompressionEngine.Execute(ffmpeg, clear, lossless, ImageClassifier.Analyze(clear), ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.PngLossless, false);
            string again = Path.Combine(directory, "again.png");
            // Re-encoding an already lossless-compressed PNG is expected not to shrink it, so the
            // engine reports Copied and writes the input bytes unchanged.
            ImageCompressionResult result = ImageCompressionEngine.Execute(ffmpeg, lossless, again, ImageClassifier.Analyze(lossless), ProcessingMode.Smart, QualityChoice.Balanced, AlphaOutputPolicy.PngLossless, false);
            Assert.True(result.Copied);
            Assert.Equal(File.ReadAllBytes(lossless), File.ReadAllBytes(again));
        }
    }
}
