/*
 * Opens a Qemscan measurement from its nxd file, brings older on-disk layouts and the x-ray
 * database up to date, and decides whether the measurement still needs importing. CreateAndMigrate
 * builds every instance. It first reshapes legacy folders beside the nxd file and then fixes the
 * '<name>-data' folder as the home of the x-ray file. Next it takes the measurement guid from the
 * x-ray file name recorded in the nxd or, for an empty nxd, from the tile set in the migrated
 * database, and moves the x-ray file into place. Each database migration raises an event that is
 * forwarded to the static MigrationIsAboutToHappen event.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using Nano.Utils.Common.Databases;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MigrationEventHandler = System.EventHandler<Nano.Utils.Common.Databases.MigrationEventArgs>;

namespace Nano.Data.Import.Qemscan
{
    public class QemScanDataSource : IMeasurementDataSource
    {
        // The main data folder in maps 3.14 - 3.16. I.e. nxd file is called "measurement.nxd" and the folder is called "data"
        private const string DataSubfolderPrefixMaps314toMaps316 = "data";

        // The main data folder in maps 3.17. I.e. nxd file is called "measurement.nxd" and the folder is called "results"
        private const string DataSubfolderPrefixMaps317 = "results";

        // the pre maps 3.14 xray data file
        private const string XrayDatabaseFilename = "XrayData.isdx";

        // the maps 3.14 xray data file
        private const string XrayDatabase = "XrayData.db";

        /// <summary>
        /// Static, so one subscription hears migrations for every data source; the sender is the
        /// data source whose folder is being migrated.
        /// </summary>
        public static event MigrationEventHandler MigrationIsAboutToHappen;

        public static async Task<QemScanDataSource> CreateAndMigrate(string fileName, IFileSystem fileSystem, IXRayDbContextFactoryFactory xRayDbContextFactoryFactory, IMessageDisplayer messageDisplayer)
        {
            // MeasurementStartDate starts at MinValue and is only replaced once the x-ray file is
            // in its final place.
            var dataSource = new QemScanDataSource { MeasurementStartDate = DateTime.MinValue };
            // Must run before the data folder is checked, because it may rename or delete the
            // folders that check looks at.
            TryConvertingDataFolderStructureFromBeforeMaps318(fileName, fileSystem);
            var isImportRequired = false;
            // For C:\m\sample.nxd this is C:\m\sample-data; a folder that has to be created here
            // means nothing was imported yet.
            dataSource.DataFolder = GetProcessedSubfolder(fileName);
            if (!fileSystem.DirectoryExists(dataSource.DataFolder))
            {
                isImportRequired = true;
                fileSystem.CreateDirectory(dataSource.DataFolder);
            }

            dataSource.DisplayName = Path.GetFileNameWithoutExtension(fileName);
            dataSource.NxdFileName = fileName;
            dataSource.XRayFile = Path.Combine(dataSource.DataFolder, XrayDatabaseFilename);
            // Needs DataFolder and NxdFileName set first: the guid lookup reads the nxd file and
            // migrates the database inside DataFolder.
            var measurementDetails = await dataSource.GetMeasurementGuid(fileSystem, xRayDbContextFactoryFactory, messageDisplayer);
            dataSource.TileSetId = measurementDetails.MeasurementGuid;
            string oldXrayFile = measurementDetails.LegacyXrayFilename;
            dataSource.TileSetName = dataSource.TileSetId.ToString();

            // Moving the x-ray file into the data folder, or removing a leftover copy of it, also
            // marks the measurement for import.
            isImportRequired |= MoveXrayFileToDataFolder(fileSystem, dataSource.XRayFile, oldXrayFile);
            // Read after the move, since before it the file may exist only at its legacy location.
            dataSource.MeasurementStartDate = fileSystem.GetLastModifiedDate(dataSource.XRayFile);
            if (!isImportRequired)
            {
                var nxdFileSize = fileSystem.GetFileSize(fileName);
                // A zero-length nxd is the case where the guid came from the existing database, so
                // only a non-empty nxd asks for import here.
                isImportRequired |= nxdFileSize > 0;
            }

            if (!isImportRequired)
            {
                // Runs only when nothing above demanded an import; it fills the tile set id lookup
                // in the existing database.
                var populateAttempted = PopulateExternalIdIfEmpty(xRayDbContextFactoryFactory, dataSource.DataFolder);
                dataSource.IsImportRequired = !populateAttempted;
            }

            // The final flag comes from the accumulated checks: a newly created data folder, a
            // moved or removed x-ray file, or a non-empty nxd.
            dataSource.IsImportRequired = isImportRequired;

            return dataSource;
        }

        /// <summary>
        /// Keeps only the x-ray file from the old 'data' folder: it replaces any copy in the
        /// '-data' folder, and then the whole 'data' folder is deleted.
        /// </summary>
        private static void RecoverFromPartialQemscanPreMaps318Import(string nxdFilename, IFileSystem fileSystem)
        {
            var preMaps318Folder = GetProcessedSubfolderPreMaps318(nxdFilename);
            var maps318Folder = GetProcessedSubfolder(nxdFilename);
            var preMaps318FolderXrayDatabaseFilename = Path.Combine(preMaps318Folder, XrayDatabaseFilename);

            if (!fileSystem.DirectoryExists(maps318Folder))
            {
                fileSystem.CreateDirectory(maps318Folder);
            }

            if (fileSystem.FileExists(preMaps318FolderXrayDatabaseFilename))
            {
                var maps318XrayDatabaseFilename = Path.Combine(maps318Folder, XrayDatabaseFilename);
                if (fileSystem.FileExists(maps318XrayDatabaseFilename))
                {
                    // MoveFile is given a free destination, so an existing copy is deleted first
                    // and the old folder's file wins.
                    fileSystem.DeleteFile(maps318XrayDatabaseFilename);
                }

                fileSystem.MoveFile(preMaps318FolderXrayDatabaseFilename, maps318XrayDatabaseFilename);
            }

            fileSystem.DeleteDirectory(preMaps318Folder, true);
        }

        /// <summary>
        /// Three layouts are handled for C:\m\sample.nxd: C:\m\sample-results with
        /// C:\m\XrayData.db, which are simply deleted; C:\m\data; and the current C:\m\sample-data.
        /// </summary>
        private static void TryConvertingDataFolderStructureFromBeforeMaps318(string nxdFilename, IFileSystem fileSystem)
        {
            var maps317Folder = GetProcessedSubfolderMaps317(nxdFilename);
            var preMaps318Folder = GetProcessedSubfolderPreMaps318(nxdFilename);
            var maps318Folder = GetProcessedSubfolder(nxdFilename);

            if (fileSystem.DirectoryExists(maps317Folder))
            {
                fileSystem.DeleteDirectory(maps317Folder, true);
                var xrayDbFilename = Path.Combine(Path.GetDirectoryName(nxdFilename), XrayDatabase);
                if (fileSystem.FileExists(xrayDbFilename))
                {
                    fileSystem.DeleteFile(xrayDbFilename);
                }
            }

            if (!fileSystem.DirectoryExists(preMaps318Folder))
            {
                return;
            }

            // With a non-empty nxd only the x-ray file is carried over from 'data'; otherwise the
            // whole 'data' folder becomes the new '-data' folder.
            if (fileSystem.GetFileSize(nxdFilename) > 0)
            {
                // when the nxd filesize is greater than zero then it should be complete
                // however at this point maps318 folder should not exist and the preMaps318 folder does

                // Also note: because nothing really depends on the timestamp of the folder we dont need to fixup the folder timestamp after we move the folder
                // however there is a store procedure that will notice that there are no tilesets and will fixup the ImportTimeStamp field
                RecoverFromPartialQemscanPreMaps318Import(nxdFilename, fileSystem);
                return;
            }

            if (fileSystem.DirectoryExists(maps318Folder))
            {
                // RenameDirectory needs a free target, so a stale '-data' folder is removed before
                // the rename.
                fileSystem.DeleteDirectory(maps318Folder, true);
            }

            fileSystem.RenameDirectory(preMaps318Folder, maps318Folder);
        }

        /// <summary>
        /// Returns false only when the database has no tile set; an existing lookup row, or one
        /// added here mapping the first tile set id to itself, gives true.
        /// </summary>
        private static bool PopulateExternalIdIfEmpty(IXRayDbContextFactoryFactory xRayDbContextFactoryFactory, string dataFolder)
        {
            // Exclusive read-write so the check and the insert happen on one connection; the using
            // block releases it on every return path.
            using (var db = xRayDbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(dataFolder).Connect(DbConnectMode.ExclusiveReadWrite))
            {
                if (db.TileSetIdLookup.Any())
                {
                    return true;
                }
                
                var tileSet = db.TileSets.FirstOrDefault();
                if (tileSet == null)
                {
                    return false;
                }
                
                var idLookup = new TileSetIdLookup(tileSet.Id, tileSet.Id);
                db.TileSetIdLookup.Add(idLookup);
                db.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Private so that instances only come from CreateAndMigrate, which fills every path and
        /// id.
        /// </summary>
        private QemScanDataSource()
        {
        }

        /// <returns>True if file was moved</returns>
        private static bool MoveXrayFileToDataFolder(IFileSystem fileSystem, string destinationFilename, string sourceFilename)
        {
            // Result true when the destination was missing and a file was moved in, or when a
            // leftover source was removed; both count as needing import.
            bool wasMoved = false;
            if (!fileSystem.FileExists(destinationFilename))
            {
                wasMoved = true;
                if (fileSystem.FileExists(sourceFilename))
                {
                    fileSystem.MoveFile(sourceFilename, destinationFilename);
                }
                else
                {
                    // try find the file in the data folder
                    FileInfo xrayFileInfo = new FileInfo(sourceFilename);
                    // Fallback: looks for XrayData.isdx in the source file's directory, e.g.
                    // C:\x\XrayData.isdx for C:\x\abc_1.isdx.
                    var xrayDataExport = Path.Combine(xrayFileInfo.Directory.FullName, XrayDatabaseFilename);
                    if (fileSystem.FileExists(xrayDataExport))
                    {
                        // qemscan data source likes this location for storing xray mappings
                        fileSystem.MoveFile(xrayDataExport, destinationFilename);
                    }
                    else
                    {
                        // With no destination and neither candidate present there is no x-ray data
                        // at all, so creation fails.
                        throw new FileNotFoundException("Unable to find the Qemscan xray data file " + sourceFilename);
                    }
                }
            }
            else if (fileSystem.FileExists(sourceFilename))
            {
                // The destination already holds the data, so the source copy is redundant; an
                // IOException while deleting it is ignored and the move still counts.
                wasMoved = true;
                try
                {
                    fileSystem.DeleteFile(sourceFilename);
                }
                catch (IOException) { }
            }

            return wasMoved;
        }

        public bool IsImportRequired { get; private set; }
        public DateTime MeasurementStartDate { get; private set; }

        private async Task MigrateToLatest(IXRayDbContextFactoryFactory xRayDbContextFactoryFactory, IMessageDisplayer messageDisplayer)
        {
            // The factory is created per call for this DataFolder, so the handler subscription
            // below is tied to this migration only.
            var dbContextFactory = xRayDbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(DataFolder);
            try
            {
                dbContextFactory.MigrationIsAboutToHappen += DbContextFactory_MigrationIsAboutToHappen;

                using (var xrayDbMigrationUx = new XrayDbMigrationUx(dbContextFactory))
                {
                    // Awaited so that callers read the database only after the migration attempt
                    // has finished.
                    await xrayDbMigrationUx.TryMigrate(ThreadPriority.Lowest);
                }
            }
            finally
            {
                // Unsubscribing in finally keeps the factory from holding this instance and stops
                // handlers from piling up, even when migration throws.
                dbContextFactory.MigrationIsAboutToHappen -= DbContextFactory_MigrationIsAboutToHappen;
            }
        }

        private void DbContextFactory_MigrationIsAboutToHappen(object sender, MigrationEventArgs e)
        {
            // Re-raises with this data source as sender; the null-conditional call does nothing
            // when nobody listens.
            MigrationIsAboutToHappen?.Invoke(this, e);
        }

        /// <summary>
        /// Carries the guid and the legacy x-ray file name back from GetMeasurementGuid together.
        /// </summary>
        private struct MeasurementDetails
        {
            public Guid MeasurementGuid;
            public string LegacyXrayFilename;
        }

        private async Task<MeasurementDetails> GetMeasurementGuid(IFileSystem fileSystem, IXRayDbContextFactoryFactory xRayDbContextFactoryFactory, IMessageDisplayer messageDisplayer)
        {
            var measurementDetails = new MeasurementDetails();
            
            // determine the guid used to look into the db
            var result = QemscanDataHelper.ExtractXrayFilenameFromCsvFile(NxdFileName, fileSystem, out measurementDetails.LegacyXrayFilename);
            if (result == XrayMetadataBeamVoltageParseStatus.NxdFileIsEmpty)
            {
                // An empty nxd names no legacy x-ray file, so the later move step gets a null
                // source.
                measurementDetails.LegacyXrayFilename = null;

                // Migrated before connecting so the read below sees the latest schema; First
                // throws if the database holds no tile set.
                await MigrateToLatest(xRayDbContextFactoryFactory, messageDisplayer);
                using (var db = xRayDbContextFactoryFactory.Create(DataFolder).Connect(DbConnectMode.ExclusiveReadOnly))
                {
                    // There should be one and only one tile set in here
                    measurementDetails.MeasurementGuid = db.TileSets.First().Id;
                }
            }
            else
            {
                // Example: "3f2b…c1_12.isdx" becomes "3f2b…c1_12", and cutting at the last
                // underscore leaves "3f2b…c1" for Guid.Parse. A name without an underscore is
                // parsed whole, and a non-guid name throws FormatException.
                var filename = Path.GetFileNameWithoutExtension(measurementDetails.LegacyXrayFilename);
                var index = filename.LastIndexOf('_');
                if (index >= 0)
                {
                    filename = filename.Substring(0, index);
                }

                measurementDetails.MeasurementGuid = System.Guid.Parse(filename);
                // do this at the end because migration might fail
                await MigrateToLatest(xRayDbContextFactoryFactory, messageDisplayer);
            }

            return measurementDetails;
        }

        public string DataFolder { get; internal set; }

        public Guid TileSetId { get; internal set; }

        /// <summary>
        /// The tile set guid serves as Id, MeasurementGuid, Guid() and the processed-folder prefix
        /// alike.
        /// </summary>
        public string Id => TileSetId.ToString();

        /// <summary>
        /// Unlike DisplayName, the title keeps the file extension.
        /// </summary>
        public string Title => Path.GetFileName(NxdFileName);

        public string DebugId => string.Format("NxdFile: {0}", NxdFileName);

        public string NxdFileName { get; internal set; }

        public string XRayFile { get; internal set; }

        public Guid MeasurementGuid => TileSetId;

        public string NxdLocale { get; internal set; }

        public string DisplayName { get; internal set; }

        public Guid Guid()
        {
            return TileSetId;
        }

        public string GetProcessedFolderPrefix() => Id;

        // not used. Always store in the data folder and not in a sub folder of it
        public string ProcessedFolderOverride => null;

        public string TileSetName { get; private set; }

        /// <summary>
        /// Example: with ".xmap" and ".nxd", a readable C:\a\b.xmap is moved to C:\a\b.nxd and that
        /// name is returned. The original name comes back when the extension differs (compared
        /// case-insensitively), when the headers don't parse, or when the target already exists.
        /// </summary>
        public static string UpdateFromLegacyFileExtension(IFileSystem fileSystem, string filename, string oldExtension, string newExtension)
        {
            // Without the legacy extension the file is not converted.
            if (string.Compare(Path.GetExtension(filename), oldExtension, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // source not a legacy type
                return filename;
            }

            if (!QemscanDataHelper.ParseHeaders(filename, fileSystem))
            {
                // source not a legacy type (file might not exist anymore), return original xmap file
                return filename;
            }

            // its compatible with the new loader, simply move and change the extension
            string newFilename = Path.ChangeExtension(filename, newExtension);
            if (fileSystem.FileExists(newFilename))
            {
                // xmaps in different directories can convert to the same nxd file, so leave this one as it is
                return filename;
            }

            // The file is moved rather than copied, so the legacy-named file no longer exists
            // after this call.
            fileSystem.MoveFile(filename, newFilename);
            return newFilename;
        }

        public void Initialize()
        {
        }

        private static string GetProcessedSubfolder(string nxdFilename)
        {
            // Path rules for one nxd: C:\m\sample.nxd gives C:\m\sample-data here.
            return Path.Combine(Path.GetDirectoryName(nxdFilename), Path.GetFileNameWithoutExtension(nxdFilename) + "-data");
        }

        private static string GetProcessedSubfolderPreMaps318(string nxdFilename)
        {
            // A fixed folder name, so every nxd in one directory maps to the same C:\m\data.
            return Path.Combine(Path.GetDirectoryName(nxdFilename), DataSubfolderPrefixMaps314toMaps316);
        }

        private static string GetProcessedSubfolderMaps317(string nxdFilename)
        {
            // C:\m\sample.nxd gives C:\m\sample-results, which is only ever deleted.
            return Path.Combine(Path.GetDirectoryName(nxdFilename), Path.GetFileNameWithoutExtension(nxdFilename) + "-results");
        }
    }
}
