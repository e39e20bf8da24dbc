using System.IO.Compression;

namespace NetMon.Services.Instances;

/// <summary>Raster image embedded in a PDF content stream.</summary>
internal sealed class PdfImage
{
    /// <summary>
    /// Only the assembly can construct instances. Data is stored as given, not copied, so callers
    /// must not change the array afterwards. ColorSpace and DecodeParms keep the raw PDF syntax
    /// unparsed.
    /// </summary>
    internal PdfImage(int index, int pixelWidth, int pixelHeight, byte[] data, string colorSpace, string decodeParms)
    {
        Index = index;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        Data = data;
        ColorSpace = colorSpace;
        DecodeParms = decodeParms;
    }

    public int Index { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    internal byte[] Data { get; }
    /// <summary>Raw /ColorSpace entry, e.g. "/DeviceRGB" or "[/Indexed /DeviceRGB 255 (...)]". Empty for 1-bit image masks.</summary>
    internal string ColorSpace { get; }
    /// <summary>Raw /DecodeParms (carries PNG predictor settings for FlateDecode), or empty.</summary>
    internal string DecodeParms { get; }
}
