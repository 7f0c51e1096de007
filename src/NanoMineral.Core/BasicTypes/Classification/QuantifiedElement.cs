/*
 * One element's mass fraction at one measured point. BatchAcquisitionWriter stores it under that
 * point's Id, so the point's row must be written first.
 */
using Rendario.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements;

namespace Rendario.Applications.NanoMineral.BasicTypes.Classification
{
    public class QuantifiedElement
    {
        public QuantifiedElement(MeasuredPoint measuredPoint, int atomicNumber, double concentration)
        {
            MeasuredPoint = measuredPoint;
            AtomicNumber = atomicNumber;
            Concentration = concentration;
        }

        public MeasuredPoint MeasuredPoint { get; }

        public int AtomicNumber { get; }

        /// <summary>
        /// The mass fraction, from 0 to 1.
        /// </summary>
        public double Concentration { get; }
    }
}
