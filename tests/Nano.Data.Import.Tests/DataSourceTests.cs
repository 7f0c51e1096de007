/*
 * Tests how opening a QEMSCAN export sets up its data folder and database. They also test how a
 * legacy .xmap file is renamed. Each test builds an export in a TestExport that it disposes at the
 * end, and writes the x-ray and nxd files that its case needs. It then opens the export and checks
 * the files and folders, the data source's guid and whether an import is still required.
 * StoreTileSet stands in for a finished import: it creates and migrates an empty database in a
 * folder and stores one tile set whose id is the measurement guid.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nano.Data.Import.Qemscan;
using Nano.Utils.Common.Databases;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Models;
using Rendario.Applications.NanoMineral.Database;
using Xunit;

namespace Nano.Data.Import.Tests
{
    public class DataSourceTests
    {
        private readonly FileSystem _fileSystem = new FileSystem();
        private readonly XRayDbContextFactoryFactory _dbFactories = new XRayDbContextFactoryFactory();

        [Fact]
        public async Task CreateAndMigrateOpensAFreshExport()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                var migrations = 0;
                EventHandler<MigrationEventArgs> countMigration = (sender, e) => migrations++;
                // The event is static, so the handler is removed in finally; left attached, it
                // would go on counting the migrations of later tests.
                QemScanDataSource.MigrationIsAboutToHappen += countMigration;
                try
                {
                    var dataSource = await export.Open();

                    Assert.Equal(TestExport.MeasurementGuid, dataSource.MeasurementGuid);
                    Assert.Equal(export.DataFolder, dataSource.DataFolder);
                    Assert.True(File.Exists(Path.Combine(export.DataFolder, "XrayData.isdx")));
                    // Opening moves the x-ray file into the data folder as XrayData.isdx, so it is
                    // gone from its first place.
                    Assert.False(File.Exists(export.XrayFile));
                    Assert.True(dataSource.IsImportRequired);
                    Assert.Equal(1, migrations);

                    // A second open finds the schema already current, so it raises no further
                    // migration and the count stays at 1.
                    await export.Open();
                    Assert.Equal(1, migrations);
                }
                finally
                {
                    QemScanDataSource.MigrationIsAboutToHappen -= countMigration;
                }
            }
        }

        [Fact]
        public async Task CreateAndMigrateReadsTheGuidOfAnImportedExportFromItsDatabase()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                await export.Open();
                StoreTileSet(export.DataFolder);
                // The nxd file is emptied after the tile set is stored, so the guid checked after
                // reopening can only come from the database.
                File.WriteAllText(export.NxdFile, string.Empty);

                var dataSource = await export.Open();

                Assert.Equal(TestExport.MeasurementGuid, dataSource.MeasurementGuid);
                Assert.False(dataSource.IsImportRequired);
                using (var db = _dbFactories.Create(export.DataFolder).Connect(DbConnectMode.ReadOnly))
                {
                    Assert.Equal(TestExport.MeasurementGuid, db.TileSetIdLookup.Single().TileSetId);
                }
            }
        }

        [Fact]
        public async Task CreateAndMigrateRecoversTheDataFolderOfAPartialMaps314Import()
        {
            using (var export = new TestExport())
            {
                export.WriteNxd(export.TwoParticles());
                // A "data" folder holding only the x-ray file and no database; opening moves the
                // file into DataFolder and removes the old folder. An import is still required
                // because no tile set is stored.
                var oldFolder = Path.Combine(export.Folder, "data");
                Directory.CreateDirectory(oldFolder);
                File.Move(export.WriteXray().XrayFile, Path.Combine(oldFolder, "XrayData.isdx"));

                var dataSource = await export.Open();

                Assert.False(Directory.Exists(oldFolder));
                Assert.True(File.Exists(Path.Combine(export.DataFolder, "XrayData.isdx")));
                Assert.True(dataSource.IsImportRequired);
            }
        }

        [Fact]
        public async Task CreateAndMigrateRenamesTheDataFolderOfAMaps314Import()
        {
            using (var export = new TestExport())
            {
                // The nxd is empty, so the guid asserted below must come from the tile set stored
                // in the old folder's database, which opening carries over to DataFolder.
                File.WriteAllText(export.NxdFile, string.Empty);
                var oldFolder = Path.Combine(export.Folder, "data");
                Directory.CreateDirectory(oldFolder);
                File.Move(export.WriteXray().XrayFile, Path.Combine(oldFolder, "XrayData.isdx"));
                StoreTileSet(oldFolder);

                var dataSource = await export.Open();

                Assert.False(Directory.Exists(oldFolder));
                Assert.True(File.Exists(Path.Combine(export.DataFolder, XRayDbContextFactoryFactory.DatabaseFilename)));
                Assert.Equal(TestExport.MeasurementGuid, dataSource.MeasurementGuid);
                Assert.False(dataSource.IsImportRequired);
            }
        }

        [Fact]
        public async Task CreateAndMigrateRemovesTheResultsOfMaps317()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                var resultsFolder = Path.Combine(export.Folder, "measurement-results");
                Directory.CreateDirectory(resultsFolder);
                // XrayData.db holds plain text, not a database; opening deletes it and the results
                // folder, whatever they hold.
                File.WriteAllText(Path.Combine(export.Folder, "XrayData.db"), "maps 3.17");

                await export.Open();

                Assert.False(Directory.Exists(resultsFolder));
                Assert.False(File.Exists(Path.Combine(export.Folder, "XrayData.db")));
            }
        }

        [Fact]
        public void UpdateFromLegacyFileExtensionRenamesAnXmapOnlyWhenItIsAnExport()
        {
            using (var export = new TestExport())
            {
                var xmap = Path.ChangeExtension(export.NxdFile, ".xmap");
                // The returned path is the file to go on with: the .xmap when it is left alone,
                // the .nxd when it is renamed.
                string Update() => QemScanDataSource.UpdateFromLegacyFileExtension(_fileSystem, xmap, ".xmap", ".nxd");

                // A file with the header "X,Y" is not taken for an export, so the .xmap keeps its
                // name.
                export.WriteNxd(export.TwoParticles(), "X,Y");
                File.Move(export.NxdFile, xmap);
                Assert.Equal(xmap, Update());

                export.WriteNxd(export.TwoParticles());
                // A valid export .xmap is still left alone while an .nxd of the same name exists.
                File.Copy(export.NxdFile, xmap, true);
                Assert.Equal(xmap, Update());

                // With the .nxd gone, the .xmap is renamed to it, and the renamed file's headers
                // parse.
                File.Delete(export.NxdFile);
                Assert.Equal(export.NxdFile, Update());
                Assert.False(File.Exists(xmap));
                Assert.True(QemscanDataHelper.ParseHeaders(export.NxdFile, _fileSystem));
            }
        }

        [Fact]
        public async Task CreateAndMigrateFailsWhenTheMigrationFails()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                Directory.CreateDirectory(export.DataFolder);
                // Text of 4096 'x' characters is not a valid database file, so the migration
                // inside Open throws a DbException, and the test expects that exception.
                File.WriteAllText(Path.Combine(export.DataFolder, XRayDbContextFactoryFactory.DatabaseFilename), new string('x', 4096));

                await Assert.ThrowsAnyAsync<DbException>(() => export.Open());
            }
        }

        [Fact]
        public void AReadOnlyConnectionCannotWrite()
        {
            using (var export = new TestExport())
            {
                // The tile set is stored in the export folder itself, which serves as a data
                // folder here.
                StoreTileSet(export.Folder);
                using (var db = _dbFactories.Create(export.Folder).Connect(DbConnectMode.ReadOnly))
                {
                    // Remove only changes the entity set in memory, so it succeeds; the delete is
                    // first sent to the database by SaveChanges, which a read-only connection
                    // refuses.
                    db.TileSets.Remove(db.TileSets.Single());

                    Assert.ThrowsAny<DbException>(() => db.SaveChanges());
                }
            }
        }

        private void StoreTileSet(string dataFolder)
        {
            var dbFactory = _dbFactories.CreateFactoryForEmptyMeasurementDb(dataFolder);
            // The empty database must be migrated before a ReadWrite connection can store a tile
            // set in its tables.
            dbFactory.Migrate();
            using (var db = dbFactory.Connect(DbConnectMode.ReadWrite))
            {
                // The tile set's id is MeasurementGuid, the value that the open tests read back as
                // the data source's guid and as the TileSetIdLookup entry.
                db.TileSets.Add(new TileSet(TestExport.MeasurementGuid, new SystemConfiguration("XFlash 5010"), 1, 0.13, 1, 100, 4, 2, 1024, 1024, 1024, 10, 10));
                db.SaveChanges();
            }
        }
    }
}
