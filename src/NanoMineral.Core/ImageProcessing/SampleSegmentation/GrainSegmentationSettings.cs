namespace ImageProcessing.SampleSegmentation
{
    public class GrainSegmentationSettings
    {
        /// <summary>
        /// The settings that a user rarely changes; their defaults serve a QEMSCAN import.
        /// </summary>
        public class AdvancedGrainSegmentationSettings
        {
        }

        public short BackgroundThreshold { get; set; }

        public double BsePixelSizeInMicrons { get; set; }

        public AdvancedGrainSegmentationSettings AdvancedSettings { get; set; }
    }
}
