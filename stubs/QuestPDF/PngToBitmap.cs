// Stand-in for QuestPDF (not served on NuGet): PDFsharp's importer refuses PNGs of low bit depth, such as the
// 1-bit greyscale QR codes QRCoder writes, so such a PNG is decoded here (non-interlaced, any colour type and
// bit depth) and handed to PDFsharp as a 24-bit BMP, with transparency laid over white.
using System.IO.Compression;

namespace QuestPDF.Layout;

internal static class PngToBitmap
{
    public static byte[] Convert(byte[] png)
    {
        int width = 0, height = 0, depth = 0, type = 0;
        byte[] palette = [], alphas = [];
        using var idat = new MemoryStream();
        for (var at = 8; at + 8 <= png.Length;)
        {
            var length = BigEndian(png, at);
            var name = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            switch (name)
            {
                case "IHDR":
                    (width, height, depth, type) = (BigEndian(png, at + 8), BigEndian(png, at + 12), data[8], data[9]);
                    // Interlaced PNGs throw here, while QuestPDF, which decodes through SkiaSharp,
                    // accepts them.
                    if (data[12] != 0) throw new InvalidOperationException("Interlaced PNG images are not supported.");
                    break;
                case "PLTE": palette = data.ToArray(); break;
                case "tRNS": alphas = data.ToArray(); break;
                case "IDAT": idat.Write(data); break;
            }

            at += 12 + length;
        }

        var channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        var bitsPerPixel = channels * depth;
        var stride = (width * bitsPerPixel + 7) / 8;
        var step = Math.Max(1, bitsPerPixel / 8);
        var raw = new byte[(stride + 1) * height];
        idat.Position = 0;
        using (var inflate = new ZLibStream(idat, CompressionMode.Decompress)) inflate.ReadExactly(raw);

        var rowStride = (width * 3 + 3) & ~3;
        var bmp = new byte[54 + rowStride * height];
        "BM"u8.CopyTo(bmp);
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), width);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), height);
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        BitConverter.TryWriteBytes(bmp.AsSpan(34), rowStride * height);

        var previous = new byte[stride];
        var row = new byte[stride];
        var max = (1 << Math.Min(depth, 8)) - 1;
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            for (var i = 0; i < stride; i++)
            {
                int a = i >= step ? row[i - step] : 0, b = previous[i], c = i >= step ? previous[i - step] : 0;
                var x = raw[y * (stride + 1) + 1 + i];
                row[i] = (byte)(filter switch
                {
                    1 => x + a,
                    2 => x + b,
                    3 => x + (a + b) / 2,
                    4 => x + Paeth(a, b, c),
                    _ => x,
                });
            }

            var target = 54 + (height - 1 - y) * rowStride;
            for (var px = 0; px < width; px++)
            {
                int Sample(int channel)
                {
                    if (depth == 16) return row[(px * channels + channel) * 2];
                    var bit = (px * channels + channel) * depth;
                    var value = (row[bit / 8] >> (8 - depth - bit % 8)) & max;
                    return type == 3 ? value : value * 255 / max;
                }

                int r, g, bl, alpha = 255;
                if (type == 3)
                {
                    var index = Sample(0);
                    (r, g, bl) = (palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2]);
                    if (index < alphas.Length) alpha = alphas[index];
                }
                else if (type is 0 or 4)
                {
                    r = g = bl = Sample(0);
                    if (type == 4) alpha = Sample(1);
                }
                else
                {
                    (r, g, bl) = (Sample(0), Sample(1), Sample(2));
                    if (type == 6) alpha = Sample(3);
                }

                // Alpha is flattened onto white and the bitmap carries no transparency, so
                // anything drawn beneath the image is hidden. QuestPDF keeps a PNG's transparency
                // in the PDF.
                bmp[target + px * 3] = Over(bl, alpha);
                bmp[target + px * 3 + 1] = Over(g, alpha);
                bmp[target + px * 3 + 2] = Over(r, alpha);
            }

            (previous, row) = (row, previous);
        }

        return bmp;
    }

    private static byte Over(int value, int alpha) => (byte)((value * alpha + 255 * (255 - alpha)) / 255);

    private static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
