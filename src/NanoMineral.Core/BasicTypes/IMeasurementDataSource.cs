namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    /// A measurement that NanoMineral can open.
    /// </summary>
    public interface IMeasurementDataSource
    {
    }
}
