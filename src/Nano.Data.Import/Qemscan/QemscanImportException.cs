/*
 * Defines an ImportException subtype whose only constructor passes its message to the base class.
 */
namespace Nano.Data.Import.Qemscan
{
    public class QemscanImportException : ImportException
    {
        public QemscanImportException(string message) : base(message)
        {
        }
    }
}
