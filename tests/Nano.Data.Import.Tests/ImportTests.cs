/*
 * Runs the QEMSCAN import end to end against a small export written into a temporary folder. It
 * then checks the database rows, the BSE pyramid tiles and the x-ray file the import leaves in the
 * data folder. Each test builds a TestExport and writes the x-ray file before the .nxd file. It
 * imports through the Import helper and reads the results back through a read-only connection. The
 * helper opens the export as the application does and fills in any arguments a test leaves out.
 * Row counts go through Count, which takes raw SQL, so a test can add a WHERE filter.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Database;
using Stubs.Host;
using Xunit;

namespace Nano.Data.Import.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so these helpers are not shared
        /// between tests.
        /// </summary>
        private readonly FileSystem _fileSystem = new FileSystem();
        private readonly XRayDbContextFactoryFactory _dbFactories = new XRayDbContextFactoryFactory();

        [Fact]
        public async Task ImportDataStoresTheMeasurement()
        {
            using (var export = new TestExport().WriteXray())
            {
                // TwoParticles spans pixels 0 to 5 across and 0 to 3 down, which gives the 6 by 4
                // image size checked below.
                export.WriteNxd(export.TwoParticles());
                var progress = new RecordingProgressDisplay();

                Assert.True(await Import(export, progress));

                using (var db = Connect(export))
                {
                    var tileSet = db.TileSets.Single();
                    Assert.Equal(TestExport.MeasurementGuid, tileSet.Id);
                    Assert.Equal(TestExport.MicronsPerPixel, tileSet.BsePixelSpacingMicrons);
                    // Width and height are the pixel extents times the 2.5 micron spacing: 6 × 2.5
                    // = 15 and 4 × 2.5 = 10 microns.
                    Assert.Equal(6 * TestExport.MicronsPerPixel, tileSet.MicronWidth);
                    Assert.Equal(4 * TestExport.MicronsPerPixel, tileSet.MicronHeight);
                    // There is one x-rayed pixel per .nxd line, and TwoParticles has four.
                    Assert.Equal(4, tileSet.PixelsXrayed);
                    Assert.Equal(119, tileSet.BackgroundBseThreshold);
                    Assert.Equal(0.13, tileSet.MnFWHMKeV.Value);
                    Assert.Equal("XFlash 5010", tileSet.SemConfiguration.XrayDetector);
                    Assert.Equal(4L, Count(db, "MeasuredPoint"));
                    // AND binds tighter than OR, so this counts every oxygen row plus the iron
                    // rows whose 70 % was stored as the fraction 0.7. That is two rows per point,
                    // eight in all.
                    Assert.Equal(8L, Count(db, "QuantifiedElement WHERE AtomicNumber = 26 AND abs(Concentration - 0.7) < 1e-6 OR AtomicNumber = 8"));
                    // A single tile 1024 pixels wide is enough to hold the 6 by 4 image.
                    Assert.Equal(1L, Count(db, "StitchTile WHERE Width = 1024"));
                    Assert.Equal(1L, Count(db, "StitchInformation WHERE ImageWidth = 6 AND ImageHeight = 4"));
                    Assert.Contains("<LoopIterations>0</LoopIterations>", db.AcquisitionSegmentationSettings.Single().Settings);
                }

                // Level 0 of the pyramid lives under a folder named after the measurement id.
                Assert.True(File.Exists(Path.Combine(export.DataFolder, "BsePyramid", TestExport.MeasurementGuid.ToString(), "0", "0_0.png")));
                // A successful import leaves the .nxd file empty; the cancel test checks that a
                // stopped import does not.
                Assert.Equal(0, new FileInfo(export.NxdFile).Length);
                var xrayFile = File.ReadAllBytes(Path.Combine(export.DataFolder, "XrayData.isdx"));
                // 0x1f 0x8b is the gzip header, so the x-ray data is written compressed.
                Assert.Equal(new byte[] { 0x1f, 0x8b }, xrayFile.Take(2));
                // Progress has to reach 100 percent by the end of the import.
                Assert.Equal(100, progress.Progress.Max());
            }
        }

        [Fact]
        public async Task ImportDataHalvesTheBsePyramidUntilOneTileHoldsTheImage()
        {
            using (var export = new TestExport().WriteXray())
            {
                // Pixels at x 0, 1 and 599 make the image 600 pixels wide but only one pixel high,
                // so only the tile count along x changes.
                export.WriteNxd(new[] { export.Pixel(0, 0, 1, 100, 0), export.Pixel(1, 0, 1, 100, 1), export.Pixel(599, 0, 2, 100, 2) });

                Assert.True(await Import(export));

                var pyramid = Path.Combine(export.DataFolder, "BsePyramid", TestExport.MeasurementGuid.ToString());
                var tiles = Directory.GetFiles(pyramid, "*.png", SearchOption.AllDirectories).Select(file => file.Substring(pyramid.Length + 1));
                // Level 0 needs three tiles across, level 1 needs two after halving to 300 pixels,
                // and level 2 needs one, where the halving stops.
                Assert.Equal(new[] { "0/0_0.png", "0/1_0.png", "0/2_0.png", "1/0_0.png", "1/1_0.png", "2/0_0.png" }, tiles.OrderBy(tile => tile));
            }
        }

        [Fact]
        public async Task ImportingAgainLeavesOneSetOfRows()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                Assert.True(await Import(export));

                // The first import emptied the .nxd file, so it has to be written again before the
                // second run.
                export.WriteNxd(export.TwoParticles());
                Assert.True(await Import(export));

                using (var db = Connect(export))
                {
                    // The second import replaces the first run's rows rather than adding to them,
                    // so the counts match a single import.
                    Assert.Single(db.TileSets);
                    Assert.Single(db.TileSetIdLookup);
                    Assert.Single(db.AcquisitionSegmentationSettings);
                    Assert.Equal(4L, Count(db, "MeasuredPoint"));
                    Assert.Equal(8L, Count(db, "QuantifiedElement"));
                    Assert.Equal(1L, Count(db, "StitchTile"));
                }
            }
        }

        [Fact]
        public async Task ImportDataRefusesADetectorOutsideTheAllowedOnes()
        {
            using (var export = new TestExport().WriteXray(detector: "Some Other EDS"))
            {
                export.WriteNxd(export.TwoParticles());

                // An unaccepted detector makes ImportData return false without writing a tile set.
                Assert.False(await Import(export));

                using (var db = Connect(export))
                {
                    Assert.Empty(db.TileSets);
                }
            }
        }

        [Fact]
        public async Task ImportDataConvertsALegacyCalibration()
        {
            // MnFwhmKeV is empty and the legacy value is 128 eV, so the import has to convert it:
            // 128 eV becomes 0.128 keV.
            using (var export = new TestExport().WriteXray(mnFwhmKeV: string.Empty, legacyMnFwhmEV: "128"))
            {
                export.WriteNxd(export.TwoParticles());

                Assert.True(await Import(export));

                using (var db = Connect(export))
                {
                    Assert.Equal(0.128, db.TileSets.Single().MnFWHMKeV.Value, 6);
                }

                // The converted value is written to the x-ray file in the data folder as well as
                // to the database.
                using (var xrayIo = new XrayIO())
                {
                    Assert.True(xrayIo.OpenForReading(Path.Combine(export.DataFolder, "XrayData.isdx")));
                    Assert.Equal(0.128, xrayIo.MnFwHmKv, 6);
                }
            }
        }

        [Fact]
        public async Task SynchronizingPutsTheTileSetsMetadataIntoTheXrayFile()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                Assert.True(await Import(export));
                var xrayFile = Path.Combine(export.DataFolder, "XrayData.isdx");
                // This replaces the imported x-ray file with one that has another detector and no
                // calibration. Only synchronizing can then bring back XFlash 5010 and 0.13 keV.
                File.WriteAllText(xrayFile, "BeamVoltageKeV=20\nXrayDetector=XFlash 5030\n");

                var dataSource = await export.Open();
                // Copies the tile set's detector and calibration from the database into the x-ray
                // file.
                new NewQemScanMeasurementData(dataSource, () => new XrayIO(), new LegacyCalibrationConverter(), new ParticulationRunner(), _fileSystem)
                    .SynchronizeTilesetAndIsdxMetadataIfConvertedFromAncientUnsupportedSystems(_dbFactories.Create(dataSource.DataFolder), TestExport.MeasurementGuid);

                using (var xrayIo = new XrayIO())
                {
                    Assert.True(xrayIo.OpenForReading(xrayFile));
                    Assert.Equal("XFlash 5010", xrayIo.SemConfiguration.XrayDetector);
                    Assert.Equal(0.13, xrayIo.MnFwHmKv, 6);
                }
            }
        }

        [Theory]
        [InlineData(DialogResult.No, false)]
        [InlineData(DialogResult.Yes, true)]
        public async Task ACorruptNxdAsksWhetherToGoOnWithPartOfIt(DialogResult answer, bool imported)
        {
            using (var export = new TestExport().WriteXray())
            {
                // A 40000-character line of nines after the valid pixels makes the .nxd file
                // corrupt partway through.
                export.WriteNxd(export.TwoParticles().Concat(new[] { new string('9', 40000) }));
                var messages = new AnsweringMessageDisplayer(answer);
                var cancel = new ManualResetEvent(false);

                // The displayer's answer decides the outcome: No stops the import and returns
                // false, while Yes imports the valid part.
                Assert.Equal(imported, await Import(export, cancel: cancel, messages: messages));

                Assert.Equal(1, messages.MessagesShown);
                // The cancel event is set only when the answer was No.
                Assert.Equal(!imported, cancel.WaitOne(0));
                if (imported)
                {
                    using (var db = Connect(export))
                    {
                        // The rows from the valid lines are stored just as they are in a clean
                        // import.
                        Assert.Equal(119, db.TileSets.Single().BackgroundBseThreshold);
                    }
                }
            }
        }

        [Theory]
        [InlineData(-1)] // before the export is read
        [InlineData(40)] // once it is read, while the points and the BSE pyramid are written
        public async Task ACancelledImportStops(double cancelAbovePercent)
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                var cancel = new ManualResetEvent(false);

                // The progress display sets the cancel event once progress passes the given
                // percentage, and the import then returns false.
                Assert.False(await Import(export, new RecordingProgressDisplay(cancel, cancelAbovePercent), cancel));

                // A stopped import leaves the .nxd file as it was, unlike a finished one, which
                // empties it.
                Assert.NotEqual(0, new FileInfo(export.NxdFile).Length);
            }
        }

        /// <summary>
        /// Any argument left null falls back to a recording display, an unset cancel event, or a
        /// displayer that answers None.
        /// </summary>
        private async Task<bool> Import(TestExport export, IProgressDisplay progress = null, ManualResetEvent cancel = null, IMessageDisplayer messages = null)
        {
            var dataSource = await export.Open(messages);
            var importer = new NxdQemscanDataImporter(dataSource, new LegacyCalibrationConverter(), new ParticulationRunner(), () => new XrayIO(), _fileSystem);
            return await importer.ImportData(_dbFactories.Create(dataSource.DataFolder), null, progress ?? new RecordingProgressDisplay(),
                cancel ?? new ManualResetEvent(false), messages ?? new AnsweringMessageDisplayer());
        }

        private XRayDbContext Connect(TestExport export)
        {
            // The connection is read-only, so checking the results cannot change them.
            return _dbFactories.Create(export.DataFolder).Connect(DbConnectMode.ReadOnly);
        }

        private static long Count(XRayDbContext db, string table)
        {
            using (var command = db.DbConnection.CreateCommand())
            {
                // table may carry a WHERE clause, and it is appended as it stands.
                command.CommandText = "SELECT COUNT(*) FROM " + table;
                // The cast needs the provider to return COUNT(*) as a 64-bit integer.
                return (long)command.ExecuteScalar();
            }
        }
    }
}
