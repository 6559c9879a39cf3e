/*
 * Holds a CSV row that split into more fields than the header, and rebuilds it by quoting the
 * leading fields that absorbed stray commas so a second parse sees the header's column count.
 */
using System;
using System.Text.RegularExpressions;

namespace Torritix.Genoa.Agent.Plugin.EnergyData
{
    /// <summary>
    /// Class to get and correct bad csv records i.e. CSV records that exceed headder record column count
    /// </summary>
    public class E3EnergyDataBadRecords
    {
        private readonly int RowIndex;
        private readonly int ExtraColumnCount;
        private readonly string RawRecord;

        public E3EnergyDataBadRecords(int rowIndex, int extraColumnCount, string rawRecord)
        {
            ExtraColumnCount = extraColumnCount;
            RawRecord = rawRecord;
            RowIndex = rowIndex;
        }
        public string CorrectBadRecords()
        {
            string correctedRecord = null;

            if (ExtraColumnCount > 0)
            {
                // With one extra column, a,b,c,d becomes "a,b",c,d: the first count plus one
                // fields merge into one quoted field; a non-positive count returns null.
                Regex rgx = new(string.Format("(([^,]*,){{{0}}}[^,]+)(,.*)", ExtraColumnCount));
                correctedRecord = rgx.Replace(RawRecord, @"""$1""$3", 1);
            }

            return correctedRecord;
        }

        public override string ToString()
        {
            return $"Row#:{RowIndex} ExtraColCount:{ExtraColumnCount} RawRecord:{RawRecord}";
        }
    }
}
