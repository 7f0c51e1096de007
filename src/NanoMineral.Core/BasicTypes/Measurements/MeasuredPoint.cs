/*
 * Records a pixel that was x-rayed: its tile, its pixel, its x-ray index, and its live and real
 * times. Instances are made only through CreateNew. Id is filled in by BatchAcquisitionWriter when
 * the row is inserted.
 */
using System.Drawing;

namespace Rendario.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    /// <summary>
    /// A pixel that was x-rayed.
    /// </summary>
    public class MeasuredPoint
    {
        /// <summary>
        /// Private so that instances come only from CreateNew.
        /// </summary>
        private MeasuredPoint()
        {
        }

        public static MeasuredPoint CreateNew(Point tile, Point pixel, Rectangle region, byte[,,] grainMask, MeasuredSpectrum spectrum,
            int xrayIndex, double liveTime, double realTime)
        {
            return new MeasuredPoint
            {
                Tile = tile,
                Pixel = pixel,
                XrayIndex = xrayIndex,
                LiveTime = liveTime,
                RealTime = realTime
            };
        }

        /// <summary>
        /// The row id, set once the point is written.
        /// </summary>
        public long Id { get; set; }

        public Point Tile { get; private set; }

        public Point Pixel { get; private set; }

        public int XrayIndex { get; private set; }

        public double LiveTime { get; private set; }

        public double RealTime { get; private set; }
    }
}
