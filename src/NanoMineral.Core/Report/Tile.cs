using System.Drawing;

namespace Nano.Report.Types
{
    public class Tile
    {
        public Tile(Point tile, Point stage, Size size)
        {
            TileCoordinate = tile;
            Region = new Rectangle(stage, size);
        }

        public Point TileCoordinate { get; }

        /// <summary>
        /// The pixels of the image that the tile covers.
        /// </summary>
        public Rectangle Region { get; }
    }
}
