using System.Collections.Generic;
using System.Drawing;
using Nano.Report.Types;

namespace Rendario.Applications.NanoMineral.Report.Types
{
    /// <summary>
    /// How the tiles of a measurement make up its image.
    /// </summary>
    public class StitchInformation
    {
        public StitchInformation(Size imageSize, Dictionary<Tile, List<Rectangle>> tileRegions)
        {
            ImageSize = imageSize;
            TileRegions = tileRegions;
        }

        public Size ImageSize { get; }

        /// <summary>
        /// The parts of each tile that the image shows.
        /// </summary>
        public Dictionary<Tile, List<Rectangle>> TileRegions { get; }
    }
}
