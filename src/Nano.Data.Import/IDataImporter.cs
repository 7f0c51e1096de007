using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Database;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace Nano.Data.Import
{
    /// <summary>
    /// An interface of an importer that takes a set of scan files and imports them into the target run.
    /// </summary>
    public interface IDataImporter
    {
        /// <summary>
        /// Indicates whether the target run can be imported into.
        /// </summary>
        bool CanImportData { get; }

        /// <summary>
        /// Imports the data into the specified run.
        /// </summary>
        /// <param name="dbConnectionFactory">A factory producing connections to the database that will be used to read and write data.</param>
        /// <param name="uiManager">An object that will be used to signal failures.</param>
        Task<bool> ImportData(IXRayDbContextFactory dbConnectionFactory, IResultImagesBuilderFactory imageUpdater, IProgressDisplay progressDisplay,
            ManualResetEvent cancel, IMessageDisplayer uiManager);
    }
}
