/*
 * Declares one conversion that turns a legacy system configuration and a SEM configuration into an
 * EDS calibration paired with a SEM configuration.
 */
using System;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Nano.Data.Import.Qemscan
{
    public interface ISystemLegacyConfigurationConverter
    {
        /// <summary>
        /// The result's Item1 is the EDS calibration and Item2 the SEM configuration.
        /// </summary>
        Tuple<IEdsSystemCalibration, ISemConfiguration> ConvertLegacyQemscanXrayCalibration(ISystemLegacyConfiguration legacyCalibration, ISemConfiguration semConfiguration);
    }
}
