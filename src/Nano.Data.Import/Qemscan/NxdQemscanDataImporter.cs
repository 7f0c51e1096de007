/*
 * Imports one measurement described by a QemScanDataSource into the database through
 * NewQemScanMeasurementData. The constructor validates the source files once and exposes the
 * outcome as CanImportData and ParserError. ImportData runs the steps as overlapping tasks.
 * Clearing an earlier attempt and converting the ISDX file start at once; property loading is
 * awaited and tile-set metadata is written. Measure points, the BSE pyramid and particles are then
 * imported in parallel. Five sub-progress displays, one per step, are averaged into the caller's
 * display.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.Classification;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nano.Data.Import.Qemscan
{
    public class NxdQemscanDataImporter : IDataImporter
    {
        private readonly QemScanDataSource _qemscanDataSource;
        private readonly NewQemScanMeasurementData _qemscanMeasurementData;

        public string Filename { get; }

        public string ParserError { get; }

        public NxdQemscanDataImporter(QemScanDataSource qemscanDataSource, ISystemLegacyConfigurationConverter legacyCalibrationConverter, IParticulationRunner particulationRunner, Func<IXrayIO> xrayIOFactory, IFileSystem fileSystem)
        {
            _qemscanDataSource = qemscanDataSource;
            Filename = _qemscanDataSource.NxdFileName;
            _qemscanMeasurementData = new NewQemScanMeasurementData(_qemscanDataSource, xrayIOFactory, legacyCalibrationConverter, particulationRunner, fileSystem);
            // Validation happens once here; ImportData does not repeat it and throws if it failed.
            CanImportData = _qemscanMeasurementData.VerifyFilesExistAndHaveValidData(out var message);
            ParserError = message;
        }

        public bool CanImportData { get; }

        public async Task<bool> ImportData(IXRayDbContextFactory dbConnectionFactory, IResultImagesBuilderFactory imageUpdaterFactory, IProgressDisplay progressDisplay, ManualResetEvent cancel, IMessageDisplayer uiManager)
        {
            if (!CanImportData)
            {
                throw new QemscanImportException("Cannot import this data");
            }

            // Five sub-displays, indexed 0 to 4 below, each count for a fifth of the overall
            // progress.
            var compoundProgressDisplay = new CompoundProgressDisplayFactory(5, progressDisplay);

            progressDisplay.SetProgressState(new ImportDataProgressState());
            progressDisplay.UpdateProgress(0);

            var tilesetGuid = _qemscanDataSource.MeasurementGuid;

            // This source can stop the ISDX conversion, and the clear step can use it to signal
            // failure. The caller's cancel event is a separate channel, checked by the later
            // steps.
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // The clear step receives the source itself, so it can request cancellation. The
                // IsCancellationRequested check after awaiting it catches that.
                var clearPreviousImportAttemptTask = Task.Run(() => _qemscanMeasurementData.ClearPreviousImportAttempt(dbConnectionFactory, cancellationTokenSource));
                var qemscanIsdxFileConversionTask = Task.Run(() => _qemscanMeasurementData.ConvertQemscanIsdxFile(compoundProgressDisplay.GetProgressDisplay(1), cancellationTokenSource.Token));

                // If loading properties fails, the conversion is asked to stop and the method
                // returns without awaiting the two tasks already started.
                if (!await _qemscanMeasurementData.InitialiseAndLoadMeasurementProperties(compoundProgressDisplay.GetProgressDisplay(0), cancel, uiManager))
                {
                    cancellationTokenSource.Cancel();
                    return false;
                }

                await clearPreviousImportAttemptTask;

                if (cancellationTokenSource.IsCancellationRequested)
                {
                    return false;
                }

                if (!_qemscanMeasurementData.CreateOrUpdateTileSetMetadata(dbConnectionFactory, tilesetGuid))
                {
                    cancellationTokenSource.Cancel();

                    // Awaiting here means the conversion task has finished before false is
                    // returned.
                    await qemscanIsdxFileConversionTask;
                    return false;
                }

                await Task.WhenAll(
                    qemscanIsdxFileConversionTask,
                    Task.Run(() => _qemscanMeasurementData.ImportMeasurePoints(dbConnectionFactory, compoundProgressDisplay.GetProgressDisplay(2))),
                    Task.Run(() =>
                    {
                        _qemscanMeasurementData.BuildBseImagePyramid(compoundProgressDisplay.GetProgressDisplay(3), cancel);
                        // A zero timeout only polls the event. Particle settings and particles run
                        // only after the pyramid, and they are skipped once cancel is set.
                        if (cancel.WaitOne(0))
                        {
                            return;
                        }

                        _qemscanMeasurementData.AddParticleSplitterSettings(dbConnectionFactory, tilesetGuid);
                        _qemscanMeasurementData.ImportParticles(compoundProgressDisplay.GetProgressDisplay(4));
                    }));

                if (cancel.WaitOne(0))
                {
                    return false;
                }

                _qemscanMeasurementData.SynchronizeTilesetAndIsdxMetadataIfConvertedFromAncientUnsupportedSystems(dbConnectionFactory, tilesetGuid);

                // The source .nxd file is emptied only after every step and the metadata sync have
                // finished, as the last action before returning true.
                _qemscanMeasurementData.TruncateNxdFileToZeroBytes();

                return true;
            }
        }
    }
}
