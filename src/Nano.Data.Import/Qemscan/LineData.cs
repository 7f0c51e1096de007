/*
 * Holds one parsed data row of the exported CSV. A row gives stage and pixel position, particle
 * and mineral identifiers, detector readings, and two per-element tables keyed by atomic number.
 * ParseCsvLine resets the instance, checks the column count and reads the fixed leading columns.
 * It then hands the two element blocks to StoreElements, which clamps each value into range. Each
 * parse begins with Reset.
 */
using Nano.Utils.Common.System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Nano.Data.Import.Qemscan
{
    public class LineData
    {
        public enum ParseSummaryLineResult
        {
            Valid,
            IncorrectNumberOfColumns
        }

        /// <summary>
        /// Atomic numbers of the first element block, in column order. The entry at position k is
        /// read from column 15 + k, giving 31 columns in all, from 15 to 45.
        /// </summary>
        public static readonly int[] OldSaeAtomicNumbers = new[]
        {
            6, // C
            8, // O
            9, // F
            11, // Na
            12, // Mg
            13, // Al
            14, // Si
            15, // P
            16, // S
            17, // Cl
            19, // K
            20, // Ca
            22, // Ti
            23, // V
            24, // Cr
            25, // Mn
            26, // Fe
            27, // Co
            28, // Ni
            29, // Cu
            30, // Zn
            33, // As
            47, // Ag
            50, // Sn
            51, // Sb
            56, // Ba
            58, // Ce
            74, // W
            79, // Au
            82, // Pb
            83  // Bi
        };
        /// <summary>
        /// Keys of the second element table. StoreElements adds 6 to each value and keeps the
        /// result only while it is still in this set. So 0..86 become 6..92, and the 87 columns
        /// from 46 to 132 fill that range.
        /// </summary>
        public static readonly int[] ElementsNewSae = Enumerable.Range(0, 93).ToArray(); // C-U (Carbon-Uranium)

        public string OriginalLine;

        public LineData()
        {
            // Every listed element starts at zero here, but Reset below clears both dictionaries.
            // Keys therefore exist only for elements that a parse has stored.
            ElementCounts = OldSaeAtomicNumbers.ToDictionary(z => z, z => 0.0f);
            ElementConcentrations = ElementsNewSae.ToDictionary(z => z, z => 0.0f);
            Reset();
        }

        public void Reset()
        {
            ParticleId = 0;
            XMicrons = YMicrons = double.NaN;
            CountRate = LiveTime = Bse = float.NaN;
            // NaN and int.MinValue mark numeric fields that have not been parsed, so a rejected
            // line leaves recognisable placeholders.
            MineralId = YPixel = XPixel = XrayIndex = int.MinValue;
            MineralName = string.Empty;
            ElementCounts.Clear();
            ElementConcentrations.Clear();
        }

        public ParseSummaryLineResult ParseCsvLine(string line)
        {
            using (CultureScope.SetInvariantCulture())
            {
                Reset();

                var splitLine = line.Split(new[] { ',' });

                // A data row has 133 fields: 15 fixed, 31 counts and 87 concentrations. A count of
                // 134 is also accepted; the extra trailing field is never read.
                if (splitLine.Length != 133 && splitLine.Length != 134)
                {
                    return ParseSummaryLineResult.IncorrectNumberOfColumns;
                }

                // Only the two stage coordinates are checked with TryParse, and unreadable text
                // there reports the same IncorrectNumberOfColumns result.
                if (!double.TryParse(splitLine[0], out var x))
                {
                    return ParseSummaryLineResult.IncorrectNumberOfColumns;
                }

                XMicrons = x;
                if (!double.TryParse(splitLine[1], out var y))
                {
                    return ParseSummaryLineResult.IncorrectNumberOfColumns;
                }

                YMicrons = y;
                // The remaining fixed fields use Parse, which throws a FormatException on
                // malformed text instead of returning a result. Columns 4, 12 and 13 are not read.
                XPixel = int.Parse(splitLine[2]);
                YPixel = int.Parse(splitLine[3]);
                ParticleId = int.Parse(splitLine[5]);
                MineralId = int.Parse(splitLine[6]);
                MineralName = splitLine[7];
                XrayFileName = splitLine[8];
                Bse = float.Parse(splitLine[9], CultureInfo.InvariantCulture);
                CountRate = float.Parse(splitLine[10], CultureInfo.InvariantCulture);
                LiveTime = float.Parse(splitLine[11], CultureInfo.InvariantCulture);
                XrayIndex = int.Parse(splitLine[14]);

                OriginalLine = line;

                // parse elements
                StoreElements(splitLine, 15, OldSaeAtomicNumbers, 0, ElementCounts, 1000.0f);
                // Counts are capped at 1000 and concentrations at 100. The offset of 6 in the
                // second call maps its keys onto atomic numbers 6 to 92.
                StoreElements(splitLine, 46, ElementsNewSae, 6, ElementConcentrations, 100.0f);


                return ParseSummaryLineResult.Valid;
            }
        }

        /// <summary>
        /// Walks the atomic numbers in order, reading one column per stored key from startColumn
        /// onward. The counter advances only when a value is stored, so keys rejected by the
        /// Contains test consume no column. Unparsable text becomes 0, and values are clamped to
        /// 0..maxValidElementValue. For example, 1500 under a cap of 1000 stores 1000, and -3
        /// stores 0.
        /// </summary>
        private static void StoreElements(IList<string> tokens, int startColumn, IEnumerable<int> elementAtomicNumbers, int startElement, IDictionary<int, float> elementList, float maxValidElementValue)
        {
            using (CultureScope.SetInvariantCulture())
            {
                var counter = 0; // this is the current column index..

                foreach (var i in elementAtomicNumbers)
                {
                    var index = i + startElement;

                    if (!elementAtomicNumbers.Contains(index))
                    {
                        continue;
                    }

                    if (!float.TryParse(tokens[counter + startColumn], out float val))
                    {
                        val = 0.0f;
                    }
                    else if (val < 0)
                    {
                        val = 0;
                    }
                    else if (val > maxValidElementValue)
                    {
                        val = maxValidElementValue;
                    }
                    elementList[index] = val;
                    ++counter;
                }
            }
        }

        public static IEnumerable<int> NewElementSae => ElementsNewSae;

        public int ParticleId { get; set; }

        public double XMicrons { get; set; }

        public double YMicrons { get; set; }

        public int XPixel { get; set; }

        public int YPixel { get; set; }

        public int MineralId { get; set; }

        public string MineralName { get; set; }

        public int XrayIndex { get; set; }

        public float Bse { get; set; }

        public float CountRate { get; set; }

        public float LiveTime { get; set; }

        public Dictionary<int, float> ElementCounts { get; set; }

        public Dictionary<int, float> ElementConcentrations { get; set; }

        public string XrayFileName { get; set; }
    }
}
