using System.Drawing;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IImageRegion
    {
        /// <summary>
        /// The pixels of the region, in image coordinates.
        /// </summary>
        Rectangle Bounds { get; }
    }
}
