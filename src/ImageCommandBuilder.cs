using System;
using System.IO;

namespace ImageCompressorUI
{
    internal sealed class ImageConversionPlan
    {
        public string Arguments { get; set; }
    }

    internal static class ImageCommandBuilder
    {
        /// <summary>
        /// FFmpeg arguments for one still image, written in the format that the output's extension
        /// names. "-n" refuses to overwrite an existing output, and " -i " stands exactly once,
        /// right before the input. A transparent image under PngSlightLoss is quantised to a
        /// 256-colour palette that includes alpha; every other PNG is lossless.
        /// </summary>
        public static ImageConversionPlan Build(ImageFormatInfo format, string inputPath, string outputPath, ProcessingMode mode, QualityChoice quality, AlphaOutputPolicy alpha, bool documentMode)
        {
            string extension = Path.GetExtension(outputPath).ToLowerInvariant();
            string codec;
            if (extension == ".jpg" || extension == ".jpeg")
                codec = "-c:v mjpeg -pix_fmt yuvj420p -q:v " + (quality == QualityChoice.High ? 2 : quality == QualityChoice.Small ? 9 : 5);
            else if (format.HasAlpha && alpha == AlphaOutputPolicy.PngSlightLoss)
                codec = "-vf \"split[a][b];[a]palettegen=use_alpha=1:reserve_transparent=0[p];[b][p]paletteuse=use_alpha=1\" -c:v png -pred mixed";
            else
                codec = "-c:v png -pred mixed";
            return new ImageConversionPlan
            {
                Arguments = "-hide_banner -loglevel error -n -i " + Quote(inputPath) + " -frames:v 1 " + codec + " " + Quote(outputPath)
            };
        }

        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
