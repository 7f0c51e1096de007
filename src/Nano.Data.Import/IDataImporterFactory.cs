namespace Nano.Data.Import
{
    /// <summary>
    /// A factory for data importer objects (see <see cref="IDataImporter"/>).
    /// </summary>
    public interface IDataImporterFactory
    {
        /// <summary>
        /// Creates an importer object for given file name.
        /// </summary>
        IDataImporter CreateImporter(string filename);
    }
}
