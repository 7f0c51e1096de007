// Stand-in for the EDS calibration that the maker's ISDX library and spectral engine hand out.
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Stubs.Host
{
    public class EdsCalibration : IEdsSystemCalibration
    {
        public EdsCalibration(double? currentMnFwhmKv, ISystemLegacyConfiguration spectralEngineCalibration)
        {
            CurrentMnFwhmKv = currentMnFwhmKv;
            SpectralEngineCalibration = spectralEngineCalibration;
        }

        public double? CurrentMnFwhmKv { get; }

        public ISystemLegacyConfiguration SpectralEngineCalibration { get; }
    }
}
