// Stand-in for the maker's image-processing engine that finds the particles of a measurement: it only reports
// its progress and completes.
using System;
using System.Threading.Tasks;
using ClassifiedResult.Interface.Particles;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace Stubs.Host
{
    public class ParticulationRunner : IParticulationRunner
    {
        public Task Run(IMeasurementDataSource dataSource, Guid tileSetId, double bseThreshold, PorositySettings porositySettings, IProgressDisplay progressDisplay)
        {
            return Task.Run(() => progressDisplay.UpdateProgress(100));
        }
    }
}
