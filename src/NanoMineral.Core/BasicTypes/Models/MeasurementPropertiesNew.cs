/*
 * Holds a measurement's scale, its image size in pixels, and its bounds in microns as a WPF Rect.
 */
using System.Windows;
using Size = System.Drawing.Size;

namespace Rendario.Applications.NanoMineral.BasicTypes.Models
{
    public class MeasurementPropertiesNew
    {
        public double MicronsPerPixel { get; set; }

        public Size ImageSizePixels { get; set; }

        public Rect MeasurementBoundsMicrons { get; set; }
    }
}
