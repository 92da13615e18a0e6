using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.IO.Compression;
using System.Linq;

namespace CyvaRa
{
  /// <summary>
  /// Helper for JSON serialization/deserialization
  /// </summary>
  public static class JsonUtility
  {
    /// <summary>
    /// A null naming strategy keeps C# property names exactly as declared, so the JSON keys match
    /// the names that CompareBasicProperty tests, such as "Build" and "RequiredSpec".
    /// </summary>
    private static readonly IContractResolver _resolver = new DefaultContractResolver()
    {
      NamingStrategy = null
    };

    /// <summary>
    /// Maps version numbers of API to the historical WoW game version that caused a change.
    /// Used when parsing aura icons.
    /// </summary>
    public static readonly Dictionary<int, int> VersionMap = new Dictionary<int, int>
    {
      // caused by patch 8.1.0
      { 22248, 22201 },
      { 22290, 22201 },

      // caused by patch 8.1.5
      { 22566, 22498 },
      { 22624, 22498 },

      // caused by patch 8.2.0
      { 22900, 22864 },
      { 22996, 22900 },

      // caused by patch 8.2.5
      { 23360, 23244 },
      { 23361, 23360 },
      { 23420, 23360 },

      // caused by patch 8.3.0
      { 24367, 24330 },

      // caused by patch 9.0.0
      { 25549, 25326 },
      { 25550, 25326 },
      { 25551, 25326 },

      // 9.0.2
      { 27075, 27026 },

      // 9.0.5
      { 27291, 27219 },
      { 27326, 27219 },

      // 9.1.0
      { 27405, 27404 },
      { 27481, 27404 },
      { 27547, 27404 },
      { 27602, 27404 },
      { 27603, 27404 },
      { 27604, 27404 },
      { 27605, 27404 },

      // 9.1.5
      { 27980, 27791 },
      { 28153, 27791 },
      { 28154, 27791 },
      { 28657, 27791 },

      // 9.2.0
      { 28658, 28616 },
      { 28710, 28616 },

      // 9.2.5
      { 28833, 28724 },
      { 28834, 28724 },
      { 29139, 28724 },

      // 10.0.0
      { 29297, 29139 },

      // 10.0.2
      { 29704, 29683 },
    };

    /// <summary>
    /// Creates dotnet standard Json.NET serializer settings object.
    /// </summary>
    /// <param name="indent">Indent standard?</param>
    /// <param name="ignoreNulls">Ignore nulls?</param>
    /// <param name="ignoreDefaults">Ignore default values?</param>
    /// <returns></returns>
    public static JsonSerializerSettings SerializerSettings(bool indent = false, bool ignoreNulls = true, bool ignoreDefaults = true)
    {
      var ret = new JsonSerializerSettings();
      PopulateSettings(ret, indent, ignoreNulls, ignoreDefaults);
      return ret;
    }

    /// <summary>
    /// Populates a dotnet standard Json.NET serializer settings object.
    /// </summary>
    /// <param name="settings">Settings.</param>
    /// <param name="indent">Indent standard?</param>
    /// <param name="ignoreNulls">Ignore nulls?</param>
    /// <param name="ignoreDefaults">Ignore default values?</param>
    public static void PopulateSettings(JsonSerializerSettings settings, bool indent = false, bool ignoreNulls = true, bool ignoreDefaults = true)
    {
      settings.Formatting = indent == true ? Formatting.Indented : Formatting.None;
      settings.ContractResolver = _resolver;
      settings.NullValueHandling = ignoreNulls == true ? NullValueHandling.Ignore : NullValueHandling.Include;
      // Populate together with Ignore means defaults are left out on write and refilled on read,
      // so a round trip restores omitted members to their default values.
      settings.DefaultValueHandling = ignoreDefaults == true ? DefaultValueHandling.Ignore | DefaultValueHandling.Populate : DefaultValueHandling.Include;
      settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
      // Enums are written as names, not numbers, so renaming an enum member changes stored JSON
      // and breaks reading older data.
      settings.Converters = new List<JsonConverter>() { new StringEnumConverter() };
    }

