/*
 * Builds a grey-scale image pyramid in memory and writes it out as PNG tiles. Update paints
 * regions of the full-size image into level 0, clipped to the image. All pixels live in the shared
 * PyramidImageCache as 256×256 byte tiles. Save writes level 0, then averages 2×2 blocks into the
 * next level and writes that, repeating until both sides fit in one tile. It then clears the
 * cache, so any Update after Save starts again from black tiles.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace ImageProcessing
{
    /// <summary>
    /// A grey-scale image pyramid: level 0 is the full image, each level under it is halved, until one tile holds
    /// the whole image. Each level is a folder of PNG tiles named "x_y.png".
    /// </summary>
    public class GrayScalePyramid : IImagePyramid<double>
    {
        public const int TileSize = 256;

        private readonly string _folder;
        private readonly Size _size;
        private readonly PyramidImageCache _cache;

        public GrayScalePyramid(string folder, Size size, PyramidImageCache cache)
        {
            _folder = folder;
            _size = size;
            _cache = cache;
        }

        /// <param name="value">The grey level, from 0 (black) to 1 (white).</param>
        public void Update(IImageRegion region, double value)
        {
            // Values outside 0..1 are clamped, so 0.5 becomes Math.Round(127.5) = 128 and 1.7
            // becomes 255.
            var grey = (byte)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
            // Clipping keeps negative or out-of-range coordinates from landing in tiles that
            // WriteLevel never writes.
            var bounds = Rectangle.Intersect(region.Bounds, new Rectangle(Point.Empty, _size));
            for (var y = bounds.Top; y < bounds.Bottom; y++)
            {
                for (var x = bounds.Left; x < bounds.Right; x++)
                {
                    SetPixel(0, x, y, grey);
                }
            }
        }

        public void Save()
        {
            var level = 0;
            var size = _size;
            WriteLevel(level, size);
            // The loop stops once the last level written fits in one tile. For example, 1000×600
            // halves to 500×300 and then to 250×150, which gives three levels, 0 to 2.
            while (size.Width > TileSize || size.Height > TileSize)
            {
                // Rounding up keeps an odd last row or column: a width of 5 halves to 3, and the
                // last output pixel averages only the one source column that is left.
                var halved = new Size((size.Width + 1) / 2, (size.Height + 1) / 2);
                for (var y = 0; y < halved.Height; y++)
                {
                    for (var x = 0; x < halved.Width; x++)
                    {
                        // This reads level while writing level + 1 through the same cache, so
                        // every level stays in memory until the final Clear.
                        SetPixel(level + 1, x, y, Average(level, size, x * 2, y * 2));
                    }
                }

                WriteLevel(++level, size = halved);
            }

            _cache.Clear();
        }

        /// <summary>
        /// Averages up to 2×2 pixels starting at (left, top), using fewer at the right or bottom
        /// edge. The division is integer division, so 10, 11, 11 and 11 give 43 / 4 = 10.
        /// </summary>
        private byte Average(int level, Size size, int left, int top)
        {
            int sum = 0, count = 0;
            for (var y = top; y < Math.Min(top + 2, size.Height); y++)
            {
                for (var x = left; x < Math.Min(left + 2, size.Width); x++)
                {
                    sum += GetPixel(level, x, y);
                    count++;
                }
            }

            return (byte)(sum / count);
        }

        private byte GetPixel(int level, int x, int y)
        {
            // The tile index is the pixel position divided by TileSize, and the offset inside the
            // tile is row by row. So pixel (300, 10) is byte 10 * 256 + 44 of tile (1, 0).
            return _cache.GetTile(level, x / TileSize, y / TileSize, TileSize)[(y % TileSize) * TileSize + x % TileSize];
        }

        private void SetPixel(int level, int x, int y, byte grey)
        {
            _cache.GetTile(level, x / TileSize, y / TileSize, TileSize)[(y % TileSize) * TileSize + x % TileSize] = grey;
        }

        private void WriteLevel(int level, Size size)
        {
            var levelFolder = Path.Combine(_folder, level.ToString());
            Directory.CreateDirectory(levelFolder);
            for (var tileY = 0; tileY * TileSize < size.Height; tileY++)
            {
                for (var tileX = 0; tileX * TileSize < size.Width; tileX++)
                {
                    // Tiles at the right or bottom edge are cropped to the part inside the image.
                    // A level 600 pixels wide has tiles 256, 256 and 88 pixels wide.
                    var width = Math.Min(TileSize, size.Width - tileX * TileSize);
                    var height = Math.Min(TileSize, size.Height - tileY * TileSize);
                    var tile = _cache.GetTile(level, tileX, tileY, TileSize);
                    WritePng(Path.Combine(levelFolder, tileX + "_" + tileY + ".png"), tile, width, height);
                }
            }
        }

        private static void WritePng(string path, byte[] tile, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var row = new byte[width * 4];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        // The tile buffer keeps its full 256-pixel row length even when the PNG is
                        // narrower.
                        var grey = tile[y * TileSize + x];
                        // Format32bppArgb stores each pixel as B, G, R, A in memory, so grey fills
                        // the three colour bytes and index 3 is fully opaque alpha.
                        row[x * 4] = row[x * 4 + 1] = row[x * 4 + 2] = grey;
                        row[x * 4 + 3] = 255;
                    }

                    // Rows are copied one at a time because the bitmap's Stride can differ from
                    // width * 4.
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }

                bitmap.UnlockBits(data);
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
