/*
 * Decodes 8-bit, non-interlaced PNG data in managed code and turns it into point-filtered Unity
 * textures. Decode walks the chunk list, collects the header, palette, transparency and
 * concatenated IDAT data, inflates that with ZLibStream and undoes the per-row filters. It then
 * widens grayscale, RGB, palette and gray-alpha pixels to RGBA bytes. LoadTexture converts those
 * bytes to Colors with rows reversed, because Decode returns the top row first while
 * Texture2D.SetPixels fills from the bottom row up. Malformed or unsupported input ends in an
 * exception rather than a partial image.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace LanteFen
{
    // Décodeur PNG minimal (8 bits, non entrelacé) pour charger des textures.
    internal static class PngLoader
    {
        public static Texture2D LoadTexture(byte[] png)
        {
            byte[] rgba = Decode(png, out int width, out int height);
            var colors = new Color[width * height];
            for (int row = 0; row < height; row++)
            {
                // Texture row 0 is the bottom, so it reads the last PNG row: with height 4,
                // texture row 0 takes bytes from PNG row 3, starting at offset 3 × width × 4.
                int src = (height - 1 - row) * width * 4;
                int dst = row * width;
                for (int i = 0; i < width; i++)
                {
                    colors[dst + i] = new Color(
                        rgba[src] / 255f, rgba[src + 1] / 255f, rgba[src + 2] / 255f, rgba[src + 3] / 255f);
                    src += 4;
                }
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Point filtering and clamping keep each source pixel sharp when scaled and stop
            // sampling from wrapping across the texture edges.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(colors);
            texture.Apply(false);
            return texture;
        }

        // PNG -> RGBA 32 bits, une ligne de haut en bas. Lève si le fichier
        // n'est pas un PNG utilisable.
        public static byte[] Decode(byte[] png, out int width, out int height)
        {
            // Requires at least the eight signature bytes and checks the first four; chunk parsing
            // then starts at offset 8.
            if (png.Length < 8 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71)
            {
                throw new InvalidDataException("pas un PNG");
            }

            width = height = 0;
            int colorType = -1;
            byte[] palette = null;
            byte[] alpha = null;
            int channels;
            var idat = new MemoryStream();
            try
            {
                int position = 8;
                // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte
                // CRC. The loop stops at IEND or when fewer than 8 bytes remain for a chunk
                // header.
                while (position + 8 <= png.Length)
                {
                    int length = ReadInt(png, position);
                    string type = System.Text.Encoding.ASCII.GetString(png, position + 4, 4);
                    int data = position + 8;
                    // A length of 2^31 or more reads back negative from ReadInt and is rejected
                    // here, as is data running past the end of the buffer.
                    if (length < 0 || data + length > png.Length)
                    {
                        throw new InvalidDataException("PNG tronqué");
                    }

                    if (type == "IHDR")
                    {
                        width = ReadInt(png, data);
                        height = ReadInt(png, data + 4);
                        colorType = png[data + 9];
                        // IHDR bytes 8 and 12 are bit depth and interlace method. Only depth 8 and
                        // method 0 pass, which lets every later step treat one sample as one byte.
                        if (png[data + 8] != 8 || png[data + 12] != 0)
                        {
                            throw new NotSupportedException("PNG 8 bits non entrelacé attendu");
                        }
                    }
                    else if (type == "PLTE")
                    {
                        palette = png.AsSpan(data, length).ToArray();
                    }
                    else if (type == "tRNS")
                    {
                        alpha = png.AsSpan(data, length).ToArray();
                    }
                    else if (type == "IDAT")
                    {
                        // Image data may be split over several IDAT chunks; their data is
                        // concatenated because together they form a single zlib stream.
                        idat.Write(png, data, length);
                    }
                    else if (type == "IEND")
                    {
                        break;
                    }

                    // Skips past the data and its trailing 4-byte CRC to the next chunk header.
                    position = data + length + 4;
                }

                // Gives the samples per pixel, which at 8-bit depth is also bytes per pixel.
                // Without an IHDR, colorType is still -1 and this throws before the size check
                // below.
                channels = colorType switch
                {
                    0 => 1, // gris
                    2 => 3, // RGB
                    3 => 1, // palette
                    4 => 2, // gris + alpha
                    6 => 4, // RGBA
                    _ => throw new NotSupportedException($"type de couleur PNG {colorType}"),
                };
                if (width <= 0 || height <= 0)
                {
                    throw new InvalidDataException("PNG sans en-tête");
                }

                if (colorType == 3 && palette == null)
                {
                    throw new InvalidDataException("PNG sans palette");
                }

                int stride = width * channels;
                // Each row is preceded by one filter-type byte: a 3-pixel RGB image has stride 9
                // and 10 raw bytes per row.
                var raw = new byte[(stride + 1) * height];
                idat.Position = 0;
                using (var inflate = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    // Read may return fewer bytes than asked, so this loops until the buffer is
                    // full. A stream that ends early throws, and bytes beyond the expected size
                    // are left unread.
                    for (int offset = 0; offset < raw.Length;)
                    {
                        int read = inflate.Read(raw, offset, raw.Length - offset);
                        if (read <= 0)
                        {
                            throw new InvalidDataException("données PNG incomplètes");
                        }

                        offset += read;
                    }
                }

                // Défiltrage (filtres 0..4).
                var pixels = new byte[stride * height];
                for (int row = 0; row < height; row++)
                {
                    int filter = raw[row * (stride + 1)];
                    int src = row * (stride + 1) + 1;
                    int dst = row * stride;
                    // above is negative for row 0, but it is only read when row > 0.
                    int above = dst - stride;
                    for (int i = 0; i < stride; i++)
                    {
                        // left and upLeft step back by channels bytes, which is the same sample of
                        // the previous pixel. Neighbors that don't exist on the first row or
                        // column count as 0.
                        int left = i >= channels ? pixels[dst + i - channels] : 0;
                        int up = row > 0 ? pixels[above + i] : 0;
                        int upLeft = row > 0 && i >= channels ? pixels[above + i - channels] : 0;
                        // The average filter uses integer division, so left 255 and up 0 give 127.
                        int delta = filter switch
                        {
                            0 => 0,
                            1 => left,
                            2 => up,
                            3 => (left + up) / 2,
                            4 => Paeth(left, up, upLeft),
                            _ => throw new InvalidDataException($"filtre PNG {filter}"),
                        };
                        // The byte cast wraps the sum modulo 256: raw 200 with delta 100 gives 44.
                        pixels[dst + i] = (byte)(raw[src + i] + delta);
                    }
                }

                // RGBA data is already in the output layout, so the unfiltered buffer is returned
                // as is.
                if (colorType == 6)
                {
                    return pixels;
                }

                // Tout -> RGBA.
                var rgba = new byte[width * height * 4];
                for (int pixel = 0, source = 0, target = 0; pixel < width * height; pixel++, source += channels, target += 4)
                {
                    switch (colorType)
                    {
                        case 0:
                            rgba[target] = rgba[target + 1] = rgba[target + 2] = pixels[source];
                            rgba[target + 3] = 255;
                            break;
                        case 2:
                            rgba[target] = pixels[source];
                            rgba[target + 1] = pixels[source + 1];
                            rgba[target + 2] = pixels[source + 2];
                            rgba[target + 3] = 255;
                            break;
                        case 3:
                            int index = pixels[source];
                            // Each palette entry is 3 bytes; an index whose entry lies past the
                            // PLTE data throws.
                            if (index * 3 + 2 >= palette.Length)
                            {
                                throw new InvalidDataException("couleur hors palette");
                            }

                            rgba[target] = palette[index * 3];
                            rgba[target + 1] = palette[index * 3 + 1];
                            rgba[target + 2] = palette[index * 3 + 2];
                            // tRNS is only consulted for palette images, and indices beyond its
                            // length are opaque.
                            rgba[target + 3] = alpha != null && index < alpha.Length ? alpha[index] : (byte)255;
                            break;
                        case 4:
                            rgba[target] = rgba[target + 1] = rgba[target + 2] = pixels[source];
                            rgba[target + 3] = pixels[source + 1];
                            break;
                    }
                }

                return rgba;
            }
            finally
            {
                idat?.Dispose();
            }
        }

        /// <summary>
        /// Big-endian 32-bit read; a top byte of 0x80 or more yields a negative int.
        /// </summary>
        private static int ReadInt(byte[] bytes, int offset) =>
            (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];

        private static int Paeth(int left, int up, int upLeft)
        {
            int p = left + up - upLeft;
            int a = Math.Abs(p - left);
            int b = Math.Abs(p - up);
            int c = Math.Abs(p - upLeft);
            // Paeth predictor: it picks the neighbor closest to left + up − upLeft and prefers
            // left, then up, on ties. With left 10, up 20 and upLeft 15, p = 15 and the distances
            // are 5, 5 and 0, so upLeft wins.
            return a <= b && a <= c ? left : b <= c ? up : upLeft;
        }
    }
}
