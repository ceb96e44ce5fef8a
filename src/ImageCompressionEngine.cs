using System;
using System.Drawing;
using System.IO;

namespace ImageCompressorUI
{
    internal sealed class ImageCompressionResult
    {
        public long OutputBytes { get; set; }
        public string Message { get; set; }
        /// <summary>True when the output is a plain copy of the input, not a re-encode.</summary>
        public bool Copied { get; set; }
    }

    internal static class ImageCompressionEngine
    {
        /// <summary>
        /// Strict mode, and a Markdown image that is neither PNG nor JPEG, is copied without
        /// FFmpeg. Otherwise FFmpeg re-encodes it at the same pixel size; when the format stays
        /// the same and the result is not smaller, the output is replaced by a copy of the source.
        /// </summary>
        public static ImageCompressionResult Execute(string ffmpegPath, string inputPath, string outputPath, ImageFormatInfo info, ProcessingMode mode, QualityChoice quality, AlphaOutputPolicy alpha, bool documentMode)
        {
            bool pngOrJpeg = info.Kind == ImageKind.Png || info.Kind == ImageKind.Jpeg;
            if (mode == ProcessingMode.StrictLossless || (documentMode && !pngOrJpeg))
            {
                // overwrite is false, so an existing output makes the copy throw.
                File.Copy(inputPath, outputPath, false);
                return new ImageCompressionResult { OutputBytes = new FileInfo(outputPath).Length, Copied = true, Message = "原样复制，未重新编码。" };
            }
            ImageConversionPlan plan = ImageCommandBuilder.Build(info, inputPath, outputPath, mode, quality, alpha, documentMode);
            PresentationDocumentService.RunEncoder(ffmpegPath, plan.Arguments);
            if (PixelSize(outputPath) != PixelSize(inputPath))
            {
                File.Delete(outputPath);
                throw new InvalidDataException("重新编码改变了像素尺寸。");
            }
            string extension = Path.GetExtension(outputPath).ToLowerInvariant();
            bool sameFormat = info.Kind == ImageKind.Png ? extension == ".png" : info.Kind == ImageKind.Jpeg && (extension == ".jpg" || extension == ".jpeg");
            if (sameFormat && new FileInfo(outputPath).Length >= new FileInfo(inputPath).Length)
            {
                File.Copy(inputPath, outputPath, true);
                return new ImageCompressionResult { OutputBytes = new FileInfo(outputPath).Length, Copied = true, Message = "重新编码未变小，已保留原图副本。" };
            }
            return new ImageCompressionResult { OutputBytes = new FileInfo(outputPath).Length };
        }

        private static Size PixelSize(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream)) return image.Size;
        }
    }
}
