/*
 * Wraps one open SQLite connection to a measurement database and exposes three tables as EntitySet
 * instances, whose loaders and keys are set up in the constructor. Each set reads its rows with
 * SELECT * the first time it is used. SaveChanges deletes the keys of removed entities and
 * rewrites every loaded entity with INSERT OR REPLACE, all inside one transaction. Guids are
 * stored as strings and parsed back, and reals are read with the invariant culture. Disposing the
 * context disposes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;
using Nano.BasicTypes.Models.SegmentationSettings;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Report.Types;

namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>
    /// A connection to a measurement's database, with its tables as entity sets.
    /// </summary>
    public class XRayDbContext : IDisposable
    {
        /// <summary>
        /// Owned by this context and closed by Dispose. DbConnection exposes it so that
        /// BatchAcquisitionWriter can run its own inserts.
        /// </summary>
        private readonly SqliteConnection _connection;

        internal XRayDbContext(SqliteConnection connection)
        {
            _connection = connection;
            // Nothing is queried here; each loader runs on first use of its set. TileSet and
            // SegmentationSettings are keyed by Id, and TileSetIdLookup by ExternalId. Find and
            // the deletes in SaveChanges use these keys.
            TileSets = new EntitySet<TileSet>(() => Read("TileSet", ReadTileSet), tileSet => tileSet.Id);
            TileSetIdLookup = new EntitySet<TileSetIdLookup>(
                () => Read("TileSetIdLookup", row => new TileSetIdLookup(Guid.Parse((string)row["ExternalId"]), Guid.Parse((string)row["TileSetId"]))),
                lookup => lookup.ExternalId);
            // Text columns use "as string", so a NULL comes back as null instead of throwing.
            AcquisitionSegmentationSettings = new EntitySet<SegmentationSettings>(
                () => Read("SegmentationSettings", row => new SegmentationSettings(Guid.Parse((string)row["Id"]), Guid.Parse((string)row["TileSetId"]),
                    row["ParticleSplitterAlgorithm"] as string, row["GrainSegmentationAlgorithm"] as string, row["Settings"] as string)),
                settings => settings.Id);
        }

        public EntitySet<TileSet> TileSets { get; }

        public EntitySet<TileSetIdLookup> TileSetIdLookup { get; }

        public EntitySet<SegmentationSettings> AcquisitionSegmentationSettings { get; }

        public DbConnection DbConnection => _connection;

        /// <summary>
        /// Runs SQL text with no parameters and outside any transaction opened by this class.
        /// </summary>
        public void ExecuteSql(string sql)
        {
            Execute(sql);
        }

        public void SaveChanges()
        {
            // One transaction covers all three sets, so a failure before Commit keeps none of the
            // writes. Within each set, removed keys are deleted before the loaded entities are
            // written. A set that was never read has no entity list and writes nothing.
            using (var transaction = _connection.BeginTransaction())
            {
                TileSets.SaveChanges(id => Delete("TileSet", "Id", id), tileSet => Write("TileSet", TileSetColumns(tileSet)));
                TileSetIdLookup.SaveChanges(id => Delete("TileSetIdLookup", "ExternalId", id), lookup => Write("TileSetIdLookup",
                    new Dictionary<string, object> { { "ExternalId", lookup.ExternalId }, { "TileSetId", lookup.TileSetId } }));
                AcquisitionSegmentationSettings.SaveChanges(id => Delete("SegmentationSettings", "Id", id), settings => Write("SegmentationSettings",
                    new Dictionary<string, object>
                    {
                        { "Id", settings.Id },
                        { "TileSetId", settings.TileSetId },
                        { "ParticleSplitterAlgorithm", settings.ParticleSplitterAlgorithm },
                        { "GrainSegmentationAlgorithm", settings.GrainSegmentationAlgorithm },
                        { "Settings", settings.Settings }
                    }));
                transaction.Commit();
            }
        }

        /// <summary>
        /// Stores the image size of the tile set and its tiles, in place of those stored before.
        /// </summary>
        public void SetStitchInformation(TileSet tileSet, StitchInformation stitchInformation)
        {
            // Old StitchTile rows for the tile set are deleted first, so tiles missing from the
            // new information do not linger. The StitchInformation row is written with INSERT OR
            // REPLACE rather than deleted. Both steps share one transaction.
            using (var transaction = _connection.BeginTransaction())
            {
                Delete("StitchTile", "TileSetId", tileSet.Id);
                Write("StitchInformation", new Dictionary<string, object>
                {
                    { "TileSetId", tileSet.Id },
                    { "ImageWidth", stitchInformation.ImageSize.Width },
                    { "ImageHeight", stitchInformation.ImageSize.Height }
                });
                // A tile key can hold several regions, and each region gets its own row with the
                // tile coordinate repeated. For example, a tile at (2,3) with two regions writes
                // two rows with TileX 2 and TileY 3.
                foreach (var tile in stitchInformation.TileRegions)
                {
                    foreach (var region in tile.Value)
                    {
                        Write("StitchTile", new Dictionary<string, object>
                        {
                            { "TileSetId", tileSet.Id },
                            { "TileX", tile.Key.TileCoordinate.X },
                            { "TileY", tile.Key.TileCoordinate.Y },
                            { "X", region.X },
                            { "Y", region.Y },
                            { "Width", region.Width },
                            { "Height", region.Height }
                        });
                    }
                }

                transaction.Commit();
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private static TileSet ReadTileSet(IDataRecord row)
        {
            // NaN is passed for MnFWHMKeV and BackgroundBseThreshold only to satisfy the
            // constructor. The initializer below overwrites both with the stored value or null.
            var tileSet = new TileSet(Guid.Parse((string)row["Id"]), new SystemConfiguration(row["XrayDetector"] as string),
                Real(row, "MacroMicronsPerPixel"), double.NaN, Real(row, "BsePixelSpacingMicrons"), double.NaN,
                Real(row, "BseDwellMicroseconds"), Real(row, "EdsDwellMilliseconds"), Real(row, "EdsTileSizeMicrons"),
                Real(row, "BseTileSizeMicrons"), Convert.ToInt32(row["TileSizePixels"]), Real(row, "MicronWidth"), Real(row, "MicronHeight"))
            {
                MnFWHMKeV = NullableReal(row, "MnFWHMKeV"),
                BackgroundBseThreshold = NullableReal(row, "BackgroundBseThreshold"),
                MeasurementMode = (TileSet.MeasurementModes)Convert.ToInt32(row["MeasurementMode"]),
                AdditionalTags = row["AdditionalTags"] as string,
                Description = row["Description"] as string,
                Sample = row["Sample"] as string,
                Survey = row["Survey"] as string,
                ElapsedAcquisitionTime = Real(row, "ElapsedAcquisitionTime"),
                MeasurementStartTime = DateTime.Parse((string)row["MeasurementStartTime"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                SizeFraction = row["SizeFraction"] as string,
                Replicate = row["Replicate"] as string
            };
            // PixelsXrayed has a private setter, so it is set through its method after
            // construction.
            tileSet.SetPixelsXrayed(Convert.ToInt32(row["PixelsXrayed"]));
            return tileSet;
        }

        private static double Real(IDataRecord row, string column)
        {
            // For properties that are plain doubles, NULL becomes NaN; a NULL MicronWidth reads as
            // NaN.
            return NullableReal(row, column) ?? double.NaN;
        }

        private static double? NullableReal(IDataRecord row, string column)
        {
            // A value stored as text is parsed with the invariant culture, so "0.5" reads as 0.5
            // whatever the thread culture.
            return row[column] is DBNull ? (double?)null : Convert.ToDouble(row[column], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// These column names must match the ones ReadTileSet reads. Execute writes a null
        /// XrayDetector, MnFWHMKeV or BackgroundBseThreshold as NULL.
        /// </summary>
        private static Dictionary<string, object> TileSetColumns(TileSet tileSet)
        {
            return new Dictionary<string, object>
            {
                { "Id", tileSet.Id },
                { "XrayDetector", tileSet.SemConfiguration?.XrayDetector },
                { "MacroMicronsPerPixel", tileSet.MacroMicronsPerPixel },
                { "MnFWHMKeV", tileSet.MnFWHMKeV },
                { "BsePixelSpacingMicrons", tileSet.BsePixelSpacingMicrons },
                { "BackgroundBseThreshold", tileSet.BackgroundBseThreshold },
                { "BseDwellMicroseconds", tileSet.BseDwellMicroseconds },
                { "EdsDwellMilliseconds", tileSet.EdsDwellMilliseconds },
                { "EdsTileSizeMicrons", tileSet.EdsTileSizeMicrons },
                { "BseTileSizeMicrons", tileSet.BseTileSizeMicrons },
                { "TileSizePixels", tileSet.TileSizePixels },
                { "MicronWidth", tileSet.MicronWidth },
                { "MicronHeight", tileSet.MicronHeight },
                { "PixelsXrayed", tileSet.PixelsXrayed },
                { "MeasurementMode", (int)tileSet.MeasurementMode },
                { "AdditionalTags", tileSet.AdditionalTags },
                { "Description", tileSet.Description },
                { "Sample", tileSet.Sample },
                { "Survey", tileSet.Survey },
                { "ElapsedAcquisitionTime", tileSet.ElapsedAcquisitionTime },
                { "MeasurementStartTime", tileSet.MeasurementStartTime.ToString("o", CultureInfo.InvariantCulture) },
                { "SizeFraction", tileSet.SizeFraction },
                { "Replicate", tileSet.Replicate }
            };
        }

        private IEnumerable<T> Read<T>(string table, Func<IDataRecord, T> readRow)
        {
            using (var command = _connection.CreateCommand())
            {
                // SQL cannot take a table name as a parameter, so the name is concatenated. Only
                // fixed names from this class reach here.
                command.CommandText = "SELECT * FROM " + table;
                using (var reader = command.ExecuteReader())
                {
                    // All rows are copied into a list before the reader and command are disposed,
                    // so the caller enumerates them after the query has closed.
                    var rows = new List<T>();
                    while (reader.Read())
                    {
                        rows.Add(readRow(reader));
                    }

                    return rows;
                }
            }
        }

        private void Write(string table, Dictionary<string, object> columns)
        {
            // Builds the column list and the @-named placeholders from the same key order. Keys Id
            // and TileSetId give "INSERT OR REPLACE INTO T (Id, TileSetId) VALUES (@Id,
            // @TileSetId)". A row that clashes on a unique key is replaced, so rewriting an
            // unchanged entity adds no duplicate.
            Execute(string.Format("INSERT OR REPLACE INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", columns.Keys),
                string.Join(", ", columns.Keys.Select(column => "@" + column))), columns);
        }

        private void Delete(string table, string keyColumn, object key)
        {
            // The key column is also the parameter name, as in DELETE FROM TileSet WHERE Id = @Id.
            Execute(string.Format("DELETE FROM {0} WHERE {1} = @{1}", table, keyColumn), new Dictionary<string, object> { { keyColumn, key } });
        }

        private void Execute(string sql, Dictionary<string, object> parameters = null)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                // A missing dictionary counts as empty, so ExecuteSql runs its text with no
                // parameters.
                foreach (var parameter in parameters ?? new Dictionary<string, object>())
                {
                    // Guids are bound as strings to match the Guid.Parse calls that read them
                    // back; other values pass unchanged.
                    var value = parameter.Value is Guid ? parameter.Value.ToString() : parameter.Value;
                    // Null becomes DBNull.Value, because ADO.NET treats a null parameter value as
                    // unset rather than as SQL NULL.
                    command.Parameters.AddWithValue("@" + parameter.Key, value ?? DBNull.Value);
                }

                command.ExecuteNonQuery();
            }
        }
    }
}
