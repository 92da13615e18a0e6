/*
 * Records how the client last viewed a result and turns data-point values into lookup keys. Only
 * Lookup columns, plus Interpolate columns when asked, go into a key, so points differing only in
 * other columns share one. The point overload flattens a data point through its CSV header and row
 * and passes that dictionary to the value overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// This is used on the client to describe the last settings used viewing a particular result.
    /// </summary>
    public class SimReportView
    {
        public class SimReportSort
        {
            public string Column { get; set; }
            public bool Desc { get; set; }
        }

        public class SimReportDataParamColumn
        {
            public string Column { get; set; }
            public SimDataParamColumnTypes Type { get; set; }
        }

        public string Id { get; set; }

        /// <summary>
        /// The report id, for use as a row key
        /// </summary>
        public string ReportId { get; set; }

        public List<string> Columns { get; set; }

        public List<SimReportSort> Sort { get; set; }

        public bool UseReference { get; set; }

        public bool IsAbsolute { get; set; }

        public bool IsPercent { get; set; }

        public string NormalizeColumn { get; set; }

        public bool IsNormalizeDelta { get; set; }

        public List<SimReportDataParamColumn> DataParamColumns { get; set; }
        public Dictionary<string, string> DataParamDefaults { get; set; }

        /// <summary>
        /// Values are joined with "|" in column-name order, so the key does not depend on the order
        /// of DataParamColumns; with no data-param columns the key is the empty string.
        /// </summary>
        public string ToLookupKey(Dictionary<string, string> values, bool includeInterpolated)
        {
            if (DataParamColumns?.Count > 0)
            {                
                Dictionary<string, string> lookupColumns = new Dictionary<string, string>();
                foreach(var col in DataParamColumns.Where(x=>x.Type == SimDataParamColumnTypes.Lookup || (includeInterpolated && x.Type == SimDataParamColumnTypes.Interpolate)))
                {
                    var lookupValue = values.GetOrDefault(col.Column);
                    // For equipment id columns named Eq...Id, a unique id is reduced to the first
                    // part from SplitUniqueId, or "0" when that part is not positive; empty or "0"
                    // values pass through as they are.
                    if (col.Column.StartsWith("Eq") && col.Column.EndsWith("Id") && !String.IsNullOrEmpty(lookupValue) && lookupValue != "0")
                    {
                        var split = ItemBase.SplitUniqueId(lookupValue);
                        if (split.Item1 > 0)
                        {
                            lookupValue = split.Item1.ToString();
                        }
                        else
                        {
                            lookupValue = 0.ToString();
                        }
                    }
                    lookupColumns[col.Column] = lookupValue;
                }

                return String.Join("|", lookupColumns.OrderBy(x => x.Key).Select(x => x.Value));
            }

            return "";
        }

        public string ToLookupKey(SimDataPoint point, bool includeInterpolated)
        {
            if (DataParamColumns?.Count > 0)
            {
                Dictionary<string, string> lookupColumns = new Dictionary<string, string>();

                // Header and row are split on commas and paired by position, so this relies on
                // equal counts and on no value containing a comma.
                string[] cols = point.CsvHeader().Split(',');
                string[] vals = point.ToCsv().Split(',');
                for(int i = 0; i < vals.Length; i++)
                {
                    lookupColumns[cols[i]] = vals[i];
                }                

                return ToLookupKey(lookupColumns, includeInterpolated);
            }

            return "";
        }
    }
}
