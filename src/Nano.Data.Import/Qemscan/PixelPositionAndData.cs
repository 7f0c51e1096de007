/*
 * Stores one measured pixel: its X-ray pixel position, stage position in microns, particle id,
 * X-ray index, live time, BSE value and element concentrations. Only the pixel position can change
 * after construction, through XRayCoordinate.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Nano.Data.Import.Qemscan
{
    internal sealed class PixelPositionAndData
    {
        private int _xPixels;

        private int _yPixels;

        private readonly double _xMicrons;

        private readonly double _yMicrons;

        private readonly KeyValuePair<int, float>[] _elementConcentrations;

        public PixelPositionAndData(int particleId, double xMicrons, double yMicrons, int xPixels, int yPixels, int xrayIndex, float liveTime, float bse, IDictionary<int, float> elementConcentrations)
        {
            _xPixels = xPixels;
            _yPixels = yPixels;
            _xMicrons = xMicrons;
            _yMicrons = yMicrons;
            ParticleId = particleId;
            XrayIndex = xrayIndex;
            LiveTime = liveTime;
            Bse = bse;
            // Only strictly positive concentrations are kept, so zero entries are dropped.
            _elementConcentrations = elementConcentrations.Where(kvp => kvp.Value > 0).ToArray();
        }

        public Point XRayCoordinate
        {
            get => new Point(_xPixels, _yPixels);
            set
            {
                _xPixels = value.X;
                _yPixels = value.Y;
            }
        }

        public float Bse { get; }

        /// <summary>
        /// A new region is built from the current pixel position on each read, so it reflects later
        /// XRayCoordinate changes.
        /// </summary>
        public IImageRegion RepresentedRegion => new ImageRegion(XRayCoordinate);

        public PointD StageCoordinates => new PointD(_xMicrons, _yMicrons);

        public int XrayIndex { get; }

        public float LiveTime { get; }

        public int ParticleId { get; }

        /// <summary>
        /// Each read returns a new dictionary, so a caller can modify it without changing this
        /// object. It holds only the positive entries kept at construction.
        /// </summary>
        public IDictionary<int, float> ElementConcentrations => _elementConcentrations.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
}
