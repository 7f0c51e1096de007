namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>
    /// Builds the images of a measurement's results.
    /// </summary>
    public interface IResultImagesBuilderFactory
    {
    }
}
