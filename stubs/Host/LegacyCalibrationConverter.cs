// Stand-in for the maker's spectral engine, which converts a legacy QEMSCAN calibration: here only its resolution,
// from eV to keV.
using System;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Stubs.Host
{
    public class LegacyCalibrationConverter : ISystemLegacyConfigurationConverter
    {
        /// <returns>Null when the legacy calibration holds no resolution.</returns>
        public Tuple<IEdsSystemCalibration, ISemConfiguration> ConvertLegacyQemscanXrayCalibration(ISystemLegacyConfiguration legacyCalibration, ISemConfiguration semConfiguration)
        {
            var mnFwhmEv = legacyCalibration?.MnFwhmEv;
            if (mnFwhmEv == null)
            {
                return null;
            }

            return Tuple.Create<IEdsSystemCalibration, ISemConfiguration>(
                new EdsCalibration(mnFwhmEv / 1000.0, legacyCalibration),
                new SystemConfiguration(semConfiguration));
        }
    }
}
