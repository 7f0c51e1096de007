/*
 * Command-line entry point that takes one export path, migrates the measurement database behind
 * it, and imports only when the data source says an import is required. Exit code 2 means the
 * argument count was wrong. Exit code 0 means no import was needed or the import succeeded. Exit
 * code 1 means the parser cannot import or the import failed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Database;
using Stubs.Host;

namespace QemscanImport
{
    /// <summary>
    /// Opens a QEMSCAN export and imports it when it needs importing.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: QemscanImport.exe <export.nxd>");
                return 2;
            }

            // Blocks on the async run so that Main can return its exit code.
            return Run(args[0]).GetAwaiter().GetResult();
        }

        private static async Task<int> Run(string path)
        {
            var fileSystem = new FileSystem();
            var dbFactories = new XRayDbContextFactoryFactory();
            var messages = new MessageBoxDisplayer();

            // The path goes through the legacy-extension update, given .xmap and .nxd, before
            // anything opens it.
            path = QemScanDataSource.UpdateFromLegacyFileExtension(fileSystem, path, ".xmap", ".nxd");
            // Attached before CreateAndMigrate so that a migration during that call is reported.
            QemScanDataSource.MigrationIsAboutToHappen += (sender, e) =>
                Console.WriteLine("Migrating the database from version {0} to {1}", e.FromVersion, e.ToVersion);
            var dataSource = await QemScanDataSource.CreateAndMigrate(path, fileSystem, dbFactories, messages);
            Console.WriteLine("Measurement {0}, import required: {1}", dataSource.MeasurementGuid, dataSource.IsImportRequired);
            if (!dataSource.IsImportRequired)
            {
                return 0;
            }

            var importer = new NxdQemscanDataImporter(dataSource, new LegacyCalibrationConverter(), new ParticulationRunner(), () => new XrayIO(), fileSystem);
            if (!importer.CanImportData)
            {
                Console.Error.WriteLine(importer.ParserError);
                return 1;
            }

            // The wait handle starts unset and nothing here sets it, so this program never signals
            // it.
            var imported = await importer.ImportData(dbFactories.Create(dataSource.DataFolder), null, new ConsoleProgressDisplay(),
                new ManualResetEvent(false), messages);
            Console.WriteLine(imported ? "Import succeeded" : "Import failed");
            return imported ? 0 : 1;
        }
    }
}