    /// <summary>
    /// Gets the serializer for the specified settings object.
    /// </summary>
    /// <returns>The serializer.</returns>
    public static JsonSerializer GetSerializer(JsonSerializerSettings settings)
    {
      // Only these settings plus the converters are copied; any other setting on the source object
      // is not carried over to the serializer.
      var ret = new JsonSerializer()
      {
        DateTimeZoneHandling = settings.DateTimeZoneHandling,
        NullValueHandling = settings.NullValueHandling,
        DefaultValueHandling = settings.DefaultValueHandling,
        Formatting = settings.Formatting,
        ContractResolver = settings.ContractResolver,
      };
      if (settings.Converters != null)
      {
        foreach (var converter in settings.Converters)
        {
          ret.Converters.Add(converter);
        }
      }
      return ret;
    }

    /// <summary>
    /// Serializes the specified data to a string
    /// </summary>
    /// <param name="data"></param>
    /// <param name="indent">Pretty print</param>
    /// <param name="ignoreNulls">Ignore nulls</param>
    /// <param name="ignoreDefaults">Ignore default values</param>
    /// <returns></returns> 
    public static string SerializeObject(object data, bool indent = false, bool ignoreNulls = true, bool ignoreDefaults = true)
    {
      return JsonConvert.SerializeObject(data, SerializerSettings(indent, ignoreNulls, ignoreDefaults));
    }

    /// <summary>
    /// Deserializes the specified string as the specified type.
    /// Expects string that is formatted correctly.
    /// </summary>
    /// <param name="data"></param>
    public static T DeserializeObject<T>(string data)
    {
      return JsonConvert.DeserializeObject<T>(data, SerializerSettings(false, true, true));
    }

    /// <summary>
    /// Deserializes the specified string as the specified type.
    /// Expects string that is formatted correctly.
    /// </summary>
    /// <param name="data"></param>
    public static object DeserializeObject(string data, Type t)
    {
      return JsonConvert.DeserializeObject(data, t, SerializerSettings(false, true, true));
    }

    /// <summary>
    /// Serializes the specified data as UTF8 into the specified stream.
    /// </summary>
    /// <param name="stream">UTF8 stream</param>
    /// <param name="data">Data</param>
    /// <param name="indent">Pretty print</param>
    /// <param name="ignoreNulls">Ignore null values</param>
    /// <param name="ignoreDefaults">Ignore default values</param>
    public static void SerializeObject(Stream stream, object data, bool indent = false, bool ignoreNulls = true, bool ignoreDefaults = true)
    {
      var serializer = GetSerializer(SerializerSettings(indent, ignoreNulls, ignoreDefaults));
      var writer = new StreamWriter(stream);
      serializer.Serialize(writer, data);
      // The writer is flushed but not disposed so the caller's stream stays open after writing.
      writer.Flush();
    }

    /// <summary>
    /// Deserializes stream data into specified type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="stream">UTF8 encoded Stream</param>
    public static T DeserializeObject<T>(Stream stream)
    {
      var serializer = GetSerializer(SerializerSettings(false, true, true));
      var reader = new StreamReader(stream);
      return (T)serializer.Deserialize(reader, typeof(T));
    }

    /// <summary>
    /// Wraps serialize call for convenience and writes the result into a MemoryStream.
    /// </summary>
    /// <param name="data"></param>
    public static MemoryStream SerializeObjectToStream(object data)
    {
      var serializer = GetSerializer(SerializerSettings(false, true, true));
      var stream = new MemoryStream();
      var writer = new StreamWriter(stream);
      serializer.Serialize(writer, data);
      writer.Flush();
      // Rewinding lets the caller read the stream from the start without seeking first.
      stream.Seek(0, SeekOrigin.Begin);
      return stream;
    }

    /// <summary>
    /// Serializes the specified data into the output stream.
    ///
    /// This method assumes ownership of the stream. So it will not follow standard behaviour.
    /// - Dispose, flush, or move to another stream when done.
    /// 
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="data"></param>
    /// <param name="indent"></param>
    public static void SerializeObjectToStream(Stream stream, object data, bool indent = false)
    {
      var serializer = GetSerializer(SerializerSettings(indent, true, true));
      // NOT wrapped in using here to conform to documented behaviour
      var writer = new StreamWriter(stream);
      serializer.Serialize(writer, data);
      writer.Flush();
    }

