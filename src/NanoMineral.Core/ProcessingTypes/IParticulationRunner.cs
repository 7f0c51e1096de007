using System;
using System.Threading.Tasks;
using ClassifiedResult.Interface.Particles;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>
    /// Finds the particles of a measurement in its BSE image.
    /// </summary>
    public interface IParticulationRunner
    {
        Task Run(IMeasurementDataSource dataSource, Guid tileSetId, double bseThreshold, PorositySettings porositySettings, IProgressDisplay progressDisplay);
    }
}
