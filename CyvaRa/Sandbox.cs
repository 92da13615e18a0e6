using System;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;

namespace CyvaRa
{
  /// <summary>
  /// Emulates a scratch area. Used so that changes are localized to a specific path instead of
  /// shotgunned across the whole disk.
  /// </summary>
  public class Sandbox
  {
    /// <summary>
    /// Stored only; none of the file methods below join their path with it, so relative paths
    /// resolve against the current directory.
    /// </summary>
    private string _path;
    /// <summary>
    /// Path of sandbox
    /// </summary>
    public string SandboxPath => _path;
    /// <summary>
    /// Controls compression of read and write operations. Defaults to true.
    /// </summary>
    public bool DisableCompression { get; set; } = true;
    /// <summary>
    /// Controls indentation of write operations. Defaults to true.
    /// </summary>
    public bool Indent { get; set; } = true;
    /// <summary>
    /// Create new sandbox for the specified path.
    /// </summary>
    /// <param name="path">Path for sandbox</param>
    public Sandbox(string path)
    {
      _path = path;
    }
    /// <summary>
    /// Open file for reading
    /// </summary>
    public FileStream OpenRead(string path)
    {
      // A missing file returns null instead of throwing; the caller owns and must dispose the
      // returned stream.
      if (!File.Exists(path)) return null;
      return File.OpenRead(path);
    }
    /// <summary>
    /// Reads file as bytes. Relative path.
    /// </summary>
    /// <param name="path">Relative path to target file</param>
    /// <returns></returns>
    public byte[] ReadBytes(string path)
    {
      // Both a missing file and an IOException while reading give null; other exceptions, such as
      // a denied access, still propagate.
      byte[] ret = null;
      if (File.Exists(path))
      {
        try
        {
          ret = File.ReadAllBytes(path);
        }
        catch (IOException)
        {
        }
      }
      return ret;
    }
    /// <summary>
    /// Writes file as bytes. Relative path.
    /// </summary>
    /// <param name="data">File as bytes</param>
    /// <param name="path">Relative path to target file</param>
    public void WriteBytes(byte[] data, string path)
    {
      // A bare file name has no directory part, so no directory is created and the write goes to
      // the current directory.
      var dir = Path.GetDirectoryName(path);
      if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
      }
      try
      {
        // FileMode.Create truncates an existing file; an IOException here is swallowed, so a
        // failed write is silent.
        using (var file = File.Open(path, FileMode.Create, FileAccess.Write))
        {
          file.Write(data, 0, data.Length);
        }
      }
      catch (IOException)
      {
      }
    }
    /// <summary>
    /// Reads file as string. Relative path.
    /// </summary>
    /// <param name="path">Relative path to target file</param>
    /// <returns></returns>
    public string ReadString(string path)
    {
      string ret = null;
      if (File.Exists(path))
      {
        try
        {
          ret = File.ReadAllText(path);
        }
        catch (IOException)
        {
        }
      }
      return ret;
    }
    /// <summary>
    /// Writes file as string. Relative path.
    /// </summary>
    /// <param name="data">File as string</param>
    /// <param name="path">Relative path to target file</param>
    public void WriteString(string data, string path)
    {
      var dir = Path.GetDirectoryName(path);
      if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
      }
      try
      {
        // Written with UTF-8 encoding; an IOException leaves any existing file as it was, or
        // partly written.
        File.WriteAllText(path, data);
      }
      catch (IOException)
      {
      }
    }
    /// <summary>
    /// Deletes target file. Relative path.
    /// </summary>
    /// <param name="path">Relative path to target file</param>
    public void Delete(string path)
    {
      if (File.Exists(path))
      {
        try
        {
          // Every exception is swallowed here, not just IOException, so a failed delete never
          // reaches the caller.
          File.Delete(path);
        }
        catch
        {
        }
      }
    }
    /// <summary>
    /// Reads and JSON deserializes file. Relative path.
    /// </summary>
    /// <typeparam name="T">Type to deserialize into</typeparam>
    /// <param name="path">Relative path to target file</param>
    /// <returns></returns>
    public T Read<T>(string path)
    {
      T ret = default(T);
      if (File.Exists(path))
      {
        try
        {
          using (var file = File.OpenRead(path))
          {
            // The same flag must be used for reading as for writing, or a gzip file is parsed as
            // plain JSON and the reverse.
            if (DisableCompression)
            {
              var serializer = JsonUtility.GetSerializer(JsonUtility.SerializerSettings(false, true, true));
              using (var reader = new StreamReader(file))
              {
                return (T)serializer.Deserialize(reader, typeof(T));
              }
            }
            else
            {
              using (var zip = new GZipStream(file, CompressionMode.Decompress))
              {
                var serializer = JsonUtility.GetSerializer(JsonUtility.SerializerSettings(false, true, true));
                using (var reader = new StreamReader(zip))
                {
                  return (T)serializer.Deserialize(reader, typeof(T));
                }
              }
            }
          }
        }
        catch (IOException)
        {
        }
      }
      // Reached only when the file is missing or an IOException occurs; a JSON parse error still
      // throws.
      return ret;
    }
    /// <summary>
    /// Serializes T via JSON and writes to stream
    /// </summary>
    /// <param name="obj">Object</param>
    /// <param name="path">Path</param>
    public void Write<T>(T obj, string path)
    {
      var dir = Path.GetDirectoryName(path);
      if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
      }
      try
      {
        // File.Create truncates first, so if serialization throws partway, the file is left
        // holding partial JSON.
        using (var file = File.Create(path))
        {
          if (DisableCompression)
          {
            var serializer = JsonUtility.GetSerializer(JsonUtility.SerializerSettings(Indent, true, true));
            using (var writer = new StreamWriter(file))
            {
              serializer.Serialize(writer, obj);
            }
          }
          else
          {
            // Disposing the gzip stream writes the footer before the file is closed, so the nested
            // using blocks must stay in this order.
            using (var zip = new GZipStream(file, CompressionMode.Compress))
            {
              var serializer = JsonUtility.GetSerializer(JsonUtility.SerializerSettings(Indent, true, true));
              using (var writer = new StreamWriter(zip))
              {
                serializer.Serialize(writer, obj);
              }
            }
          }
        }
      }
      catch (IOException)
      {
      }
    }
  }
}
