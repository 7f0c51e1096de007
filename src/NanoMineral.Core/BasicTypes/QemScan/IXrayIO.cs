using System;

namespace Rendario.Applications.NanoMineral.BasicTypes.QemScan
{
    /// <summary>
    /// Reads and writes the metadata of an x-ray (.isdx) file. Values set after OpenAndAppendExistingFile reach the
    /// file by Dispose.
    /// </summary>
    public interface IXrayIO : IDisposable
    {
        /// <returns>False when the file is missing or cannot be read.</returns>
        bool OpenForReading(string path);

        /// <returns>False when the file is missing or cannot be read.</returns>
        bool OpenAndAppendExistingFile(string path, bool keepExistingData);

        /// <summary>
        /// Only a getter is declared, so through this interface the beam voltage can be read but
        /// never written.
        /// </summary>
        double BeamVoltageKeV { get; }

        ISemConfiguration SemConfiguration { get; set; }

        /// <summary>
        /// Import stores this resolution with the tile set, and a converted legacy resolution is
        /// written back here, as ImportDataConvertsALegacyCalibration checks.
        /// </summary>
        IEdsSystemCalibration EdsCalibration { get; set; }

        /// <summary>
        /// NaN when the file holds none.
        /// </summary>
        float MnFwHmKv { get; set; }
    }
}
