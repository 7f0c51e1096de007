// Stand-in for the maker's ISDX x-ray file library. It reads and writes only the file's metadata, kept as
// "Name=Value" lines (see the README), plain or compressed with GZip as RecompressIsdxFile writes it. A file opened
// for reading is not written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.BasicTypes.QemScan;

namespace Stubs.Host
{
    public sealed class XrayIO : IXrayIO
    {
        private const string BeamVoltageKey = "BeamVoltageKeV";
        private const string XrayDetectorKey = "XrayDetector";
        private const string MnFwhmKey = "MnFwhmKeV";
        private const string LegacyMnFwhmKey = "LegacyMnFwhmEV";

        private Dictionary<string, string> _values;
        private string _path;
        private bool _compressed;
        private bool _changed;
        private bool _readOnly;

        public bool OpenForReading(string path)
        {
            _readOnly = true;
            return Open(path);
        }

        /// <param name="keepExistingData">The stand-in always keeps the file's data.</param>
        public bool OpenAndAppendExistingFile(string path, bool keepExistingData)
        {
            return Open(path);
        }

        public double BeamVoltageKeV => double.Parse(_values[BeamVoltageKey], CultureInfo.InvariantCulture);

        public ISemConfiguration SemConfiguration
        {
            get => new SystemConfiguration(Get(XrayDetectorKey));
            set => Set(XrayDetectorKey, value.XrayDetector);
        }

        public IEdsSystemCalibration EdsCalibration
        {
            get => new EdsCalibration(ParseDouble(Get(MnFwhmKey)), new LegacyCalibration(ParseDouble(Get(LegacyMnFwhmKey))));
            set
            {
                Set(MnFwhmKey, Format(value.CurrentMnFwhmKv));
                Set(LegacyMnFwhmKey, Format(value.SpectralEngineCalibration?.MnFwhmEv));
            }
        }

        public float MnFwHmKv
        {
            get => (float)(ParseDouble(Get(MnFwhmKey)) ?? double.NaN);
            set => Set(MnFwhmKey, float.IsNaN(value) ? null : Format(value));
        }

        public void Dispose()
        {
            if (!_changed || _readOnly)
            {
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(string.Concat(_values.Select(pair => pair.Key + "=" + pair.Value + "\n")));
            using (var file = File.Create(_path))
            using (var stream = _compressed ? new GZipStream(file, CompressionMode.Compress) : (Stream)file)
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            _changed = false;
        }

        private bool Open(string path)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                _compressed = bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b;
                using (var stream = _compressed ? new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress) : (Stream)new MemoryStream(bytes))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var lines = reader.ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    _values = lines.Select(line => line.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2)
                        .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
                }

                if (!_values.TryGetValue(BeamVoltageKey, out var beamVoltage) || ParseDouble(beamVoltage) == null)
                {
                    return false;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException)
            {
                return false;
            }

            _path = path;
            return true;
        }

        private string Get(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        private void Set(string key, string value)
        {
            _values[key] = value ?? string.Empty;
            _changed = true;
        }

        private static double? ParseDouble(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;
        }

        private static string Format(double? value)
        {
            return value?.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
