using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    /// <summary>
    /// Maps the id that the outside world knows a measurement by to its tile set.
    /// </summary>
    public class TileSetIdLookup
    {
        public TileSetIdLookup(Guid externalId, Guid tileSetId)
        {
            ExternalId = externalId;
            TileSetId = tileSetId;
        }

        public Guid ExternalId { get; }

        public Guid TileSetId { get; }
    }
}
