/*
 * A progress state whose text is "Importing data".
 */
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public class ImportDataProgressState : IProgressState
    {
        public override string ToString() => "Importing data";
    }
}
