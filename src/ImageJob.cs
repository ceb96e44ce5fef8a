namespace ImageCompressorUI
{
    /// <summary>
    /// One row of the queue: an image, a Markdown asset, or the presentation itself.
    /// </summary>
    internal sealed class ImageJob
    {
        public string InputPath { get; set; }
        public string DocumentRelativePath { get; set; }
        public ImageFormatInfo Info { get; set; }
        public long InputBytes { get; set; }
        public long OutputBytes { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public string OutputPath { get; set; }
    }
}
