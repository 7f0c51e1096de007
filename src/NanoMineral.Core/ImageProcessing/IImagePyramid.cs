using Rendario.Applications.NanoMineral.BasicTypes;

namespace ImageProcessing
{
    /// <summary>
    /// An image kept at several scales, built pixel region by pixel region.
    /// </summary>
    public interface IImagePyramid<T>
    {
        void Update(IImageRegion region, T value);

        /// <summary>
        /// Writes every level of the pyramid.
        /// </summary>
        void Save();
    }
}
