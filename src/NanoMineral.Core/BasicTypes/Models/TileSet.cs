/*
 * Holds one measurement's acquisition settings and its descriptive fields. The constructor sets Id
 * and routes every other setting through Update, so creating a tile set and later changing it set
 * the same fields the same way. XRayDbContext builds instances from TileSet rows and writes every
 * field back. MnFWHMKeV and BackgroundBseThreshold have internal setters, so that reader can store
 * null where the constructor accepts only a double.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    /// <summary>
    /// A measurement: the settings it was acquired with, and what describes it.
    /// </summary>
    public class TileSet
    {
        /// <summary>
        /// Stored as its int value in the MeasurementMode column. ManualMacroAnalysis is 0.
        /// </summary>
        public enum MeasurementModes
        {
            ManualMacroAnalysis
        }

        public TileSet(Guid id, ISemConfiguration semConfiguration, double macroMicronsPerPixel, double mnFwhmKeV, double bsePixelSpacingMicrons,
            double backgroundBseThreshold, double bseDwellMicroseconds, double edsDwellMilliseconds, double edsTileSizeMicrons, double bseTileSizeMicrons,
            int tileSizePixels, double micronWidth, double micronHeight)
        {
            Id = id;
            Update(semConfiguration, macroMicronsPerPixel, mnFwhmKeV, bsePixelSpacingMicrons, backgroundBseThreshold, bseDwellMicroseconds,
                edsDwellMilliseconds, edsTileSizeMicrons, bseTileSizeMicrons, tileSizePixels, micronWidth, micronHeight);
        }

        /// <summary>
        /// Replaces every acquisition setting except Id and PixelsXrayed, and leaves the
        /// descriptive properties alone. The double passed for MnFWHMKeV or BackgroundBseThreshold
        /// makes that property non-null, even when the value is NaN.
        /// </summary>
        public void Update(ISemConfiguration semConfiguration, double macroMicronsPerPixel, double mnFwhmKeV, double bsePixelSpacingMicrons,
            double backgroundBseThreshold, double bseDwellMicroseconds, double edsDwellMilliseconds, double edsTileSizeMicrons, double bseTileSizeMicrons,
            int tileSizePixels, double micronWidth, double micronHeight)
        {
            SemConfiguration = semConfiguration;
            MacroMicronsPerPixel = macroMicronsPerPixel;
            MnFWHMKeV = mnFwhmKeV;
            BsePixelSpacingMicrons = bsePixelSpacingMicrons;
            BackgroundBseThreshold = backgroundBseThreshold;
            BseDwellMicroseconds = bseDwellMicroseconds;
            EdsDwellMilliseconds = edsDwellMilliseconds;
            EdsTileSizeMicrons = edsTileSizeMicrons;
            BseTileSizeMicrons = bseTileSizeMicrons;
            TileSizePixels = tileSizePixels;
            MicronWidth = micronWidth;
            MicronHeight = micronHeight;
        }

        /// <summary>
        /// Kept apart from Update. The database reader calls it after construction with the stored
        /// count.
        /// </summary>
        public void SetPixelsXrayed(int pixelsXrayed)
        {
            PixelsXrayed = pixelsXrayed;
        }

        public Guid Id { get; }

        public ISemConfiguration SemConfiguration { get; private set; }

        public double MacroMicronsPerPixel { get; private set; }

        /// <summary>
        /// The internal setter lets the database reader store null, which Update never can.
        /// </summary>
        public double? MnFWHMKeV { get; internal set; }

        public double BsePixelSpacingMicrons { get; private set; }

        public double? BackgroundBseThreshold { get; internal set; }

        public double BseDwellMicroseconds { get; private set; }

        public double EdsDwellMilliseconds { get; private set; }

        public double EdsTileSizeMicrons { get; private set; }

        public double BseTileSizeMicrons { get; private set; }

        public int TileSizePixels { get; private set; }

        public double MicronWidth { get; private set; }

        public double MicronHeight { get; private set; }

        /// <summary>
        /// Zero until SetPixelsXrayed is called.
        /// </summary>
        public int PixelsXrayed { get; private set; }

        public MeasurementModes MeasurementMode { get; set; }

        public string AdditionalTags { get; set; }

        public string Description { get; set; }

        public string Sample { get; set; }

        public string Survey { get; set; }

        public double ElapsedAcquisitionTime { get; set; }

        /// <summary>
        /// Written as round-trip "o" text and parsed back with RoundtripKind, so its DateTimeKind
        /// survives storage.
        /// </summary>
        public DateTime MeasurementStartTime { get; set; }

        public string SizeFraction { get; set; }

        public string Replicate { get; set; }
    }
}
