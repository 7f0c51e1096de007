/*
 * Static helpers for reading the exported CSV and its companion X-ray file. ParseHeaders checks
 * the version line and column header. ExtractXrayFilenameFromCsvFile uses it, then reads only the
 * first data row through ReadThroughCsvData and LineData to find the X-ray file name, resolved
 * against the CSV's folder. ReadThroughCsvData streams data rows and runs a caller-supplied
 * callback on each one as a thread-pool task. It stops on cancel, an over-long line, a stopping
 * status or a row limit. The X-ray helpers open or query an IXrayIO and return what it reports.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Nano.Data.Import.Qemscan
{
    public class QemscanDataHelper
    {
        /// <summary>
        /// This is compared as a prefix of the trimmed first line, ignoring case, so text after it
        /// still passes.
        /// </summary>
        private const string ExpectedVersionLine = "iDiscover Export Version,1";

        /// <summary>
        /// Prefix of the second line: 15 fixed fields, then the 31-entry count block, then the
        /// carbon-to-uranium concentration block that LineData reads by position.
        /// </summary>
        private const string ExpectedColumnHeaders = "X(um),Y(um),X,Y,Field ID,Particle ID,Mineral ID,Mineral Name,File Name,BSE,Count Rate,Live Time,Counts,SAE Confidence,Xray Index,C,O,F,Na,Mg,Al,Si,P,S,Cl,K,Ca,Ti,V,Cr,Mn,Fe,Co,Ni,Cu,Zn,As,Ag,Sn,Sb,Ba,Ce,W,Au,Pb,Bi,C,N,O,F,Ne,Na,Mg,Al,Si,P,S,Cl,Ar,K,Ca,Sc,Ti,V,Cr,Mn,Fe,Co,Ni,Cu,Zn,Ga,Ge,As,Se,Br,Kr,Rb,Sr,Y,Zr,Nb,Mo,Tc,Ru,Rh,Pd,Ag,Cd,In,Sn,Sb,Te,I,Xe,Cs,Ba,La,Ce,Pr,Nd,Pm,Sm,Eu,Gd,Tb,Dy,Ho,Er,Tm,Yb,Lu,Hf,Ta,W,Re,Os,Ir,Pt,Au,Hg,Tl,Pb,Bi,Po,At,Rn,Fr,Ra,Ac,Th,Pa,U";

        public static XrayMetadataBeamVoltageParseStatus ExtractXrayFilenameFromCsvFile(string filename, IFileSystem fileSystem, out string xrayFilename)
        {
            // An empty file also fails ParseHeaders, so the size is checked again here to report
            // it separately from bad headers.
            if (!ParseHeaders(filename, fileSystem))
            {
                if (fileSystem.FileExists(filename) && fileSystem.GetFileSize(filename) == 0)
                {
                    xrayFilename = null;
                    return XrayMetadataBeamVoltageParseStatus.NxdFileIsEmpty;
                }
                xrayFilename = null;
                return XrayMetadataBeamVoltageParseStatus.FileContainsInvalidHeaders;
            }
            var xrayFilenameParsedFromCsvLine = false;
            var csvLineParsed = false;

            string tempXrayFilename = null;
            // The callback writes the three captured locals. With a limit of 1, only the first
            // data row reaches it, and Wait blocks until that row has been processed.
            var task = ReadThroughCsvData(filename, new ManualResetEvent(false),
                (line, bytesRead, totalFileSize) => ExtractXrayFilenameFromFirstLine(line, out xrayFilenameParsedFromCsvLine, out tempXrayFilename, out csvLineParsed),
                1); // Only read the first line.
            task.Wait();

            // This stays false only when the callback never ran, meaning no data row follows the
            // headers.
            if (!csvLineParsed)
            {
                xrayFilename = null;
                return XrayMetadataBeamVoltageParseStatus.CsvFileHasNoPixelData;
            }

            if (!xrayFilenameParsedFromCsvLine)
            {
                xrayFilename = null;
                return XrayMetadataBeamVoltageParseStatus.CouldntExtractXrayFilename;
            }

            // A row that parses but has a blank file-name field is reported the same way as an
            // unparsable row.
            if (tempXrayFilename.Trim().Length == 0)
            {
                xrayFilename = null;
                return XrayMetadataBeamVoltageParseStatus.CouldntExtractXrayFilename;
            }

            var nxdDirectory = Path.GetDirectoryName(filename);
            // Path.Combine returns the second part unchanged when it is already rooted; otherwise
            // the name is placed in the CSV's folder.
            xrayFilename = Path.Combine(nxdDirectory, tempXrayFilename);
            return XrayMetadataBeamVoltageParseStatus.Success;
        }

        public static ISemConfiguration GetSemConfigurationInfoFromIsdx(IXrayIO io)
        {
            return io.SemConfiguration;
        }

        public static IEdsSystemCalibration GetMeasurementCalibrationInfoFromIsdx(IXrayIO io)
        {
            return io.EdsCalibration;
        }

        private static SpreadSheetParseStatus ExtractXrayFilenameFromFirstLine(string line, out bool hasXrayFilenameParsedFromCsvLine, out string xrayFilename, out bool csvLineParsed)
        {
            // This is set before parsing, so any row that reaches this callback counts as present
            // even if it is rejected. In that case the caller reports CouldntExtractXrayFilename.
            csvLineParsed = true;

            hasXrayFilenameParsedFromCsvLine = false;
            xrayFilename = null;
            var ld = new LineData();
            if (ld.ParseCsvLine(line) != LineData.ParseSummaryLineResult.Valid)
            {
                // ExtractXrayFilenameFromCsvFile does not read this status; it relies on the out
                // flags.
                return SpreadSheetParseStatus.Interrupted;
            }

            hasXrayFilenameParsedFromCsvLine = true;
            xrayFilename = ld.XrayFileName;
            return SpreadSheetParseStatus.Success;
        }

        public static XrayMetadataBeamVoltageParseStatus GetXrayBeamVoltageFromExportFile(string filename, string xrayFilename, out double beamVoltageKv, Func<IXrayIO> xrayIOFactory)
        {
            // NaN is the result on every failure path.
            beamVoltageKv = double.NaN;
            if (!File.Exists(xrayFilename))
            {
                return XrayMetadataBeamVoltageParseStatus.XrayFileDoesntExist;
            }

            using (var xrayIo = xrayIOFactory())
            {
                // If opening fails, the method returns UnableToOpenXrayFile; the using block
                // disposes the IXrayIO either way.
                if (xrayIo.OpenForReading(xrayFilename))
                {
                    beamVoltageKv = xrayIo.BeamVoltageKeV;
                    return XrayMetadataBeamVoltageParseStatus.Success;
                }

                return XrayMetadataBeamVoltageParseStatus.UnableToOpenXrayFile;
            }
        }

        public static bool ParseHeaders(string filename, IFileSystem fileSystem)
        {
            // An existing zero-length file is rejected without opening it. FileMode.Open below
            // requires the file to exist.
            if (fileSystem.FileExists(filename) && fileSystem.GetFileSize(filename) == 0)
            {
                return false;
            }

            using (var fs = new FileStream(filename, FileMode.Open, FileSystemRights.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            using (var streamReader = new StreamReader(fs, Encoding.ASCII, false, 16384))
            {
                // A file with fewer than two lines fails at one of the null checks.
                var rawVersionLine = streamReader.ReadLine();
                if (rawVersionLine == null)
                {
                    return false;
                }

                if (!rawVersionLine.Trim().StartsWith(ExpectedVersionLine, StringComparison.CurrentCultureIgnoreCase))
                {
                    return false;
                }

                var columnHeader = streamReader.ReadLine();
                if (columnHeader == null)
                {
                    return false;
                }
                if (!columnHeader.Trim().StartsWith(ExpectedColumnHeaders, StringComparison.CurrentCultureIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        public static async Task<Tuple<SpreadSheetParseStatus, int>> ReadThroughCsvData(string filename, ManualResetEvent cancel, Func<string, long, long, SpreadSheetParseStatus> processLine, int maxLinesToRead)
        {
            // Tasks are queued in the order their lines were read, so statuses are consumed in
            // file order even though tasks may finish out of order.
            ConcurrentQueue<Task<SpreadSheetParseStatus>> pendingProcessingTasks = new ConcurrentQueue<Task<SpreadSheetParseStatus>>();

            int totalLinesRead = 0;
            var totalLinesParsed = 0;

            SpreadSheetParseStatus overallParseStatus;

            // The version line and column header are skipped unchecked, but they are included in
            // the line count that is returned.
            var skipOverHeadersAndVersion = 2;

            const int fileSystemCacheSize = 0x1000000; // 16MB
            using (var fs = new FileStream(filename, FileMode.Open, FileSystemRights.Read, FileShare.Read, fileSystemCacheSize, FileOptions.SequentialScan))
            using (var streamReader = new StreamReader(fs, Encoding.ASCII, false, fileSystemCacheSize))
            {
                var fileLength = streamReader.BaseStream.Length;
                for (; skipOverHeadersAndVersion > 0; skipOverHeadersAndVersion--)
                {
                    streamReader.ReadLine();
                    ++totalLinesRead;
                }

                while(!streamReader.EndOfStream)
                { 
                    if (cancel.WaitOne(0))
                    {
                        // Don't need to wait for pending tasks to cancel before exiting, since the pendingProcessingTasks
                        // local object goes out of scope when this method exits.
                        return new Tuple<SpreadSheetParseStatus, int>(SpreadSheetParseStatus.Interrupted, totalLinesRead);
                    }

                    var line = await streamReader.ReadLineAsync();
                    // A line over 32768 characters ends the read with FileCorrupted.
                    if (line.Length > 32768)
                    {
                        // Wait for the lines read before this one: the caller may go on with them.
                        await Task.WhenAll(pendingProcessingTasks);
                        return new Tuple<SpreadSheetParseStatus, int>(SpreadSheetParseStatus.FileCorrupted, totalLinesRead);
                    }

                    ++totalLinesRead;

                    // This is the position of the underlying stream, which runs ahead of the
                    // reader by whatever it has buffered. It therefore advances in buffer-sized
                    // steps rather than per line.
                    var streamPosition = streamReader.BaseStream.Position;
                    var task = Task.Run(() => processLine(line, streamPosition, fileLength));
                    pendingProcessingTasks.Enqueue(task);

                    overallParseStatus = SpreadSheetParseStatus.Success;
                    // Only completed tasks at the head of the queue are drained; a finished task
                    // behind an unfinished one waits its turn. Success and
                    // IncorrectNumberOfColumns let reading continue, and any other status returns
                    // at once.
                    while (pendingProcessingTasks.TryPeek(out var peek) && peek.IsCompleted)
                    {
                        if (pendingProcessingTasks.TryDequeue(out var dequeue))
                        {
                            overallParseStatus = dequeue.Result;
                            if ((overallParseStatus != SpreadSheetParseStatus.Success) && (overallParseStatus != SpreadSheetParseStatus.IncorrectNumberOfColumns))
                            {
                                return new Tuple<SpreadSheetParseStatus, int>(overallParseStatus, totalLinesRead);
                            }
                        }
                    }

                    // This counts lines handed to the callback, not lines that parsed. With
                    // maxLinesToRead 1, the loop stops after the first data row.
                    ++totalLinesParsed;

                    if (totalLinesParsed >= maxLinesToRead)
                    {
                        break;
                    }
                }
            }

            // Remaining tasks are waited on in file order, and the first stopping status is
            // returned. Example: two header lines and three data rows with a limit of 1 give
            // Success and a count of 3, the two headers plus one row.
            while (pendingProcessingTasks.TryDequeue(out var result))
            {
                result.Wait();
                overallParseStatus = result.Result;
                if ((overallParseStatus != SpreadSheetParseStatus.Success) && (overallParseStatus != SpreadSheetParseStatus.IncorrectNumberOfColumns))
                {
                    return new Tuple<SpreadSheetParseStatus, int>(overallParseStatus, totalLinesRead);
                }
            }
            return new Tuple<SpreadSheetParseStatus, int>(SpreadSheetParseStatus.Success, totalLinesRead);
        }
    }
}
