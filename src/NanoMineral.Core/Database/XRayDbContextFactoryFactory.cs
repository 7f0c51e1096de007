/*
 * Builds database factories from a measurement's data folder, where the database file is always
 * named Measurement.db. Create throws FileNotFoundException unless that file exists, while
 * CreateFactoryForEmptyMeasurementDb skips the check.
 */
using System.IO;

namespace Rendario.Applications.NanoMineral.Database
{
    public class XRayDbContextFactoryFactory : IXRayDbContextFactoryFactory
    {
        public const string DatabaseFilename = "Measurement.db";

        public IXRayDbContextFactory Create(string dataFolder)
        {
            var path = Path.Combine(dataFolder, DatabaseFilename);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The measurement database is missing", path);
            }

            return new XRayDbContextFactory(path);
        }

        public IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string dataFolder)
        {
            return new XRayDbContextFactory(Path.Combine(dataFolder, DatabaseFilename));
        }
    }
}
