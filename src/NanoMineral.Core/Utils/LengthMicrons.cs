namespace Rendario.Applications.NanoMineral.Utils
{
    /// <summary>
    /// The unit of a length.
    /// </summary>
    public sealed class LengthMicrons
    {
    }
}
