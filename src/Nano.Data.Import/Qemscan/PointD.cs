/*
 * A mutable pair of double coordinates, used for stage positions in microns.
 */
namespace Nano.Data.Import.Qemscan
{
    public struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
