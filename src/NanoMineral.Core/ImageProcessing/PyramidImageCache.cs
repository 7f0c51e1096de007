using System.Collections.Generic;

namespace ImageProcessing
{
    /// <summary>
    /// Holds the tiles of a pyramid in memory while it is built.
    /// </summary>
    public class PyramidImageCache
    {
        private readonly Dictionary<(int level, int x, int y), byte[]> _tiles = new Dictionary<(int level, int x, int y), byte[]>();

        /// <returns>The tile's pixels, row by row; a new tile is black.</returns>
        public byte[] GetTile(int level, int x, int y, int tileSize)
        {
            if (!_tiles.TryGetValue((level, x, y), out var tile))
            {
                tile = new byte[tileSize * tileSize];
                _tiles.Add((level, x, y), tile);
            }

            return tile;
        }

        public void Clear()
        {
            _tiles.Clear();
        }
    }
}
