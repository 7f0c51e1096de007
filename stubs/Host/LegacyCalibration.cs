// Stand-in for the legacy QEMSCAN calibration that the maker's ISDX library reads from an older x-ray file.
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Stubs.Host
{
    public class LegacyCalibration : ISystemLegacyConfiguration
    {
        public LegacyCalibration(double? mnFwhmEv)
        {
            MnFwhmEv = mnFwhmEv;
        }

        public double? MnFwhmEv { get; }
    }
}
