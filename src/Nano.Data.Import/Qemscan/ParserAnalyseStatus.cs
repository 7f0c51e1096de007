using System;

namespace Nano.Data.Import.Qemscan
{
    /// <summary>
    /// Enum to describe the result of an attempt to parse the contents of a file <see cref="QemscanScanfileContentsParser.ParseFile(string)"/>
    /// or to extract image size from a Qemscan scan file <see cref="QemscanScanfileHelper.TryGetQemscanScanfileSize(string, out int)"/> 
    /// </summary>
    public enum ParserAnalyseStatus
    {
        /// <summary>
        /// Image successfully parsed
        /// </summary>
        Success = 0,

        /// <summary>
        /// Unable to retrieve the size the of the image
        /// </summary>
        ImageSizeUnknown = 1,

        /// <summary>
        /// Unable to retrieve the XRay data for a pixel
        /// </summary>
        XrayDataMissing = 2,

        /// <summary>
        /// Unable to retrieve XRay data for a pixel
        /// </summary>
        XrayDataCorrupt = 3,

        Interrupted = 4,
    }
}
