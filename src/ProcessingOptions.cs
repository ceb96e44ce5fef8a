namespace ImageCompressorUI
{
    internal enum ProcessingMode
    {
        Smart,
        StrictLossless
    }

    internal enum QualityChoice
    {
        High,
        Balanced,
        Small
    }

    /// <summary>
    /// How an image with transparency is written: always as PNG with its alpha kept.
    /// </summary>
    internal enum AlphaOutputPolicy
    {
        PngLossless,
        PngSlightLoss
    }
}
