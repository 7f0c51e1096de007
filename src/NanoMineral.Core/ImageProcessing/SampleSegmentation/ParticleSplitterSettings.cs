/*
 * Holds the inputs of particle splitting: a background threshold, plus a pixel size and a minimum
 * particle size that each carry their unit in their type. It also holds MlaSplitSettings, which
 * only its property sets. The private parameterless constructor is there for the XmlSerializer.
 */
using ImageProcessing.ParticleProcessing.MLA;
using Rendario.Applications.NanoMineral.Utils;

namespace ImageProcessing.SampleSegmentation
{
    public class ParticleSplitterSettings
    {
        public ParticleSplitterSettings(short backgroundThreshold, StronglyTypedDouble<MicronsPerPixel> pixelSize,
            StronglyTypedDouble<LengthMicrons> minimumParticleSize)
        {
            BackgroundThreshold = backgroundThreshold;
            PixelSize = pixelSize;
            MinimumParticleSize = minimumParticleSize;
        }

        // For the XmlSerializer
        private ParticleSplitterSettings()
        {
        }

        public short BackgroundThreshold { get; set; }

        public StronglyTypedDouble<MicronsPerPixel> PixelSize { get; set; }

        public StronglyTypedDouble<LengthMicrons> MinimumParticleSize { get; set; }

        public MlaSplitterSettings MlaSplitSettings { get; set; }
    }
}
