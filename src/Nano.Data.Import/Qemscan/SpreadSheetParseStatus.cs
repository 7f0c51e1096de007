namespace Nano.Data.Import.Qemscan
{
    /// <summary>
    /// Enum to describe the result of an attempt to parse a spreadsheet file <see cref="QemscanSpreadSheetParser.ParseFile(string)"/>
    /// </summary>
    public enum SpreadSheetParseStatus
    {
        /// <summary>
        /// Spreadsheet successfully parsed
        /// </summary>
        Success = 0,

        /// <summary>
        /// The spreadsheet contains too few/many columns - two columns per line are expected
        /// <remarks>The older spreadsheets don't contain the Processing Time</remarks>
        /// </summary>
        IncorrectNumberOfColumns = 1,

        /// <summary>
        /// Unable to retrieve the spectra of the pixels
        /// </summary>
        BinarySpectraMissing = 2,

        /// <summary>
        /// Unable to retrieve the id of the minerals from the headers
        /// </summary>
        HeaderInvalid = 3,

        Interrupted = 4,

        /// <summary>
        /// Spreadsheet file was successfully parsed, but the extracted values lead to the conclusion that the spreadsheet was
        /// created from a corrupted scan file.
        /// </summary>
        FileCorrupted = 5,
    }
}
