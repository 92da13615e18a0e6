// Stand-in for the web service, for local runs and tests: game data read from the data folder, one JSON file per dictionary and key.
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

        private static bool IsPlainName(string name) =>
            !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOf('\\') < 0;
    }
}
