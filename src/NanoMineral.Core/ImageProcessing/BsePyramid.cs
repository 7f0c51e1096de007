using System.IO;

namespace ImageProcessing
{
    public static class BsePyramid
    {
        /// <returns>The folder of the BSE image pyramid of the tile set <paramref name="id"/>.</returns>
        public static string PyramidDirectory(string dataFolder, string id)
        {
            return Path.Combine(dataFolder, "BsePyramid", id);
        }
    }
}
