namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    /// The calibration of an older QEMSCAN system, which gave the resolution in eV.
    /// </summary>
    public interface ISystemLegacyConfiguration
    {
        double? MnFwhmEv { get; }
    }
}
