/*
 * Checks the measurement-data side of the QEMSCAN import. This covers whether an export can be
 * imported and why not, reading the beam voltage from the x-ray file, and writing detector and
 * calibration details back to it. Each check opens the export as the application does and builds a
 * new importer or measurement-data object, so it sees the files as they are at that moment. Values
 * are written through one instance and read back through a freshly opened one, which shows they
 * reached the file.
 */
using System.IO;
using System.Threading.Tasks;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes;
using Stubs.Host;
using Xunit;

namespace Nano.Data.Import.Tests
{
    public class MeasurementDataTests
    {
        private readonly FileSystem _fileSystem = new FileSystem();

        [Fact]
        public async Task ImporterSaysWhetherAnExportCanBeImported()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                var dataSource = await export.Open();
                var xrayFile = Path.Combine(export.DataFolder, "XrayData.isdx");
                // A new importer is built for each check, so every change made to the files below
                // is seen by a freshly built one.
                NxdQemscanDataImporter Check() => new NxdQemscanDataImporter(dataSource, new LegacyCalibrationConverter(), new ParticulationRunner(), () => new XrayIO(), _fileSystem);

                var importer = Check();
                Assert.True(importer.CanImportData);
                Assert.Null(importer.ParserError);

                // The files are broken one step at a time, and after each step the test checks the
                // error that is reported.
                File.WriteAllText(xrayFile, "not an x-ray file");
                Assert.False(Check().CanImportData);
                Assert.Contains("could not be opened", Check().ParserError);

                File.Delete(xrayFile);
                Assert.Contains("is missing", Check().ParserError);

                // The x-ray file is still missing at this point, yet the header error is the one
                // reported.
                export.WriteNxd(export.TwoParticles(), "X,Y");
                Assert.Contains("the column names are incorrect", Check().ParserError);

                File.Delete(export.NxdFile);
                Assert.False(Check().CanImportData);
                // With no .nxd file, the error is the exact path followed by " does not exist".
                Assert.Equal(export.NxdFile + " does not exist", Check().ParserError);
            }
        }

        [Fact]
        public async Task GetBeamVoltageKeVReadsTheXrayFile()
        {
            using (var export = new TestExport().WriteXray())
            {
                export.WriteNxd(export.TwoParticles());
                var measurementData = await Open(export);

                // 20 is the BeamVoltageKeV value written by WriteXray.
                Assert.Equal(20, measurementData.GetBeamVoltageKeV());

                File.Delete(Path.Combine(export.DataFolder, "XrayData.isdx"));
                // A missing x-ray file surfaces as a QemscanImportException rather than as a
                // return value.
                var exception = Assert.Throws<QemscanImportException>(() => measurementData.GetBeamVoltageKeV());
                Assert.Contains("is missing", exception.Message);
            }
        }

        [Fact]
        public async Task SemConfigurationAndCalibrationAreWrittenToTheXrayFile()
        {
            // MnFwhmKeV starts empty, so the values read back can only have come from the setters
            // below.
            using (var export = new TestExport().WriteXray(mnFwhmKeV: string.Empty))
            {
                export.WriteNxd(export.TwoParticles());
                var measurementData = await Open(export);

                measurementData.MeasurementSemConfiguration = new SystemConfiguration("XFlash 6 Series");
                measurementData.MeasurementCalibrationInfo = new EdsCalibration(0.125, new LegacyCalibration(131));

                // A second, freshly opened instance reads what the setters wrote to the x-ray
                // file.
                var reopened = await Open(export);
                Assert.Equal("XFlash 6 Series", reopened.MeasurementSemConfiguration.XrayDetector);
                Assert.Equal(0.125, reopened.MeasurementCalibrationInfo.CurrentMnFwhmKv);
                Assert.Equal(131, reopened.MeasurementCalibrationInfo.SpectralEngineCalibration.MnFwhmEv);
            }
        }

        [Fact]
        public async Task ALegacyCalibrationIsConvertedIntoTheXrayFile()
        {
            using (var export = new TestExport().WriteXray(mnFwhmKeV: string.Empty, legacyMnFwhmEV: "128"))
            {
                export.WriteNxd(export.TwoParticles());

                // The legacy 128 eV comes back as 0.128 keV in the first item of the result.
                Assert.Equal(0.128, (await Open(export)).UpdateCalibrationDataFromLegacyQemscanFormat().Item1, 6);

                // A new instance reads the converted value, which shows it was saved to the file.
                Assert.Equal(0.128, (await Open(export)).MeasurementCalibrationInfo.CurrentMnFwhmKv.Value, 6);
            }
        }

        private async Task<NewQemScanMeasurementData> Open(TestExport export)
        {
            var dataSource = await export.Open();
            return new NewQemScanMeasurementData(dataSource, () => new XrayIO(), new LegacyCalibrationConverter(), new ParticulationRunner(), _fileSystem);
        }
    }
}
