/*
 * Tests the parsing of QEMSCAN .nxd exports in two parts. The first turns one comma-separated
 * pixel line into a LineData. The second finds the x-ray file named in the export, along with the
 * status reported for a bad file. Pixel lines come from TestExport.Pixel and are changed column by
 * column, so each test knows exactly which values the parser sees. The .nxd tests use only the
 * files written here, and no x-ray file is created for them.
 */
using System.IO;
using System.Linq;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes;
using Xunit;

namespace Nano.Data.Import.Tests
{
    public class ParsingTests
    {
        private readonly FileSystem _fileSystem = new FileSystem();

        [Fact]
        public void ParseCsvLineReadsThePixelsColumns()
        {
            using (var export = new TestExport())
            {
                var line = new LineData();

                // Pixel 3, 2 lies at 1000 + 3 × 2.5 = 1007.5 and 2000 + 2 × 2.5 = 2005 microns.
                Assert.Equal(LineData.ParseSummaryLineResult.Valid, line.ParseCsvLine(export.Pixel(3, 2, 7, 150.5f, 42)));

                Assert.Equal(1000 + 3 * TestExport.MicronsPerPixel, line.XMicrons);
                Assert.Equal(2000 + 2 * TestExport.MicronsPerPixel, line.YMicrons);
                Assert.Equal(3, line.XPixel);
                Assert.Equal(2, line.YPixel);
                Assert.Equal(7, line.ParticleId);
                Assert.Equal("Hematite", line.MineralName);
                Assert.Equal(export.XrayFileName, line.XrayFileName);
                Assert.Equal(150.5f, line.Bse);
                Assert.Equal(0.01f, line.LiveTime);
                Assert.Equal(42, line.XrayIndex);
                // Element arrays are indexed by atomic number: 26 is iron and 8 is oxygen.
                Assert.Equal(70f, line.ElementConcentrations[26]);
                Assert.Equal(30f, line.ElementConcentrations[8]);
                // Elements the line leaves at 0, such as uranium, read back as 0.
                Assert.Equal(0f, line.ElementConcentrations[92]);
            }
        }

        [Fact]
        public void ParseCsvLineClampsElementsToTheirRange()
        {
            using (var export = new TestExport())
            {
                var columns = export.Pixel(0, 0, 1, 100, 0).Split(',');
                columns[15] = "2500"; // C counts, at most 1000
                columns[16] = "-3"; // O counts
                columns[46 + 26 - 6] = "180"; // Fe, at most 100 %
                columns[132] = "not a number"; // U
                var line = new LineData();

                line.ParseCsvLine(string.Join(",", columns));

                // Counts are clamped to the range 0 to 1000 and concentrations to at most 100. A
                // value that does not parse reads as 0.
                Assert.Equal(1000f, line.ElementCounts[6]);
                Assert.Equal(0f, line.ElementCounts[8]);
                Assert.Equal(100f, line.ElementConcentrations[26]);
                Assert.Equal(0f, line.ElementConcentrations[92]);
            }
        }

        [Fact]
        public void ParseCsvLineRefusesALineOfTheWrongWidth()
        {
            using (var export = new TestExport())
            {
                var line = export.Pixel(0, 0, 1, 100, 0);

                // Pixel lines have 133 columns; one extra trailing column is accepted, but two are
                // not.
                Assert.Equal(LineData.ParseSummaryLineResult.IncorrectNumberOfColumns, new LineData().ParseCsvLine(line + ",0,0"));
                Assert.Equal(LineData.ParseSummaryLineResult.Valid, new LineData().ParseCsvLine(line + ",0"));
            }
        }

        [Fact]
        public void ExtractXrayFilenameFromCsvFileGivesTheXrayFilesFullPath()
        {
            using (var export = new TestExport())
            {
                export.WriteNxd(export.TwoParticles());

                // The file name in the pixel lines is joined to the .nxd file's folder, and the
                // x-ray file does not have to exist for this.
                var status = QemscanDataHelper.ExtractXrayFilenameFromCsvFile(export.NxdFile, _fileSystem, out var xrayFile);

                Assert.Equal(XrayMetadataBeamVoltageParseStatus.Success, status);
                Assert.Equal(export.XrayFile, xrayFile);
            }
        }

        [Fact]
        public void ExtractXrayFilenameFromCsvFileTellsWhatIsWrongWithTheNxd()
        {
            using (var export = new TestExport())
            {
                XrayMetadataBeamVoltageParseStatus Extract() => QemscanDataHelper.ExtractXrayFilenameFromCsvFile(export.NxdFile, _fileSystem, out _);

                // The three bad cases are checked in turn on the same path.
                File.WriteAllText(export.NxdFile, string.Empty);
                Assert.Equal(XrayMetadataBeamVoltageParseStatus.NxdFileIsEmpty, Extract());

                // Renaming one header breaks both ParseHeaders and the extraction.
                export.WriteNxd(export.TwoParticles(), TestExport.Headers.Replace("Particle ID", "Grain ID"));
                Assert.False(QemscanDataHelper.ParseHeaders(export.NxdFile, _fileSystem));
                Assert.Equal(XrayMetadataBeamVoltageParseStatus.FileContainsInvalidHeaders, Extract());

                // A version line and headers with no pixel lines pass the header check but give no
                // x-ray file name.
                export.WriteNxd(Enumerable.Empty<string>());
                Assert.True(QemscanDataHelper.ParseHeaders(export.NxdFile, _fileSystem));
                Assert.Equal(XrayMetadataBeamVoltageParseStatus.CsvFileHasNoPixelData, Extract());
            }
        }
    }
}