    /// <summary>
    /// Wraps serialize call for convenience and writes the result into a gzipped MemoryStream.
    /// </summary>
    /// <param name="data"></param>
    public static MemoryStream SerializeObjectToGzippedStream(object data, bool ignoreDefaults = true)
    {
      // IDisposable not needed per API docs
      var serializer = GetSerializer(SerializerSettings(false, true, ignoreDefaults));
      var stream = new MemoryStream();
      // leaveOpen is true so disposing the GZip stream finishes the compressed data without
      // closing the MemoryStream that is returned.
      using (var compressed = new GZipStream(stream, CompressionMode.Compress, true))
      using (var writer = new StreamWriter(compressed))
      {
        serializer.Serialize(writer, data);
      }
      // The seek must come after the using block, because the gzip footer is only written when the
      // compressor is disposed.
      stream.Seek(0, SeekOrigin.Begin);
      return stream;
    }

    /// <summary>
    /// Clones the specified object.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="obj"></param>
    public static T Clone<T>(T obj)
    {
      // A JSON round trip, so members that are not serialized are lost and defaults dropped on
      // write are restored on read.
      return DeserializeObject<T>(SerializeObject(obj, false, true, true));
    }

    /// <summary>
    /// Deep compares two raw json objects. Reports differences to ret.
    /// </summary>
    /// <param name="path">Path</param>
    /// <param name="ret">Compare object to recursively build. Created if null</param>
    /// <param name="oldObj">Old object</param>
    /// <param name="newObj">New object</param>
    /// <param name="oldBuild">Old build. Used for some diff properties for special cases.</param>
    /// <param name="newBuild">New build. Used for some diff properties for special cases.</param>
    public static void CompareObject(Stack<string> path, ref JObject ret, JObject oldObj, JObject newObj, int oldBuild, int newBuild)
    {
      // Callers may pass null at the top level; the same stack is then pushed and popped through
      // the whole recursion.
      if (path == null)
      {
        path = new Stack<string>();
      }
      
      // The keys already seen in the new object, so the second loop only visits keys that were
      // removed.
      var newKeys = new HashSet<string>();
      // Check properties present in new
      foreach (var kv in newObj)
      {
        newKeys.Add(kv.Key);
        path.Push(kv.Key);
        var oldVal = oldObj[kv.Key];
        var newVal = kv.Value;
        // A missing old key gives a null old value, which is reported as an added property.
        CompareRawProperty(path, ref ret, kv.Key, oldVal, newVal, oldBuild, newBuild);
        path.Pop();
      }

      // Check for properties that are only present in old
      foreach (var kv in oldObj)
      {
        if (!newKeys.Contains(kv.Key))
        {
          path.Push(kv.Key);
          var newVal = newObj[kv.Key];
          var oldVal = kv.Value;
          CompareRawProperty(path, ref ret, kv.Key, oldVal, newVal, oldBuild, newBuild);
          path.Pop();
        }
      }
    }

