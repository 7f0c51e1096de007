namespace Rendario.Applications.NanoMineral.Database
{
    public interface IXRayDbContextFactoryFactory
    {
        /// <summary>
        /// A factory for the database in <paramref name="dataFolder"/>, which must exist.
        /// </summary>
        IXRayDbContextFactory Create(string dataFolder);

        /// <summary>
        /// A factory for the database in <paramref name="dataFolder"/>, which it creates if it is missing.
        /// </summary>
        IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string dataFolder);
    }
}
