/*
 * Groups the particle splitter and grain segmentation settings and turns them into one XML string.
 */
using System.IO;
using System.Xml.Serialization;

namespace ImageProcessing.SampleSegmentation
{
    public class SampleSegmentationSettings
    {
        public ParticleSplitterSettings ParticleSplitterSettings { get; set; }

        public GrainSegmentationSettings GrainSegmentationSettings { get; set; }

        /// <returns>The settings as XML.</returns>
        public string Serialize()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(SampleSegmentationSettings)).Serialize(writer, this);
                // A StringWriter reports UTF-16, so the XML declaration in the result names
                // utf-16.
                return writer.ToString();
            }
        }
    }
}
