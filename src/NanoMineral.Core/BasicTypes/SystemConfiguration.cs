/*
 * Describes a SEM configuration by its x-ray detector name alone.
 */
using System;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public class SystemConfiguration : ISemConfiguration
    {
        public SystemConfiguration(string xrayDetector)
        {
            XrayDetector = xrayDetector;
        }

        public SystemConfiguration(ISemConfiguration other) : this(other.XrayDetector)
        {
        }

        public string XrayDetector { get; }

        /// <summary>
        /// Ordinal and case-insensitive: "Det1" matches "DET1", and two nulls match.
        /// </summary>
        public bool XrayDetectorEquals(string xrayDetector)
        {
            return string.Equals(XrayDetector, xrayDetector, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsIdenticalTo(ISemConfiguration other)
        {
            // Unlike XrayDetectorEquals, this is exact and case-sensitive, and it is false when
            // other is null.
            return other != null && XrayDetector == other.XrayDetector;
        }
    }
}
