namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    /// The configuration of the SEM that acquired a measurement.
    /// </summary>
    public interface ISemConfiguration
    {
        string XrayDetector { get; }

        bool XrayDetectorEquals(string xrayDetector);

        bool IsIdenticalTo(ISemConfiguration other);
    }
}
