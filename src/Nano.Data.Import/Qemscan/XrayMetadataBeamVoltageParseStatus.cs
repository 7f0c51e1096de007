using System;
namespace Nano.Data.Import.Qemscan
{
    /// <summary>
    /// Enum to describe the possible errors produced when attempting to parse the beam voltage value (kV) in the XRay .nxd file of an iMeasure scan.
    /// </summary>
    public enum XrayMetadataBeamVoltageParseStatus
    {
        /// <summary>
        /// No errors encountered when attempting to extract and parse the file.
        /// </summary>
        Success = 0,

        /// <summary>
        /// First row of csv file did not have the expected six column headers.
        /// </summary>
        FileContainsInvalidHeaders = 1,

        /// <summary>
        /// The XRay filename pattern <see cref="QemscanExtractorConstants.XrayFilePattern"/> produced an invalid filename.
        /// </summary>
        CouldntExtractXrayFilename = 2,

        /// <summary>
        /// Parsing .csv file failed as there were part regions with no tiles.
        /// </summary>
        CsvFileHasNoPixelData = 3,

        /// <summary>
        /// The XRay file corresponding to the provided beam voltage .csv file does not exist at the expected filepath.
        /// </summary>
        XrayFileDoesntExist = 4,

        /// <summary>
        /// The Xray .nxd file exists, but it was not possible to open the file byte stream. Check if file is open/locked, and repeat.
        /// </summary>
        UnableToOpenXrayFile = 5,

        /// <summary>
        /// The Xray .nxd file exists, but is empty and does not have any content. As such the beam voltage cannot be retrieved.
        /// </summary>
        NxdFileIsEmpty = 6,
    }
}
