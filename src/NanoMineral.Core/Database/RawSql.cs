/*
 * SQL text run directly against a measurement's SQLite database: whole-table deletes, page size
 * and compaction commands, and the lookup indexes on measured points.
 */
namespace Rendario.Applications.NanoMineral.Database
{
    public static class RawSql
    {
        public const string DeleteAllElementalClassification = "DELETE FROM ElementalClassification";

        public const string DeleteAllElementHistograms = "DELETE FROM ElementHistogram";

        public const string DeleteAllMeasuredPointSpatialLookup = "DELETE FROM MeasuredPointSpatialLookup";

        /// <summary>
        /// QuantifiedElement rows point at measured points by MeasuredPointId, so they are deleted
        /// first and none is left pointing at a removed point.
        /// </summary>
        public const string DeleteAllMeasuredPoints = "DELETE FROM QuantifiedElement; DELETE FROM MeasuredPoint";

        /// <summary>
        /// SQLite applies a new page size to an existing database only when VACUUM
        /// (CompactDatabase) rebuilds it.
        /// </summary>
        public const string PageSize64k = "PRAGMA page_size = 65536";

        public const string CompactDatabase = "VACUUM";

        public static string GenerateMeasuredPointIndex()
        {
            return "CREATE INDEX IF NOT EXISTS MeasuredPointPosition ON MeasuredPoint (TileX, TileY, PixelX, PixelY);" +
                "CREATE INDEX IF NOT EXISTS QuantifiedElementPoint ON QuantifiedElement (MeasuredPointId)";
        }
    }
}
