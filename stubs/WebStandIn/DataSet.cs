// Stand-in for the web service, for local runs and tests: game data read from the data folder, one JSON file per dictionary and key.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebStandIn
{
    public class DataSet
    {
        private readonly string _folder;

        public DataSet(string folder)
        {
            _folder = folder;
        }

        /// <summary>The JSON in {folder}/{dictionary}/{key}.json, or null when there is no such file (or the names are not plain file names).</summary>
        public JToken Load(string dictionary, string key)
        {
            if (!IsPlainName(dictionary) || !IsPlainName(key))
            {
                return null;
            }
            var path = Path.Combine(_folder, dictionary, key + ".json");
            return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : null;
        }

        /// <summary>Fills every null value of every dictionary (JSON object) in the payload request; unknown keys stay null.</summary>
        public JObject FillPayload(JObject request)
        {
            foreach (var dictionary in request.Properties().Where(p => p.Value is JObject))
            {
                foreach (var entry in ((JObject)dictionary.Value).Properties().Where(e => e.Value.Type == JTokenType.Null).ToList())
                {
                    var value = Load(dictionary.Name, entry.Name);
                    if (value != null)
                    {
                        entry.Value = value;
                    }
                }
            }
            return request;
        }

        /// <summary>
        /// The raw scale data in RawScaleData/{version}.json for every item level from 1 to MaxItemLevel (see RawScaleLevel); null
        /// without the file.
        /// </summary>
        public JObject RawScaleData(string version)
        {
            var file = RawScaleFile(version);
            if (file == null)
            {
                return null;
            }
            var result = new JObject();
            for (var ilvl = 1; ilvl <= MaxItemLevel; ilvl++)
            {
                result[ilvl.ToString()] = RawScaleLevel(file, ilvl);
            }
            return result;
        }

        /// <summary>The raw scale data of one item level (see RawScaleLevel); null without the file.</summary>
        public JToken RawScaleData(string version, int ilvl)
        {
            var file = RawScaleFile(version);
            return file == null ? null : RawScaleLevel(file, ilvl);
        }

        private JObject RawScaleFile(string version) => Load("RawScaleData", version) is JObject file && file.HasValues ? file : null;

        // A level the file holds as it is, one between two of its levels linear between them, one beyond either end as the nearest.
        private static JToken RawScaleLevel(JObject file, int ilvl)
        {
            var levels = file.Properties().Select(p => int.Parse(p.Name)).OrderBy(x => x).ToArray();
            // The nearest levels at or below and at or above it; beyond either end both are the end.
            var low = levels.LastOrDefault(x => x <= ilvl, levels[0]);
            var high = levels.FirstOrDefault(x => x >= ilvl, levels[^1]);
            return low == high
                ? file[low.ToString()].DeepClone()
                : Interpolate(file[low.ToString()], file[high.ToString()], (ilvl - low) / (double)(high - low));
        }

        public const int MaxItemLevel = 1300;

        // Every number of a between it and the number at the same place in b, at the fraction t; whole numbers stay whole.
        private static JToken Interpolate(JToken a, JToken b, double t)
        {
            switch (a)
            {
                case JObject o:
                    return new JObject(o.Properties().Select(p => new JProperty(p.Name, Interpolate(p.Value, b[p.Name], t))));
                case JArray array:
                    return new JArray(array.Select((x, i) => Interpolate(x, b[i], t)));
                default:
                    var value = (double)a + ((double)b - (double)a) * t;
                    return a.Type == JTokenType.Integer ? new JValue((long)Math.Round(value)) : new JValue(value);
            }
        }

        private static bool IsPlainName(string name) =>
            !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOf('\\') < 0;
    }
}
