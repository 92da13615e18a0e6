/*
 * Keeps a JSON payload on a table entity in one of three properties: plain text in Json,
 * gzip-compressed bytes in Gz, or UTF-8 bytes in Data. Both writers measure the text in UTF-16
 * bytes and use Gz when that exceeds 65536, otherwise Json. Both readers check Gz first, then
 * Data, then fall back to Json.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;

namespace CyvaRa.Azure
{
    public class JsonEntity : TableEntity
    {
        public string Json { get; set; }

        public byte[] Gz { get; set; }

        public byte[] Data { get; set; }

        public JsonEntity()
            : base()
        { }

        public JsonEntity(string partitionKey, string rowKey)
            : base(partitionKey, rowKey)
        { }

        public JsonEntity(string partitionKey, string rowKey, string json)
            : base(partitionKey, rowKey)
        {
            // Each UTF-16 code unit counts as two bytes, so 32768 ASCII characters give exactly
            // 65536 bytes and stay in Json, while 32769 are compressed; null or empty text is
            // stored as is.
            if (!string.IsNullOrEmpty(json) && Encoding.Unicode.GetByteCount(json) > 65536)
            {
                // The compressed bytes are UTF-16 behind its byte-order mark, which readers use to
                // detect the encoding; e.g. a 40000-character string becomes 80002 bytes before gzip.
                using (var source = new MemoryStream(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(json)).ToArray()))
                using (var output = new MemoryStream())
                {
                    // The gzip stream is disposed before ToArray so its last block and footer are
                    // flushed into output.
                    using (var dest = new GZipStream(output, CompressionMode.Compress))
                    {
                        source.CopyTo(dest);
                    }

                    Gz = output.ToArray();
                }
            }
            else
            {
                Json = json;
            }
        }

        public string GetJson()
        {
            // StreamReader detects the UTF-16 byte-order mark the constructor writes and reads
            // UTF-8 when no mark is present.
            if (Gz?.Length > 0)
            {
                using(var ms = new MemoryStream(Gz))
                {
                    using(var gzipStream = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        using(var reader = new StreamReader(gzipStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }

            // When neither Gz nor Data holds bytes this returns Json, which may be null.
            if (Data?.Length > 0)
            {
                return Encoding.UTF8.GetString(Data);
            }

            return Json;
        }

        /// <summary>
        /// Uses the same Gz, Data, Json order as GetJson, but Data is parsed with JsonConvert while
        /// the other two go through JsonUtility.
        /// </summary>
        public T FromJson<T>()
        {
            if (Gz?.Length > 0)
            {
                using(var ms = new MemoryStream(Gz))
                using(var gzipStream = new GZipStream(ms, CompressionMode.Decompress))
                {
                    return JsonUtility.DeserializeObject<T>(gzipStream);
                }
            }

            if (Data?.Length > 0)
            {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Data));
            }

            return JsonUtility.DeserializeObject<T>(Json);
        }

        public static JsonEntity ToJson<T>(string partitionKey, string rowKey, T data, bool etag = false)
        {
            var json = new JsonEntity(partitionKey, rowKey)
            {
                Json = JsonUtility.SerializeObject(data, false, true, true)
            };

            if (Encoding.Unicode.GetByteCount(json.Json) > 65536)
            {
                json.Gz = JsonUtility.SerializeObjectToGzippedStream(data, true).ToArray();
                json.Json = null;
            }

            if (etag)
            {
                // An ETag of "*" makes Azure Table updates and deletes match any stored version
                // instead of failing on a concurrency mismatch.
                json.ETag = "*";
            }

            return json;
        }
    }
}
