// Stands in for QuestPDF's image decoding: PDFsharp reads 8-bit PNGs but not the 1/2/4-bit grey or
// palette PNGs that QR code generators write, so those are rewritten as 8-bit RGB PNGs before PDFsharp gets them.
using System.IO.Compression;

namespace QuestPDF.Fluent
{
    internal static class PngToRgb
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Returns an 8-bit RGB PNG for a non-interlaced grey or palette PNG, or null for anything else.</summary>
        internal static byte[]? Convert(byte[] png)
        {
            if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return null;
            int width = 0, height = 0, depth = 0, colorType = -1, interlace = 0;
            byte[] palette = Array.Empty<byte>();
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= png.Length;)
            {
                int length = ReadInt(png, pos);
                string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = ReadInt(png, data); height = ReadInt(png, data + 4);
                    depth = png[data + 8]; colorType = png[data + 9]; interlace = png[data + 12];
                }
                else if (type == "PLTE") palette = png[data..(data + length)];
                else if (type == "IDAT") idat.Write(png, data, length);
                else if (type == "IEND") break;
                pos = data + length + 4;
            }
            if ((colorType != 0 && colorType != 3) || depth > 8 || interlace != 0 || width <= 0 || height <= 0) return null;

            int stride = (width * depth + 7) / 8;
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var packed = raw.ToArray();
            if (packed.Length < (stride + 1) * height) return null;

            var rgb = new byte[(width * 3 + 1) * height];
            var previous = new byte[stride];
            var current = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (stride + 1);
                Unfilter(packed[rowStart], packed.AsSpan(rowStart + 1, stride), previous, current);
                int outRow = y * (width * 3 + 1);
                for (int x = 0; x < width; x++)
                {
                    int bit = x * depth;
                    int value = (current[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                    int o = outRow + 1 + x * 3;
                    if (colorType == 0)
                        rgb[o] = rgb[o + 1] = rgb[o + 2] = (byte)(value * 255 / ((1 << depth) - 1));
                    else if (value * 3 + 2 < palette.Length)
                        (rgb[o], rgb[o + 1], rgb[o + 2]) = (palette[value * 3], palette[value * 3 + 1], palette[value * 3 + 2]);
                }
                (previous, current) = (current, previous);
            }

            var output = new MemoryStream();
            output.Write(Signature);
            var header = new byte[13];
            WriteInt(header, 0, width); WriteInt(header, 4, height);
            header[8] = 8; header[9] = 2;
            WriteChunk(output, "IHDR", header);
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) z.Write(rgb);
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static void Unfilter(byte filter, ReadOnlySpan<byte> line, byte[] previous, byte[] current)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i > 0 ? current[i - 1] : 0, up = previous[i], upLeft = i > 0 ? previous[i - 1] : 0;
                int predictor = filter switch
                {
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => 0,
                };
                current[i] = (byte)(line[i] + predictor);
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int ReadInt(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        private static void WriteInt(byte[] b, int i, int v)
        {
            b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteInt(head, 0, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (var b in head.AsSpan(4).ToArray().Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            var tail = new byte[4];
            WriteInt(tail, 0, (int)~crc);
            s.Write(tail);
        }
    }
}