    /// <summary>
    /// Helper that is used for recursive comparison logic to identify the type of node being compared.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="ret"></param>
    /// <param name="propName"></param>
    /// <param name="oldVal"></param>
    /// <param name="newVal"></param>
    /// <param name="oldBuild"></param>
    /// <param name="newBuild"></param>
    private static void CompareRawProperty(Stack<string> path, ref JObject ret, string propName, JToken oldVal, JToken newVal, int oldBuild, int newBuild)
    {
      // Either side being absent is a basic diff, so a whole added or removed subtree is reported
      // as one entry instead of recursing into it.
      if (oldVal == null || newVal == null)
      {
        CompareBasicProperty(path, ref ret, propName, oldVal, newVal, oldBuild, newBuild);
      }
      else if (newVal.Type == JTokenType.Object && oldVal.Type == JTokenType.Object)
      {
        // A token type change between builds falls through to a basic comparison.
        CompareObject(path, ref ret, (JObject)oldVal, (JObject)newVal, oldBuild, newBuild);
      }
      else if (newVal.Type == JTokenType.Array && oldVal.Type == JTokenType.Array)
      {
        var oldArr = (JArray)oldVal;
        var newArr = (JArray)newVal;
        // Indexes of the longer array are walked, so elements present in only one side are
        // reported as added or removed.
        for (int i = 0; i < Math.Max(oldArr.Count, newArr.Count); i++)
        {
          path.Push(i.ToString());
          var oldArrVal = oldArr.Count > i ? oldArr[i] : null;
          var newArrVal = newArr.Count > i ? newArr[i] : null;
          // The parent property name is passed down for each element, so ignore rules such as
          // "Build" also apply to array items.
          CompareRawProperty(path, ref ret, propName, oldArrVal, newArrVal, oldBuild, newBuild);
          path.Pop();
        }
      }
      else
      {
        CompareBasicProperty(path, ref ret, propName, oldVal, newVal, oldBuild, newBuild);
      }
    }

    /// <summary>
    /// Compares two basic nodes at the current level. 
    /// For these nodes we compare their values directly.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="ret"></param>
    /// <param name="propName"></param>
    /// <param name="oldVal"></param>
    /// <param name="newVal"></param>
    /// <param name="oldBuild"></param>
    /// <param name="newBuild"></param>
    private static void CompareBasicProperty(Stack<string> path, ref JObject ret, string propName, JToken oldVal, JToken newVal, int oldBuild, int newBuild)
    {
      // The logic is intended to exclude some properties from containing meaningful diffs.
      var oldTemp = oldVal?.ToString();
      var newTemp = newVal?.ToString();
      // Ignore FirstSeenBuild and Build inside an object
      if (propName == "Build"
        || propName == "FirstSeenBuild")
      {
        // These properties change on every build and would flood the diff with noise.
        return;
      }

      // Don't capture RequiredSpec diffs for builds older than 21737
      if (propName == "RequiredSpec")
      {
        // use build ranges > 0 to exclude builds
        // that didn't have this property
        if ((oldBuild > 0 && oldBuild < 21737)
          || (newBuild > 0 && newBuild < 21737))
        {
          // A build of 0 means unknown and does not trigger the skip; for example old 21000 with
          // new 22000 skips, but old 0 with new 22000 does not.
          return;
        }
      }

      // Mask aura icon url
      // so we only capture relevant aura diffs
      if (propName == "AuraDescriptionParsed")
      {
        // The build is mapped to the one whose icon path it shares, for example 22290 maps to
        // 22201, so the icon prefix strips correctly.
        if (VersionMap.ContainsKey(oldBuild))
        {
          oldBuild = VersionMap[oldBuild];
        }
        if (VersionMap.ContainsKey(newBuild))
        {
          newBuild = VersionMap[newBuild];
        }
        if (oldTemp != null)
        {
          // The build-specific icon host prefix is removed so that only text changes in the aura
          // description count as a diff.
          oldTemp = oldTemp.Replace($"media-azeroth.cursecdn.com/wow/icons/{oldBuild}", "");
        }
        if (newTemp != null)
        {
          newTemp = newTemp.Replace($"media-azeroth.cursecdn.com/wow/icons/{newBuild}", "");
        }
      }

      // The masked strings are compared, but the stored Old and New values keep the original
      // unmasked tokens.
      if (oldTemp != newTemp)
      {
        if (ret == null)
        {
          ret = new JObject();
        }
        // A later diff at the same path overwrites the earlier one, so each path keeps a single
        // entry.
        ret[PathToPropertyName(path)] = new JObject()
        {
          ["Old"] = oldVal,
          ["New"] = newVal
        };
      }
    }

    private static string PathToPropertyName(Stack<string> path)
    {
      // The stack enumerates from the top, so it is reversed to build a root-first key, for
      // example "Effects:0:Value".
      return string.Join(":", path.Reverse());
    }
  }
}
