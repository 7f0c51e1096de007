namespace Rendario.Applications.NanoMineral.Utils
{
    /// <summary>
    /// The unit of a pixel's size.
    /// </summary>
    public sealed class MicronsPerPixel
    {
    }
}
