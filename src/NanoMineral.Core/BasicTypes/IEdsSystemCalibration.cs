namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    /// The calibration of the EDS system that acquired a measurement.
    /// </summary>
    public interface IEdsSystemCalibration
    {
        /// <summary>
        /// The resolution (FWHM of the Mn K-alpha line) in keV; null when the measurement has only a legacy calibration.
        /// </summary>
        double? CurrentMnFwhmKv { get; }

        ISystemLegacyConfiguration SpectralEngineCalibration { get; }
    }
}
