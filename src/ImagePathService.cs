using System;
using System.IO;

namespace ImageCompressorUI
{
    internal static class ImagePathService
    {
        /// <summary>
        /// For example photo.png with ".jpg" gives photo_compressed.jpg beside it, or in
        /// outputDirectory when that is set. The suffix keeps the name apart from the input.
        /// </summary>
        public static string BuildOutputPath(string input, string outputDirectory, string extension)
        {
            string directory = String.IsNullOrWhiteSpace(outputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(input)) : outputDirectory;
            return Path.Combine(directory, Path.GetFileNameWithoutExtension(input) + "_compressed" + extension);
        }

        /// <summary>
        /// Strict mode and Markdown documents keep the input's own format, whose extension comes
        /// from the detected kind. Smart mode writes PNG for transparent images and JPG otherwise.
        /// </summary>
        public static string GetOutputExtension(ImageFormatInfo info, ProcessingMode mode, AlphaOutputPolicy alpha, bool documentMode)
        {
            if (mode == ProcessingMode.StrictLossless || documentMode)
                return info.Kind == ImageKind.Jpeg ? ".jpg" : "." + info.Kind.ToString().ToLowerInvariant();
            return info.HasAlpha ? ".png" : ".jpg";
        }
    }
}
