namespace Nano.Data.Import.Qemscan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using global::ClassifiedResult.Interface.Particles;
    using global::Rendario.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;
    using global::Rendario.Applications.NanoMineral.BasicTypes;
    using global::Rendario.Applications.NanoMineral.BasicTypes.Classification;
    using global::Rendario.Applications.NanoMineral.BasicTypes.Models;
    using global::Rendario.Applications.NanoMineral.BasicTypes.QemScan;
    using global::Rendario.Applications.NanoMineral.Database;
    using global::Rendario.Applications.NanoMineral.Database.BulkInsert;
    using global::Rendario.Applications.NanoMineral.ProcessingTypes;
    using global::Rendario.Applications.NanoMineral.Report.Types;
    using global::Rendario.Applications.NanoMineral.Utils;
    using global::ImageProcessing;
    using global::ImageProcessing.ParticleProcessing.MLA;
    using global::ImageProcessing.SampleSegmentation;
    using global::Nano.BasicTypes.Models.SegmentationSettings;
    using global::Nano.Isdx.Utilities;
    using global::Nano.Report.Types;
    using global::Nano.Utils.Common.QSUtils;
    using Point = System.Drawing.Point;
    using Size = System.Drawing.Size;
    using Rectangle = System.Drawing.Rectangle;
    using Rect = System.Windows.Rect;

    public class NewQemScanMeasurementData
    {
        private readonly QemScanDataSource _measurementDataSource;
        /// <summary>
        /// Edge length in pixels of the square tiles used for the tile-set metadata, the stitch
        /// grid and the byte offsets in GetOffset.
        /// </summary>
        private const int _tileSizePixels = 1024; // Identical to legacy implementation
        /// <summary>
        /// Null until CalculateDataSize finishes its parse; holds every parsed point ordered by
        /// XrayIndex, with XRayCoordinate already recomputed from stage microns.
        /// </summary>
        private List<PixelPositionAndData> _sortedPixelPositions;

        private readonly Func<IXrayIO> _xrayIOFactory;
        private readonly ISystemLegacyConfigurationConverter _calibrationConverter;
        private readonly IParticulationRunner _particulationRunner;
        private readonly IFileSystem _fileSystem;
        private readonly bool _forceSplitQemscanParticlesOnImport;
        public string FileName { get; private set; }

        public void TruncateNxdFileToZeroBytes()
        {
            // Truncation only happens when the NXD file exists and is not already empty, so
            // calling this twice or on a missing file does nothing.
            if (_fileSystem.FileExists(FileName) && 0 < _fileSystem.GetFileSize(FileName))
            {
                _fileSystem.TruncateFileToZeroBytes(FileName);
            }
        }

        /// <summary>
        /// NaN until CalculateDataSize starts, then the largest per-line count rate seen in the
        /// CSV.
        /// </summary>
        public double MaxCountRateKcps { get; private set; }
        /// <summary>
        /// -1 marks "not loaded yet"; after a successful parse it equals the number of parsed
        /// points.
        /// </summary>
        public int PixelsXrayed { get; private set; }
        public MeasurementPropertiesNew MeasurementProperties { get; private set; }
        public string XrayFileName { get; private set; }
        /// <summary>
        /// Keyed by atomic number; keys are fixed when the parse starts, so an element outside that
        /// key list is never added.
        /// </summary>
        public IDictionary<int, float> MaxElementCounts { get; private set; }
        public IDictionary<int,float> MaxElementConcentrations { get; set; }

        /// <summary>
        /// NaN until CalculateDataSize sets it to one below the smallest BSE value; the tile set,
        /// particulation and segmentation settings all take this value.
        /// </summary>
        private double _backgroundBseThreshold = double.NaN;

        public NewQemScanMeasurementData(
            QemScanDataSource measurementDataSource,
            Func<IXrayIO> xrayIOFactory,
            ISystemLegacyConfigurationConverter calibrationConverter,
            IParticulationRunner particulationRunner,
            IFileSystem fileSystem)
        {
            _measurementDataSource = measurementDataSource;
            _xrayIOFactory = xrayIOFactory;
            _calibrationConverter = calibrationConverter;
            _particulationRunner = particulationRunner;
            _fileSystem = fileSystem;

            // May be null here; CalculateDataSize then builds it from the first CSV row's X-ray
            // file name, taken relative to the NXD file's folder.
            XrayFileName = measurementDataSource.XRayFile;
            FileName = measurementDataSource.NxdFileName;

            MaxCountRateKcps = double.NaN;
            MaxElementCounts = null;
            MaxElementConcentrations = null;
            PixelsXrayed = -1;
            // The app setting is read once per instance, so a change made after construction has
            // no effect on this import.
            _forceSplitQemscanParticlesOnImport = LoadFromAppConfigWhetherToSplitParticlesOnImport();
        }

        private static bool LoadFromAppConfigWhetherToSplitParticlesOnImport()
        {
            bool result;
            // A missing key falls back to "false"; a value bool.TryParse cannot read also gives
            // false, and it ignores case, so "True" turns splitting on.
            return bool.TryParse(
                       ConfigurationManager.AppSettings["QEMSCAN.SplitQemscanParticlesOnImport"] ?? "false",
                       out result) && result;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure: NXD existence, then header names,
        /// then whether the beam voltage can be read through the X-ray file, which also proves that
        /// file can be found and opened.
        /// </summary>
        public bool VerifyFilesExistAndHaveValidData(out string error)
        {
            if (!_fileSystem.FileExists(_measurementDataSource.NxdFileName))
            {
                error = string.Format("{0} does not exist", _measurementDataSource.NxdFileName);
                return false;
            }

            if (!QemscanDataHelper.ParseHeaders(_measurementDataSource.NxdFileName, _fileSystem))
            {
                error = "Error encountered while reading file, the column names are incorrect. Make sure you are opening a measurement exported from QEMSCAN.";
                return false;
            }

            // The voltage itself is not needed here; only the parse status matters.
            double ignoreThis;
            var parseResult = QemscanDataHelper.GetXrayBeamVoltageFromExportFile(_measurementDataSource.NxdFileName, XrayFileName, out ignoreThis, _xrayIOFactory);
            if (parseResult != XrayMetadataBeamVoltageParseStatus.Success)
            {
                error = ConvertXrayParseStatusToErrorMessage(parseResult, _measurementDataSource.NxdFileName, XrayFileName, _fileSystem);
                return false;
            }

            error = null;
            return true;
        }

        /// <exception cref="QemscanImportException"></exception>
        public double GetBeamVoltageKeV()
        {
            double beamVoltageKeV;

            // Unlike VerifyFilesExistAndHaveValidData, a failed parse here throws with the same
            // user-facing message instead of returning false.
            var parseResult = QemscanDataHelper.GetXrayBeamVoltageFromExportFile(_measurementDataSource.NxdFileName, XrayFileName, out beamVoltageKeV, _xrayIOFactory);

            if (parseResult != XrayMetadataBeamVoltageParseStatus.Success)
            {
                throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(parseResult, _measurementDataSource.NxdFileName, XrayFileName, _fileSystem));
            }

            return beamVoltageKeV;
        }

        /// <exception cref="QemscanImportException"></exception>
        private T GetMetadataFromIsdxFile<T>(Func<IXrayIO, T> doStuffWithTheXrayFile)
        {
            // The name taken from the CSV only feeds the error messages; the file that is checked
            // and opened is the XrayFileName property.
            string xrayFileName;
            var parseResult = QemscanDataHelper.ExtractXrayFilenameFromCsvFile(_measurementDataSource.NxdFileName, _fileSystem, out xrayFileName);

            if (parseResult != XrayMetadataBeamVoltageParseStatus.Success)
            {
                throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(parseResult, _measurementDataSource.NxdFileName, xrayFileName, _fileSystem));
            }

            // The delegate runs while the file is open, and the X-ray reader is disposed as soon
            // as it returns.
            using (var xrayFileIo = _xrayIOFactory.Invoke())
            {
                if (!_fileSystem.FileExists(XrayFileName))
                {
                    throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(XrayMetadataBeamVoltageParseStatus.XrayFileDoesntExist, string.Empty, xrayFileName, _fileSystem));
                }

                if (!xrayFileIo.OpenForReading(XrayFileName))
                {
                    throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(XrayMetadataBeamVoltageParseStatus.UnableToOpenXrayFile, string.Empty, XrayFileName, _fileSystem));
                }

                return doStuffWithTheXrayFile.Invoke(xrayFileIo);
            }
        }

        /// <exception cref="QemscanImportException"></exception>
        private void SetMetadataFromIsdxFile(Action<IXrayIO> doStuffWithTheXrayFile)
        {
            // Same checks as GetMetadataFromIsdxFile, but the file is opened through
            // OpenAndAppendExistingFile so the delegate can write metadata back.
            string xrayFileName;
            var parseResult = QemscanDataHelper.ExtractXrayFilenameFromCsvFile(_measurementDataSource.NxdFileName, _fileSystem, out xrayFileName);

            if (parseResult != XrayMetadataBeamVoltageParseStatus.Success)
            {
                throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(parseResult, _measurementDataSource.NxdFileName, xrayFileName, _fileSystem));
            }

            using (var xrayFileIo = _xrayIOFactory.Invoke())
            {
                if (!_fileSystem.FileExists(XrayFileName))
                {
                    throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(XrayMetadataBeamVoltageParseStatus.XrayFileDoesntExist, string.Empty, xrayFileName, _fileSystem));
                }

                if (!xrayFileIo.OpenAndAppendExistingFile(XrayFileName, true))
                {
                    throw new QemscanImportException(ConvertXrayParseStatusToErrorMessage(XrayMetadataBeamVoltageParseStatus.UnableToOpenXrayFile, string.Empty, XrayFileName, _fileSystem));
                }

                doStuffWithTheXrayFile.Invoke(xrayFileIo);
            }
        }

        /// <summary>
        /// Each get or set reopens the isdx file, so reading this twice costs two file opens; cache
        /// the value if it is needed repeatedly.
        /// </summary>
        public ISemConfiguration MeasurementSemConfiguration
        {
            // The getter opens the file read-only and hands the reader to QemscanDataHelper to
            // build the configuration.
            get { return GetMetadataFromIsdxFile(QemscanDataHelper.GetSemConfigurationInfoFromIsdx); }
            set { SetMetadataFromIsdxFile(io => io.SemConfiguration = value); }
        }

        public IEdsSystemCalibration MeasurementCalibrationInfo
        {
            get { return GetMetadataFromIsdxFile(QemscanDataHelper.GetMeasurementCalibrationInfoFromIsdx); }
            set { SetMetadataFromIsdxFile(io => io.EdsCalibration = value); }
        }

        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private static string ConvertXrayParseStatusToErrorMessage(XrayMetadataBeamVoltageParseStatus status, string nxdFileName, string xrayFileName, IFileSystem fileSystem)
        {
            // Turns a failed parse status into text for the user; Success and unknown statuses
            // throw, so callers pass only failure codes.
            switch (status)
            {
                case XrayMetadataBeamVoltageParseStatus.Success:
                    throw new ArgumentOutOfRangeException(nameof(status), @"XrayMetadataBeamVoltageParseStatus.Success is not an error");
                case XrayMetadataBeamVoltageParseStatus.FileContainsInvalidHeaders:
                    return "The NXD file selected appears to be corrupt because the file headers are missing.";
                case XrayMetadataBeamVoltageParseStatus.CouldntExtractXrayFilename:
                    return "NanoMin couldn't find the xray filename listed in the contents of the NXD file.";
                case XrayMetadataBeamVoltageParseStatus.CsvFileHasNoPixelData:
                    // File size in kilobytes, rounded up: a 1,500-byte file gives 1500/1024 =
                    // 1.46, reported as 2kb.
                    var fileSize = (int) Math.Ceiling(fileSystem.GetFileSize(nxdFileName)/1024.0);
                    return string.Format("The NXD file had no pixels stored - this could be caused by exporting data from iDiscover that did not contain raw elemental data (eg double field stitched measurement for example).\r\nThe file length is {0}kb, and generally should be quite large - values of 1kb are suspiciously small", fileSize);
                case XrayMetadataBeamVoltageParseStatus.XrayFileDoesntExist:
                    return string.Format("The X-ray file ({0}) associated with this NXD file is missing.", xrayFileName);
                case XrayMetadataBeamVoltageParseStatus.UnableToOpenXrayFile:
                    return string.Format("The X-ray file ({0}) associated with this NXD file could not be opened (it might be corrupt).", xrayFileName);

                default:
                    throw new ArgumentOutOfRangeException(nameof(status));
            }
        }

        /// <summary>
        /// Reads the whole CSV once, building the point list, the maxima and the image geometry; it
        /// returns a status, and only when that status is Success or FileCorrupted are the geometry
        /// and threshold set.
        /// </summary>
        private async Task<ParseResults> CalculateDataSize(Action<double> dataSizeProcessFn, ManualResetEvent cancel)
        {
            // An invalid header stops the load before any state is reset, so earlier maxima and
            // positions are left as they were.
            if (!QemscanDataHelper.ParseHeaders(FileName, _fileSystem))
            {
                return new ParseResults { CsvParseResult = SpreadSheetParseStatus.HeaderInvalid, TotalLinesRead = 0 };
            }

            // A concurrent queue lets the row callback add points from whatever thread
            // ReadThroughCsvData runs it on.
            var pixelPositions = new ConcurrentQueue<PixelPositionAndData>();

            MaxCountRateKcps = 0;
            PixelsXrayed = -1;
            // Every tracked element starts at zero so UpdateElementWiseMaximum has a key to
            // compare against; elements not listed here are never recorded.
            MaxElementCounts = LineData.OldSaeAtomicNumbers.ToDictionary(z => z, z => 0f);
            MaxElementConcentrations = LineData.ElementsNewSae.ToDictionary(z => z, z => 0f);

            var parseResult = await QemscanDataHelper.ReadThroughCsvData(
                FileName,
                cancel,
                (line, currentFilePosition, totalFileSize) =>
                {
                    var thisSummaryLine = new LineData();

                    // A column-count mismatch is handed back to the reader as a status, while any
                    // other invalid parse result throws.
                    var result = thisSummaryLine.ParseCsvLine(line);
                    if (result != LineData.ParseSummaryLineResult.Valid)
                    {
                        if (result == LineData.ParseSummaryLineResult.IncorrectNumberOfColumns)
                        {
                            return SpreadSheetParseStatus.IncorrectNumberOfColumns;
                        }

                        throw new ArgumentOutOfRangeException();
                    }

                    pixelPositions.Enqueue(new PixelPositionAndData(
                        thisSummaryLine.ParticleId,
                        thisSummaryLine.XMicrons,
                        thisSummaryLine.YMicrons,
                        thisSummaryLine.XPixel,
                        thisSummaryLine.YPixel,
                        thisSummaryLine.XrayIndex,
                        thisSummaryLine.LiveTime,
                        thisSummaryLine.Bse,
                        thisSummaryLine.ElementConcentrations));

                    // Only the first row can set the X-ray file name; later rows are not compared
                    // against it.
                    if (XrayFileName == null)
                    {
                        XrayFileName = Path.Combine(Path.GetDirectoryName(FileName), thisSummaryLine.XrayFileName);
                    }

                    MaxCountRateKcps = Math.Max(MaxCountRateKcps, thisSummaryLine.CountRate);
                    UpdateElementWiseMaximum(MaxElementCounts, thisSummaryLine.ElementCounts);
                    UpdateElementWiseMaximum(MaxElementConcentrations, thisSummaryLine.ElementConcentrations);


                    if (dataSizeProcessFn != null)
                    {
                        var fileSize = (double)totalFileSize;
                        // Progress is the byte position over the file size: position 250 of 1,000
                        // bytes gives 25, truncated to an int before the callback.
                        var percentComplete = currentFilePosition / fileSize * 100.0;
                        dataSizeProcessFn((int)percentComplete);
                    }

                    return SpreadSheetParseStatus.Success;
                }, int.MaxValue);


            var csvParseResult = parseResult.Item1;
            var totalLinesRead = parseResult.Item2;

            // Missing spectra return before bounds are computed, so _sortedPixelPositions and
            // MeasurementProperties stay unset.
            if (csvParseResult == SpreadSheetParseStatus.BinarySpectraMissing)
            {
                return new ParseResults { CsvParseResult = SpreadSheetParseStatus.BinarySpectraMissing, TotalLinesRead = totalLinesRead };
            }

            // if cancelled, return
            if (cancel.WaitOne(0))
            {
                return new ParseResults { CsvParseResult = SpreadSheetParseStatus.Interrupted, TotalLinesRead = totalLinesRead };
            }

            // CalculateImageBounds must run first because it sets MeasurementProperties, which
            // UpdatePixelPositionsAfterLoadComplete reads.
            _sortedPixelPositions = CalculateImageBounds(pixelPositions);

            UpdatePixelPositionsAfterLoadComplete();
            PixelsXrayed = _sortedPixelPositions.Count;
            _backgroundBseThreshold = CalculateBseThreshold(_sortedPixelPositions);

            // A corrupted file still gets its geometry and threshold from the rows read before the
            // damage, so the caller can choose to continue with partial data.
            if (csvParseResult == SpreadSheetParseStatus.FileCorrupted)
            {
                return new ParseResults { CsvParseResult = SpreadSheetParseStatus.FileCorrupted, TotalLinesRead = totalLinesRead };
            }

            // everything is successful
            return new ParseResults { CsvParseResult = SpreadSheetParseStatus.Success, TotalLinesRead = totalLinesRead };
        }

        /// <summary>
        /// Raises each destination value to the source value when the source has that key; keys
        /// missing from the source keep their value and source-only keys are ignored. Example: dest
        /// {26:3}, src {26:5, 29:1} gives {26:5}.
        /// </summary>
        private static void UpdateElementWiseMaximum(IDictionary<int, float> destList, IDictionary<int, float> srcList)
        {
            // The keys are copied to an array so the loop does not walk the live key collection
            // while values are written.
            foreach (var key in destList.Keys.ToArray())
            {
                float val;
                if (srcList.TryGetValue(key, out val))
                {
                    destList[key] = Math.Max(destList[key], val);
                }
            }
        }

        /// <summary>
        /// Runs the parse with progress reporting and maps its status to continue (true) or stop
        /// (false), asking the user what to do when the file is corrupt.
        /// </summary>
        public async Task<bool> InitialiseAndLoadMeasurementProperties(IProgressDisplay progressDisplay, ManualResetEvent cancel, IMessageDisplayer uiManager)
        {
            // File is a Qemscan X-ray file, not SEM
            progressDisplay.SetProgressState(ProgressStates.LoadingDataProgressState);

            var parseResults = await CalculateDataSize(progressDisplay.UpdateProgress, cancel);

            switch (parseResults.CsvParseResult)
            {
                case SpreadSheetParseStatus.IncorrectNumberOfColumns:
                    return false;
                case SpreadSheetParseStatus.BinarySpectraMissing:
                    return false;
                case SpreadSheetParseStatus.HeaderInvalid:
                    return false;
                case SpreadSheetParseStatus.Interrupted:
                    return false;
                case SpreadSheetParseStatus.FileCorrupted:
                    // Any answer other than No keeps the partial data and continues.
                    if (uiManager.ShowMessage(
                           string.Format("NanoMineral Warning! We detected that your .nxd file is corrupt ({0}), starting at line {1}\r\nPress 'Yes' to continue analysing with part of the file, or 'No' to stop", FileName, parseResults.TotalLinesRead),
                           "Warning!", 
                           MessageBoxButtons.YesNo, 
                           MessageBoxIcon.Hand,
                           null) != DialogResult.No)
                    {
                        return true;
                    }

                    // Setting the shared cancel event signals any other work waiting on it that
                    // the import is stopping, and the progress bar is reset to zero.
                    cancel.Set();
                    progressDisplay.UpdateProgress(0);
                    return false;
                case SpreadSheetParseStatus.Success:
                    // everything is successful
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(parseResults.ToString());
            }
        }

        /// <summary>
        /// True only after a parse has set the file names, count rate, MeasurementProperties and
        /// the sorted point list; BuildBseImagePyramid refuses to run otherwise.
        /// </summary>
        private bool CalculateDataSizeHasRun()
        {
            return FileName != null && !double.IsNaN(MaxCountRateKcps) && MeasurementProperties != null
                && XrayFileName != null && _sortedPixelPositions != null;
        }

        /// <summary>
        /// Sorts the points, finds the stage extent, estimates microns-per-pixel from the closest
        /// pixel neighbours and stores the resulting image size and bounds in
        /// MeasurementProperties.
        /// </summary>
        private List<PixelPositionAndData> CalculateImageBounds(IEnumerable<PixelPositionAndData> pixelPositions)
        {
            // First, order on the X-ray index so that
            // missing pixels don't suddenly cause the offset position to get larger
            var orderedPositions = pixelPositions.OrderBy(p => p.XrayIndex).ToList();

            // Stage coordinates are in microns, so these extents become MeasurementBoundsMicrons.
            var (minX, maxX) = orderedPositions
                .Select(p => p.StageCoordinates.X)
                .MinMax();

            var (minY, maxY) = orderedPositions
                .Select(p => p.StageCoordinates.Y)
                .MinMax();

            PixelPositionAndData prevPoint = null;
            var micronsPerPixel = double.NaN;

            // For each distance from 1 to 19, try to find a pair of points with the same particle ID on the same X/Y and off by Distance X or Y pixels
            // If we find one, then we've calculated our microns per pixel
            for (var dist = 1; dist < 20; dist++)
            {
                // Consecutive points in XrayIndex order are compared using the XRayCoordinate
                // values present at this stage, before UpdatePixelPositionsAfterLoadComplete
                // recomputes them.
                foreach (var curPoint in orderedPositions)
                {
                    if (prevPoint != null && curPoint.ParticleId == prevPoint.ParticleId)
                    {
                        // Example: two points of one particle at pixel X 10 and 12 on the same
                        // row, with stage X 100.0 and 104.0, match on the dist = 2 pass, giving
                        // 4.0 / 2 = 2.0 microns per pixel.
                        if (Math.Abs(prevPoint.XRayCoordinate.X - curPoint.XRayCoordinate.X) == dist && prevPoint.XRayCoordinate.Y == curPoint.XRayCoordinate.Y)
                        {
                            micronsPerPixel = Math.Abs(prevPoint.StageCoordinates.X - curPoint.StageCoordinates.X) / dist;
                            // This break only leaves the inner loop; the NaN check below ends the
                            // outer loop, so the smallest distance with any match wins.
                            break;
                        }
                        if (Math.Abs(prevPoint.XRayCoordinate.Y - curPoint.XRayCoordinate.Y) == dist && prevPoint.XRayCoordinate.X == curPoint.XRayCoordinate.X)
                        {
                            micronsPerPixel = Math.Abs(prevPoint.StageCoordinates.Y - curPoint.StageCoordinates.Y) / dist;
                            break;
                        }
                    }
                    prevPoint = curPoint;
                }

                if (!double.IsNaN(micronsPerPixel))
                    break;
            }

            // If this image only has one pixel in it and no microns-per-pixel could be found, then assume 1
            if (double.IsNaN(micronsPerPixel) && minX == maxX && minY == maxY)
            {
                micronsPerPixel = 1;
            }

            // Pixel counts include both end points: stage X from 100 to 104 at 2 microns per pixel
            // gives round(2) + 1 = 3 pixels.
            var imageWidthPixels = ((int)Math.Round((maxX - minX) / micronsPerPixel)) + 1;
            var imageHeightPixels = ((int)Math.Round((maxY - minY) / micronsPerPixel)) + 1;
            // The bounds origin is the smallest stage X and Y, so pixel (0,0) sits at the
            // measurement's minimum corner.
            MeasurementProperties = new MeasurementPropertiesNew
            {
                MicronsPerPixel = micronsPerPixel,
                ImageSizePixels = new Size(imageWidthPixels, imageHeightPixels),
                MeasurementBoundsMicrons = new Rect(minX, minY, maxX - minX, maxY - minY)
            };

            return orderedPositions;
        }

        /// <summary>
        /// Recompresses the X-ray file into a "_c.isdx" sibling and swaps it in only on Success; on
        /// any other result the original file is left in place.
        /// </summary>
        public void ConvertQemscanIsdxFile(
            IProgressDisplay progressDisplay,
            CancellationToken cancellationToken)
        {
            var sourceFileName = XrayFileName;
            var destinationFileName = sourceFileName + "_c.isdx";
            var isdxOperationResult = RecompressIsdxFile.CompressIsdxFile(sourceFileName, destinationFileName, progressDisplay, cancellationToken);
            if (isdxOperationResult == RecompressIsdxFile.ReturnErrorCodes.Success)
            {
                ShuffleFilesAtSuccessfulCompletion(sourceFileName, destinationFileName);
            }
        }

        /// <summary>
        /// The order keeps the original on disk until the compressed copy has its name, then
        /// removes it and stamps the new file with the original's last-modified time.
        /// </summary>
        private void ShuffleFilesAtSuccessfulCompletion(string sourceFilename, string destinationFilename)
        {
            var originalFileRenamedForDelete = sourceFilename + "_todelete.isdx";
            var originalFileLastModified = _fileSystem.GetLastModifiedDate(sourceFilename);
            _fileSystem.MoveFile(sourceFilename, originalFileRenamedForDelete);
            _fileSystem.MoveFile(destinationFilename, sourceFilename);
            _fileSystem.DeleteFile(originalFileRenamedForDelete);
            _fileSystem.SetLastModifiedDate(sourceFilename, originalFileLastModified);
        }

        /// <summary>
        /// Builds a grey-scale pyramid sized to the whole image in this measurement's pyramid
        /// folder and feeds it through an update queue.
        /// </summary>
        public void BuildBseImagePyramid(IProgressDisplay progressDisplay, ManualResetEvent cancel)
        {
            Action<double> renderBseProgress = percentComplete => progressDisplay.UpdateProgress(percentComplete);

            var bseFolder = BsePyramid.PyramidDirectory(_measurementDataSource.DataFolder, _measurementDataSource.Id);
            var size = MeasurementProperties.ImageSizePixels;

            var cache = new PyramidImageCache();
            var pyramidUpdateQueue = UpdateQueue<double>.Create(new GrayScalePyramid(bseFolder, size, cache));
            BuildBseImagePyramid(renderBseProgress, pyramidUpdateQueue, cancel);
        }

        private void ScheduleUpdate(UpdateQueue<double> pyramidUpdateQueue, IImageRegion region, double value)
        {
            pyramidUpdateQueue.Add(region, value);
        }

        /// <summary>
        /// Queues one single-pixel update per point, BSE scaled to 0..1, then flushes the queue;
        /// requires InitialiseAndLoadMeasurementProperties to have loaded the points.
        /// </summary>
        public void BuildBseImagePyramid(Action<double> renderBseProgress, UpdateQueue<double> updateQueue, ManualResetEvent cancel)
        {
            if (!CalculateDataSizeHasRun())
            {
                throw new InvalidOperationException(
                    "InitialiseAndLoadMeasurementProperties must be called before BuildBseAndElementMapImages");
            }

            // Populate the entire pyramid
            // For each pixel position, get backscatter and element counts and add to binning buffer
            int numQemscanPixelsComplete = 0;
            foreach (var qemscanPointData in _sortedPixelPositions)
            {
                // On cancel the method returns before Flush, so updates still sitting in the queue
                // are not written.
                if (cancel.WaitOne(0))
                {
                    return;
                }

                // Same rounding as UpdatePixelPositionsAfterLoadComplete, so this pixel matches
                // the point's stored XRayCoordinate.
                var pixelX = GetPixelCoordinate(qemscanPointData.StageCoordinates.X,
                    MeasurementProperties.MeasurementBoundsMicrons.X,
                    MeasurementProperties.MicronsPerPixel);

                var pixelY = GetPixelCoordinate(qemscanPointData.StageCoordinates.Y,
                    MeasurementProperties.MeasurementBoundsMicrons.Y,
                    MeasurementProperties.MicronsPerPixel);

                var region = new ImageRegion(new Point(pixelX, pixelY));

                var backScatter = qemscanPointData.Bse;

                // BSE is divided by 255: a value of 128 becomes about 0.502.
                ScheduleUpdate(updateQueue, region, backScatter / 255.0);

                // Tell user what %age complete the render is
                numQemscanPixelsComplete++;

                if (renderBseProgress != null)
                {
                    // Percent of points done, truncated: 1,234 of 10,000 points reports 12.
                    var percentComplete = 100.0 * numQemscanPixelsComplete / _sortedPixelPositions.Count;
                    renderBseProgress((int)percentComplete);
                }
            }

            updateQueue.Flush();
        }

        /// <summary>
        /// Math.Round uses round-half-to-even by default, so 2.5 maps to pixel 2 and 3.5 to pixel
        /// 4. Example: stage 104, minimum 100, 2 microns per pixel gives 2.
        /// </summary>
        private static int GetPixelCoordinate(double pixelCoordinateMicrons, double minimumMeasurementMicrons, double pixelSizeMicrons)
        {
            return (int)Math.Round(GetUnroundedPixelCoordinate(pixelCoordinateMicrons, minimumMeasurementMicrons, pixelSizeMicrons));
        }

        private void UpdatePixelPositionsAfterLoadComplete()
        {
            // Each iteration writes only its own point's XRayCoordinate and just reads the shared
            // MeasurementProperties, so the points can be updated in parallel.
            Parallel.ForEach(_sortedPixelPositions, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, point =>
            {
                var pixelX = GetPixelCoordinate(point.StageCoordinates.X,
                    MeasurementProperties.MeasurementBoundsMicrons.X,
                    MeasurementProperties.MicronsPerPixel);

                var pixelY = GetPixelCoordinate(point.StageCoordinates.Y,
                    MeasurementProperties.MeasurementBoundsMicrons.Y,
                    MeasurementProperties.MicronsPerPixel);
                point.XRayCoordinate = new Point(pixelX, pixelY);
            });
        }

        private static double GetUnroundedPixelCoordinate(double pixelCoordinateMicrons, double minimumMeasurementMicrons, double pixelSizeMicrons)
        {
            return (pixelCoordinateMicrons - minimumMeasurementMicrons) / pixelSizeMicrons;
        }

        /// <summary>
        /// Writes or refreshes the tile-set row for this import; returns false when the detector is
        /// not an allowed vendor (outside the domain check) or when legacy calibration cannot be
        /// converted.
        /// </summary>
        public bool CreateOrUpdateTileSetMetadata(IXRayDbContextFactory dbConnectionFactory, Guid tilesetGuid)
        {
            // This reads the SEM configuration from the isdx file.
            ISemConfiguration systemConfiguration = new SystemConfiguration(MeasurementSemConfiguration);

            if (!AllowedQemscanEdsVendors.Any(vendor => systemConfiguration.XrayDetectorEquals(vendor)) && !ThermofisherDomain.IsThermofisherDomain)
            {
                return false;
            }

            // BSE and EDS use the same pixel spacing because the export has one pixel grid.
            var macroMicronsPerPixel = MeasurementProperties.MicronsPerPixel;
            var bseMicronsPerPixel = macroMicronsPerPixel;
            
            // This may also write a converted FWHM back into the isdx file, and it can replace the
            // SEM configuration.
            var updatedCalibrationData = UpdateCalibrationDataFromLegacyQemscanFormat();

            if (updatedCalibrationData == null)
            {
                return false;
            }

            var mnFwhmKeV = updatedCalibrationData.Item1;
            systemConfiguration = updatedCalibrationData.Item2;

            // Full image extent in microns: 2,048 pixels at 2 microns per pixel gives 4,096
            // microns.
            var micronWidthWithoutTiling = MeasurementProperties.ImageSizePixels.Width * macroMicronsPerPixel;
            var micronHeightWithoutTiling = MeasurementProperties.ImageSizePixels.Height * macroMicronsPerPixel;

            var edsTileSizeMicrons = _tileSizePixels * macroMicronsPerPixel;
            var bseTileSizeMicrons = _tileSizePixels * bseMicronsPerPixel;

            // These fixed values are passed to the tile set and to ComputeElapsedTimeInSeconds as
            // BSE dwell in microseconds and EDS dwell in milliseconds respectively.
            const double assumedPixelDwell = 4;
            const double assumedMicroseconds = 2.0;

            var stitchInfo = GetStitchInformation(MeasurementProperties.ImageSizePixels);

            using (var dbContext = dbConnectionFactory.Connect(DbConnectMode.ReadWrite))
            {
                var ts = dbContext.TileSets.FirstOrDefault(storedTileSets => storedTileSets.Id == tilesetGuid);

                if (ts == null)
                {
                    // A new tile set takes its id argument from the data source's Guid(); the
                    // lookup above searched by tilesetGuid.
                    ts = new TileSet(_measurementDataSource.Guid(),
                        systemConfiguration,
                        macroMicronsPerPixel,
                        mnFwhmKeV,
                        bseMicronsPerPixel,
                        _backgroundBseThreshold,
                        assumedPixelDwell,
                        assumedMicroseconds,
                        edsTileSizeMicrons,
                        bseTileSizeMicrons,
                        _tileSizePixels,
                        micronWidthWithoutTiling,
                        micronHeightWithoutTiling)
                    {
                        MeasurementMode = TileSet.MeasurementModes.ManualMacroAnalysis
                    };

                    ts.SetPixelsXrayed(PixelsXrayed);
                    dbContext.TileSets.Add(ts);
                    // The new tile set is saved before its stitch information is attached.
                    dbContext.SaveChanges();

                    dbContext.SetStitchInformation(ts, stitchInfo);
                }
                else
                {
                    ts.Update(systemConfiguration,
                         macroMicronsPerPixel,
                         mnFwhmKeV,
                         bseMicronsPerPixel,
                         _backgroundBseThreshold,
                         assumedPixelDwell,
                         assumedMicroseconds,
                         edsTileSizeMicrons,
                         bseTileSizeMicrons,
                         _tileSizePixels,
                         micronWidthWithoutTiling,
                         micronHeightWithoutTiling);

                    ts.MeasurementMode = TileSet.MeasurementModes.ManualMacroAnalysis;
                    dbContext.SetStitchInformation(ts, stitchInfo);
                }

                ts.SetPixelsXrayed(PixelsXrayed);
                // Fields after this point are set the same way for new and existing tile sets,
                // overwriting any values from an earlier import.
                ts.AdditionalTags = null; // Don't populate tags on import, but reset to ensure no 'additional tags' remain present from an older qemscan.
                ts.Description = ts.Sample = ts.Survey = _measurementDataSource.Title;
                ts.ElapsedAcquisitionTime = ComputeElapsedTimeInSeconds(assumedPixelDwell, assumedMicroseconds, PixelsXrayed);
                ts.MeasurementStartTime = _measurementDataSource.MeasurementStartDate;
                ts.SizeFraction = null;
                ts.Replicate = null;

                // Remove existing tileset id lookup info first.
                foreach (var tileSetIdLookup in dbContext.TileSetIdLookup.ToList())
                {
                    dbContext.TileSetIdLookup.Remove(tileSetIdLookup);
                }

                // Then create a tileset id loookup, by tileset ID (mirrors the default life when the lookup is created manually)
                var tileSetIdLookupDefault = new TileSetIdLookup(ts.Id, ts.Id);
                dbContext.TileSetIdLookup.Add(tileSetIdLookupDefault);

                dbContext.SaveChanges();
            }

            return true;
        }

        /// <summary>
        /// Elapsed time is pixels times the per-pixel dwell in seconds, plus ten percent. With 4 µs
        /// and 2 ms, each pixel takes 0.002004 s, so 1,000,000 pixels give 2,004 s × 1.1 = 2,204.4
        /// s.
        /// </summary>
        private static double ComputeElapsedTimeInSeconds(double bseDwellTimeMicroseconds, double edsDwellTimeMilliseconds, double pixelsXrayed)
        {
            return (pixelsXrayed *
                      ((bseDwellTimeMicroseconds / 1e6) +
                       (edsDwellTimeMilliseconds / 1000.0))) * 1.1;
        }

        /// <summary>
        /// Covers the image with whole 1024-pixel tiles in row-major order, each tile stitched from
        /// just its own region; edge tiles keep their full size even when they overhang the image.
        /// </summary>
        private static StitchInformation GetStitchInformation(Size imageSizePixels)
        {
            var tileSize = new Size(_tileSizePixels, _tileSizePixels);

            // Tile counts round up: a 2,500 × 1,100 image needs 3 × 2 = 6 tiles.
            var numHorizontalTiles = (int)Math.Ceiling(imageSizePixels.Width / (double)_tileSizePixels);
            var numVerticalTiles = (int)Math.Ceiling(imageSizePixels.Height / (double)_tileSizePixels);
            var numTiles = numVerticalTiles * numHorizontalTiles;

            var stitchedDownTiles =
                Enumerable.Range(0, numTiles)
                .Select(
                    i =>
                    {
                        // In that 3-wide grid, index 4 becomes tile (1,1), whose stage coordinate
                        // is (1024,1024) in pixels.
                        var tileX = i % numHorizontalTiles;
                        var tileY = i / numHorizontalTiles;

                        var tileCoordinate = new Point(tileX, tileY);
                        var stageCoordinate = new Point(tileX * _tileSizePixels, tileY * _tileSizePixels);

                        return new Tile(tileCoordinate, stageCoordinate, tileSize);
                    })
                .ToArray()
                .ToDictionary(
                    tile => tile,
                    tile =>
                        new List<Rectangle> { tile.Region }
                );

            return new StitchInformation(imageSizePixels, stitchedDownTiles);
        }

        /// <summary>
        /// Returns the Mn FWHM and SEM configuration the tile set should use, or null when legacy
        /// calibration data cannot be converted.
        /// </summary>
        public Tuple<double, ISemConfiguration> UpdateCalibrationDataFromLegacyQemscanFormat()
        {
            // Each of these two property reads opens the isdx file separately.
            var mineralCalibrationAndSemCal = MeasurementCalibrationInfo;
            var systemConfiguration = MeasurementSemConfiguration;

            // New 3.16 ISDX format saves the KV depending on the type of detector employed.
            var maybeMnFwhmKeV = mineralCalibrationAndSemCal.CurrentMnFwhmKv ?? double.NaN;

            // Only files without a stored FWHM go through the legacy converter; files that have
            // one are returned with their SEM configuration unchanged.
            if (mineralCalibrationAndSemCal.CurrentMnFwhmKv == null)
            {
                var calibrationData = _calibrationConverter.ConvertLegacyQemscanXrayCalibration(
                    mineralCalibrationAndSemCal.SpectralEngineCalibration,
                    systemConfiguration);

                if (calibrationData == null)
                {
                    return null;
                }

                // Overwrite the SEM configuration with the one just read from the spec file
                var mineralCalibrationData = calibrationData.Item1;
                var migratedYetStillLessThanOptimalSemConfiguration = calibrationData.Item2;
                maybeMnFwhmKeV = mineralCalibrationData.CurrentMnFwhmKv.Value; // Throws exception but path doesn't take it given data will be complete in that case
                systemConfiguration = migratedYetStillLessThanOptimalSemConfiguration;

                // Only the FWHM is written back here; the converted SEM configuration reaches the
                // file later through
                // SynchronizeTilesetAndIsdxMetadataIfConvertedFromAncientUnsupportedSystems, which
                // copies it from the tile set.
                using (var io = _xrayIOFactory.Invoke())
                {
                    if (!io.OpenAndAppendExistingFile(XrayFileName, true))
                    {
                        throw new IOException("Couldn't open the xray file to update the metadata");
                    }
                    io.MnFwHmKv = (float)maybeMnFwhmKeV;
                }

            }
            return Tuple.Create(maybeMnFwhmKeV, systemConfiguration);
        }

        /// <summary>
        /// Copies the tile set's SEM configuration into the isdx file when the two differ, and its
        /// FWHM only when the file has none; run it after the tile set has been written.
        /// </summary>
        public void SynchronizeTilesetAndIsdxMetadataIfConvertedFromAncientUnsupportedSystems(IXRayDbContextFactory dbConnectionFactory, Guid tilesetGuid)
        {
            ISemConfiguration tileSetSemConfiguration;
            double? mnFwhmKeV;
            // The tile-set values are copied out and the read-only context is closed before the
            // X-ray file is opened for writing.
            using (var dbContext = dbConnectionFactory.Connect(DbConnectMode.ReadOnly))
            {
                var tileset = dbContext.TileSets.Find(tilesetGuid);
                tileSetSemConfiguration = tileset.SemConfiguration;
                mnFwhmKeV = tileset.MnFWHMKeV;
            }

            using (var xrayFileIo = _xrayIOFactory.Invoke())
            {
                if (!xrayFileIo.OpenAndAppendExistingFile(XrayFileName, true))
                {
                    throw new IOException("Couldn't open the xray file to update the metadata");
                }

                var fileSemConfiguration = xrayFileIo.SemConfiguration;
                if (!tileSetSemConfiguration.IsIdenticalTo(fileSemConfiguration))
                {
                    xrayFileIo.SemConfiguration = tileSetSemConfiguration;
                }


                // An existing FWHM in the file is never overwritten; only a NaN is filled in.
                if (float.IsNaN(xrayFileIo.MnFwHmKv) && mnFwhmKeV.HasValue)
                {
                    xrayFileIo.MnFwHmKv = (float)mnFwhmKeV.Value;
                }
            }
        }

        /// <summary>
        /// One below the darkest point, so every measured point lies strictly above the background:
        /// a minimum BSE of 37 gives 36. Min throws on an empty sequence.
        /// </summary>
        internal static double CalculateBseThreshold(IEnumerable<PixelPositionAndData> qemscanPoints)
        {
            return qemscanPoints.Min(n => n.Bse) - 1.0;
        }

        /// <summary>
        /// Linear index of a pixel when the image is stored tile by tile, each tile as 1024 × 1024
        /// bytes in row-major order.
        /// </summary>
        private long GetOffset(int tileX, int tileY, int pixelX, int pixelY)
        {
            // Using long here makes the whole offset expression long, so large images cannot
            // overflow int.
            var tilesPerLine = (long)Math.Ceiling(MeasurementProperties.ImageSizePixels.Width / (double)_tileSizePixels);
            // Example: width 2,500 gives 3 tiles per line; tile (1,1) starts at (1×3+1)×1,048,576
            // = 4,194,304, and pixel (5,2) adds 2×1024+5 = 2,053, giving 4,196,357.
            var tileOffsetInBytes = (tileY * tilesPerLine + tileX) * _tileSizePixels * _tileSizePixels;
            var pixelOffsetInTile = pixelY * _tileSizePixels + pixelX;
            return tileOffsetInBytes + pixelOffsetInTile;
        }

        /// <summary>
        /// A lazy iterator: points are converted only while the caller enumerates, and each one
        /// pairs a measured point with its element fractions.
        /// </summary>
        internal IEnumerable<Tuple<MeasuredPoint, List<QuantifiedElement>>> GetMeasuredPoints(IReadOnlyCollection<PixelPositionAndData> qemscanPoints)
        {
            byte[,,] grainMask = null;
            MeasuredSpectrum measuredSpectrum = null;

            var pixelsAlreadyAdded = new HashSet<long>();

            foreach (var qemscanPointData in qemscanPoints)
            {
                // Pixel X 2,053 splits into tile 2 and in-tile pixel 5.
                var tileX = qemscanPointData.XRayCoordinate.X / _tileSizePixels;
                var tileY = qemscanPointData.XRayCoordinate.Y / _tileSizePixels;
                var pixelX = qemscanPointData.XRayCoordinate.X % _tileSizePixels;
                var pixelY = qemscanPointData.XRayCoordinate.Y % _tileSizePixels;

                // The offset is unique per pixel, so it doubles as the key for spotting repeated
                // points.
                var offsetInBytes = GetOffset(tileX, tileY, pixelX, pixelY);

                // In some cases, we see measured points being written twice - so remove them here to prevent a DB
                // exception later on
                if (pixelsAlreadyAdded.Contains(offsetInBytes))
                {
                    continue;
                }

                // The first point at a pixel is kept and any later ones are skipped, so the result
                // can hold fewer items than the input.
                pixelsAlreadyAdded.Add(offsetInBytes);
                var tilePoint = new Point(tileX, tileY);
                var pixelPoint = new Point(pixelX, pixelY);
                var region = new Rectangle(pixelX, pixelY, 1, 1);

                // The same live time is passed for both time arguments of CreateNew, and no grain
                // mask or spectrum is attached.
                double liveTime = qemscanPointData.LiveTime;
                var measuredPoint = MeasuredPoint.CreateNew(tilePoint, pixelPoint, region, grainMask,
                    measuredSpectrum, qemscanPointData.XrayIndex, liveTime, liveTime);

                // Concentrations are divided by 100 to turn them into fractions: 12.5 becomes
                // 0.125.
                var quantifiedElements =
                    qemscanPointData.ElementConcentrations.Select(
                        e => new QuantifiedElement(measuredPoint, e.Key, e.Value / 100.0)).ToList();

                yield return Tuple.Create(measuredPoint, quantifiedElements);
            }
        }

        /// <summary>
        /// Writes every loaded point through batched bulk writers, then builds the measured-point
        /// index and forces the progress bar to 100.
        /// </summary>
        public void ImportMeasurePoints(IXRayDbContextFactory dbConnectionFactory, IProgressDisplay progressDisplay)
        {
            // Create an enumerable that gets the measured points and associated quantified elements
            // in an iterative fashion, applying spatial discontinuity splitters etc.
            var measuredPointsAndElements = GetMeasuredPoints(_sortedPixelPositions);

            // Write the measured points in "batches" of 500,000 apiece.
            // The QEMSCAN points are enumerable, so we have to do the writing incrementally anyway
            // As one measured point per database insert is extremely slow, we can speed things up
            // with the following approach:
            // 1) Create a new batch
            // 2) Write the measured point via the quick bulk insert method
            // 3) Once the quick bulk insert method has written 500,000 measure points, make a new connection
            //    and repeat
            WriteDataInBatches(
                dbConnectionFactory,
                measuredPointsAndElements,
                _sortedPixelPositions.Count,
                batchSize: 500000,
                progressDisplay: progressDisplay);

            // Create the measured point index
            using (var dbContext = dbConnectionFactory.Connect(DbConnectMode.ReadWrite))
            {
                // The index is created only after all points are inserted.
                var indexingSql = RawSql.GenerateMeasuredPointIndex();
                dbContext.ExecuteSql(indexingSql);
            }

            // The final 100 is set explicitly because skipped duplicate pixels can leave the
            // running percentage below it.
            progressDisplay.UpdateProgress(100.0);
        }

        /// <summary>
        /// Deletes all classification, histogram, spatial-lookup and measured-point rows in one
        /// transaction, then resizes pages and compacts the database; a cancel between steps rolls
        /// back every delete.
        /// </summary>
        public void ClearPreviousImportAttempt(IXRayDbContextFactory dbConnectionFactory, CancellationTokenSource cancellationTokenSource)
        {
            using (var dbContext = dbConnectionFactory.Connect(DbConnectMode.ReadWrite))
            {
                // BeginTransaction needs an open connection, so a closed one is opened first.
                if (dbContext.DbConnection.State == ConnectionState.Closed)
                {
                    dbContext.DbConnection.Open();
                }

                using (var transaction = dbContext.DbConnection.BeginTransaction())
                {
                    dbContext.ExecuteSql(RawSql.DeleteAllElementalClassification);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        transaction.Rollback();
                        return;
                    }
                    dbContext.ExecuteSql(RawSql.DeleteAllElementHistograms);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        transaction.Rollback();
                        return;
                    }
                    dbContext.ExecuteSql(RawSql.DeleteAllMeasuredPointSpatialLookup);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        transaction.Rollback();
                        return;
                    }
                    dbContext.ExecuteSql(RawSql.DeleteAllMeasuredPoints);
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        transaction.Rollback();
                        return;
                    }
                    transaction.Commit();
                }

                // Compaction runs after the commit, outside the transaction; a cancelled clear
                // returns early and skips it.
                using (var vacuumDbCommand = dbContext.DbConnection.CreateCommand())
                {
                    vacuumDbCommand.CommandText = RawSql.PageSize64k;
                    vacuumDbCommand.ExecuteNonQuery();
                    vacuumDbCommand.CommandText = RawSql.CompactDatabase;
                    vacuumDbCommand.ExecuteNonQuery();
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// All batches share one database context; every batchSize points the current writer is
        /// disposed and a new one created, and the finally block disposes the last writer even when
        /// enumeration throws.
        /// </summary>
        private void WriteDataInBatches(
            IXRayDbContextFactory dbConnectionFactory,
            IEnumerable<Tuple<MeasuredPoint, List<QuantifiedElement>>> measuredPointsAndElements,
            int count,
            int batchSize,
            IProgressDisplay progressDisplay)
        {
            using (var dbContext = dbConnectionFactory.Connect(DbConnectMode.ReadWrite))
            {
                BatchAcquisitionWriter batchWriter = null;
                try
                {
                    int i = 0;
                    batchWriter = new BatchAcquisitionWriter(dbContext);
                    foreach (var measuredPointAndElements in measuredPointsAndElements)
                    {
                        // i counts points in the current batch and is also what is reported as
                        // progress.
                        UpdateProgress(++i, count, progressDisplay);
                        var measuredPoint = measuredPointAndElements.Item1;
                        var quantifiedElements = measuredPointAndElements.Item2;
                        batchWriter.EnqueueData(new[] { measuredPoint }, quantifiedElements);

                        // Reaching the batch size disposes the current writer before the next
                        // point, and the counter restarts at zero.
                        if (i >= batchSize)
                        {
                            batchWriter.Dispose();
                            batchWriter = new BatchAcquisitionWriter(dbContext);
                            i = 0;
                        }
                    }
                }
                finally
                {
                    batchWriter?.Dispose();
                }
            }
        }

        private static void UpdateProgress(int i, int totalPointsToWrite, IProgressDisplay progressDisplay)
        {
            // Example: 250,000 of 1,000,000 points gives 25.
            var updatePercent = ((double)i) / totalPointsToWrite * 100.0;
            progressDisplay.UpdateProgress(updatePercent);
        }

        /// <summary>
        /// Runs particulation with porosity disabled and blocks until it finishes; Wait reports a
        /// failure as an AggregateException. It uses _backgroundBseThreshold, so the CSV must be
        /// loaded first.
        /// </summary>
        public void ImportParticles(IProgressDisplay progressDisplay)
        {
            var porositySettings = PorositySettings.Disabled;

            _particulationRunner.Run(_measurementDataSource, _measurementDataSource.Guid(), _backgroundBseThreshold, porositySettings, progressDisplay).Wait();
        }

        /// <summary>
        /// Replaces all stored segmentation settings with one set built from the first tile set in
        /// the database and the app-config split flag.
        /// </summary>
        public void AddParticleSplitterSettings(IXRayDbContextFactory dbConnectionFactory, Guid tilesetGuid)
        {
            using (var context = dbConnectionFactory.Connect(DbConnectMode.ReadWrite))
            {
                // This import path will never support updating or re-importing MLA measurements, so
                // just remove any existing grain segmentation settings up front.
                context.AcquisitionSegmentationSettings.ToList().ForEach(s => context.AcquisitionSegmentationSettings.Remove(s));

                // First throws if the database holds no tile set, so CreateOrUpdateTileSetMetadata
                // must have run before this.
                var settings = CreateSegmentationSettingsForQemscanImportedTileset(
                    context.TileSets.First(),
                    _forceSplitQemscanParticlesOnImport);

                context.AcquisitionSegmentationSettings.Add(settings);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Detector names compared with XrayDetectorEquals; a configuration matching none of them
        /// is only accepted by the domain check.
        /// </summary>
        private static readonly string[] AllowedQemscanEdsVendors = new[]
        {
            "XFlash 5010", // SEMs: EVO, Quanta, Scios
            "XFlash 5030", // SEMs: EVO, Quanta, Scios
            "XFlash 6 Series" // APEX project (post-iDiscover but is the same hardware as the 'iE' systems)
        };

        /// <summary>
        /// Builds MLA-style splitter and thresholded grain-segmentation settings from the tile
        /// set's BSE threshold and pixel spacing, and serialises them into a stored settings row.
        /// </summary>
        private static SegmentationSettings CreateSegmentationSettingsForQemscanImportedTileset(TileSet ts, bool splitParticlesOnImport)
        {
            // A missing threshold becomes 0, and the cast truncates: 36.0 becomes 36.
            var bseBackgroundThreshold = (short)ts.BackgroundBseThreshold.GetValueOrDefault();
            var micronsPerPixel = StronglyTypedDouble<MicronsPerPixel>.Create(ts.BsePixelSpacingMicrons);
            // One loop iteration turns splitting on; zero leaves particles unsplit.
            var numLoopIterations = splitParticlesOnImport
                ? 1
                : 0;

            var sampleSegmentationSettings = new SampleSegmentationSettings
            {
                ParticleSplitterSettings = new ParticleSplitterSettings(
                    bseBackgroundThreshold,
                    micronsPerPixel,
                    StronglyTypedDouble<LengthMicrons>.Create(micronsPerPixel.Value))
                {
                    MlaSplitSettings = new MlaSplitterSettings
                    {
                        LoopIterations = numLoopIterations,
                        SplitSequence = new[] {SplitType.EDeag},
                        EStepSize = 3,
                        EDeaggAmount = 5
                    }
                },
                GrainSegmentationSettings = new GrainSegmentationSettings
                {
                    BackgroundThreshold = bseBackgroundThreshold,
                    BsePixelSizeInMicrons = micronsPerPixel.Value,
                    AdvancedSettings = new GrainSegmentationSettings.AdvancedGrainSegmentationSettings()
                }
            };

            // Check for preferred particle splitter and segmentation algorithms
            var splitterAlgorithm = ParticleSplitterAlgorithm.MlaStyle.ToString();
            var segmentationAlgorithm = GrainSegmentationAlgorithm.Thresholded.ToString();

            // Get the particle splitter settings string.
            return SegmentationSettings.CreateNew(ts.Id, splitterAlgorithm, segmentationAlgorithm,
                sampleSegmentationSettings.Serialize());
        }

        /// <summary>
        /// Result of CalculateDataSize; on FileCorrupted, TotalLinesRead is reported to the user as
        /// the line where the damage starts.
        /// </summary>
        public struct ParseResults
        {
            public SpreadSheetParseStatus CsvParseResult;
            public int TotalLinesRead;
        }
    }
}
