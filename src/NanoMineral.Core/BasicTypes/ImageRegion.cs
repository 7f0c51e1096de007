/*
 * An image region exactly one pixel in size, with its top-left corner at the given pixel.
 */
using System.Drawing;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public class ImageRegion : IImageRegion
    {
        public ImageRegion(Point pixel)
        {
            Bounds = new Rectangle(pixel, new Size(1, 1));
        }

        public Rectangle Bounds { get; }
    }
}
