/*
 * Builds a small QEMSCAN export on disk for the import tests, made of an .nxd file of pixel lines
 * and an x-ray file of key=value metadata, both in a fresh temporary folder. Tests call WriteXray
 * and WriteNxd, which rewrite the files and return the export so calls can be chained. They then
 * call Open to get a data source as the application would. Pixel builds lines that match Headers
 * column for column. Dispose deletes the folder, including the data folder the import writes into.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nano.Data.Import.Qemscan;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Database;

namespace Nano.Data.Import.Tests
{
    /// <summary>
    /// A small QEMSCAN export (an .nxd file and its stand-in x-ray file) in a temporary folder.
    /// </summary>
    internal sealed class TestExport : IDisposable
    {
        /// <summary>
        /// There are 133 columns in all. The first 15 are per-pixel fields. Then come 31 count
        /// columns from index 15, starting at carbon, and 87 concentration columns from index 46,
        /// covering carbon through uranium, atomic numbers 6 to 92.
        /// </summary>
        public const string Headers = "X(um),Y(um),X,Y,Field ID,Particle ID,Mineral ID,Mineral Name,File Name,BSE,Count Rate,Live Time,Counts,SAE Confidence,Xray Index,C,O,F,Na,Mg,Al,Si,P,S,Cl,K,Ca,Ti,V,Cr,Mn,Fe,Co,Ni,Cu,Zn,As,Ag,Sn,Sb,Ba,Ce,W,Au,Pb,Bi,C,N,O,F,Ne,Na,Mg,Al,Si,P,S,Cl,Ar,K,Ca,Sc,Ti,V,Cr,Mn,Fe,Co,Ni,Cu,Zn,Ga,Ge,As,Se,Br,Kr,Rb,Sr,Y,Zr,Nb,Mo,Tc,Ru,Rh,Pd,Ag,Cd,In,Sn,Sb,Te,I,Xe,Cs,Ba,La,Ce,Pr,Nd,Pm,Sm,Eu,Gd,Tb,Dy,Ho,Er,Tm,Yb,Lu,Hf,Ta,W,Re,Os,Ir,Pt,Au,Hg,Tl,Pb,Bi,Po,At,Rn,Fr,Ra,Ac,Th,Pa,U";

        /// <summary>
        /// Pixel positions in microns are offset by 1000 and 2000 and step by this spacing.
        /// </summary>
        public const double MicronsPerPixel = 2.5;

        /// <summary>
        /// The id is fixed so tests can find the tile set and the pyramid folder by it; it also
        /// starts the x-ray file name.
        /// </summary>
        public static readonly Guid MeasurementGuid = new Guid("6f1c2b7e-0d6a-4b43-9a0e-5b3f3c1d2e4f");

        public TestExport()
        {
            // A new GUID for each export keeps parallel or leftover runs from sharing files.
            Folder = Path.Combine(Path.GetTempPath(), "qemscan-" + Guid.NewGuid());
            Directory.CreateDirectory(Folder);
            NxdFile = Path.Combine(Folder, "measurement.nxd");
            XrayFile = Path.Combine(Folder, XrayFileName);
        }

        public string XrayFileName => MeasurementGuid + "_1.isdx";

        public string Folder { get; }

        public string NxdFile { get; }

        public string XrayFile { get; }

        /// <summary>
        /// The data folder lies inside Folder, so Dispose also removes what the import wrote.
        /// </summary>
        public string DataFolder => Path.Combine(Folder, "measurement-data");

        /// <summary>
        /// Two particles: one of three pixels in a row, one of a single pixel.
        /// </summary>
        public IEnumerable<string> TwoParticles()
        {
            yield return Pixel(0, 0, 1, 120, 0);
            yield return Pixel(1, 0, 1, 130, 1);
            yield return Pixel(2, 0, 1, 140, 2);
            // The lone pixel at 5, 3 makes the image 6 by 4 pixels.
            yield return Pixel(5, 3, 2, 200, 3);
        }

        /// <summary>
        /// A pixel line of 133 columns: hematite, 70 % Fe and 30 % O.
        /// </summary>
        public string Pixel(int x, int y, int particleId, float bse, int xrayIndex)
        {
            // Every column not set below stays "0", so it reads as zero counts and zero
            // concentration.
            var columns = Enumerable.Repeat("0", 133).ToArray();
            columns[0] = (1000 + x * MicronsPerPixel).ToString(CultureInfo.InvariantCulture);
            columns[1] = (2000 + y * MicronsPerPixel).ToString(CultureInfo.InvariantCulture);
            columns[2] = x.ToString();
            columns[3] = y.ToString();
            columns[5] = particleId.ToString();
            columns[7] = "Hematite";
            columns[8] = XrayFileName;
            columns[9] = bse.ToString(CultureInfo.InvariantCulture);
            columns[11] = "0.01";
            columns[14] = xrayIndex.ToString();
            // The concentration of element Z is in column 46 + Z - 6, since that block starts with
            // carbon: column 66 for iron and 48 for oxygen.
            columns[46 + 26 - 6] = "70";
            columns[46 + 8 - 6] = "30";
            return string.Join(",", columns);
        }

        public TestExport WriteNxd(IEnumerable<string> pixelLines, string headers = Headers)
        {
            // The file holds a version line, then the headers, then one line per pixel.
            File.WriteAllLines(NxdFile, new[] { "iDiscover Export Version,1", headers }.Concat(pixelLines));
            return this;
        }

        public TestExport WriteXray(string detector = "XFlash 5010", string mnFwhmKeV = "0.13", string legacyMnFwhmEV = "")
        {
            // Each value is written as given, so an empty string leaves that key blank.
            File.WriteAllText(XrayFile, "BeamVoltageKeV=20\nXrayDetector=" + detector + "\nMnFwhmKeV=" + mnFwhmKeV + "\nLegacyMnFwhmEV=" + legacyMnFwhmEV + "\n");
            return this;
        }

        /// <summary>
        /// Opens the export as the application does.
        /// </summary>
        public Task<QemScanDataSource> Open(IMessageDisplayer messages = null)
        {
            return QemScanDataSource.CreateAndMigrate(NxdFile, new FileSystem(), new XRayDbContextFactoryFactory(), messages);
        }

        public void Dispose()
        {
            // A cancelled import returns before the x-ray file's conversion, which it cancels, has stopped writing.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // This also deletes the data folder, and it is retried every 100 ms.
                    Directory.Delete(Folder, true);
                    return;
                }
                catch (IOException) when (attempt < 50)
                {
                    // There are up to 49 waits of 100 ms; on the 50th failure the when filter no
                    // longer matches and the IOException reaches the test.
                    Thread.Sleep(100);
                }
            }
        }
    }
}
