/*
 * Holds the particle splitter and grain segmentation algorithms chosen for one tile set, with
 * their serialized settings. XRayDbContext reads and writes these as rows keyed by Id.
 */
using System;

namespace Nano.BasicTypes.Models.SegmentationSettings
{
    /// <summary>
    /// The stored settings that split a tile set's particles and segment its grains.
    /// </summary>
    public class SegmentationSettings
    {
        /// <summary>
        /// Gives new settings a random Id.
        /// </summary>
        public static SegmentationSettings CreateNew(Guid tileSetId, string particleSplitterAlgorithm, string grainSegmentationAlgorithm, string settings)
        {
            return new SegmentationSettings(Guid.NewGuid(), tileSetId, particleSplitterAlgorithm, grainSegmentationAlgorithm, settings);
        }

        /// <summary>
        /// Rows read back from the database come through here with their stored Id. XRayDbContext
        /// passes NULL text columns as null strings.
        /// </summary>
        public SegmentationSettings(Guid id, Guid tileSetId, string particleSplitterAlgorithm, string grainSegmentationAlgorithm, string settings)
        {
            Id = id;
            TileSetId = tileSetId;
            ParticleSplitterAlgorithm = particleSplitterAlgorithm;
            GrainSegmentationAlgorithm = grainSegmentationAlgorithm;
            Settings = settings;
        }

        public Guid Id { get; }

        public Guid TileSetId { get; }

        public string ParticleSplitterAlgorithm { get; }

        public string GrainSegmentationAlgorithm { get; }

        /// <summary>
        /// The serialized <c>SampleSegmentationSettings</c>.
        /// </summary>
        public string Settings { get; }
    }
}
