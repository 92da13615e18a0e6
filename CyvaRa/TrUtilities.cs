/*
 * Extension helpers for classifying exceptions, counting in dictionaries, combining and summing
 * sequences, running async work with limited concurrency, and moving JSON over HTTP or as gzipped
 * blobs. The exception checks first flatten any AggregateException, then match types exactly or
 * walk InnerException chains. The blob helpers pair up: UpdateGzippedBlobAsync writes gzipped JSON
 * that GetGzippedBlobAsync reads back. TrQueueMessage carries one dequeued queue message and
 * claims it for a single consumer through a shared sync table row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CyvaRa
{
    public static class TrExtensions
    {
        /// <summary>
        /// For an AggregateException, returns the first inner exception after flattening nested
        /// aggregates, or the aggregate itself if it has none; any other exception is returned
        /// unchanged.
        /// </summary>
        public static Exception GetFirstReal(this Exception ex)
        {
            Exception firstReal = ex;
            if (ex is AggregateException)
            {
                firstReal = (ex as AggregateException).Flatten().InnerExceptions?.FirstOrDefault();
            }
            return firstReal ?? ex;
        }

        /// <summary>
        /// Matches with 'is', so subclasses of T count. A non-aggregate exception is just cast to
        /// T, giving null when it is a different type.
        /// </summary>
        public static T GetFirstRealOfType<T>(this Exception ex)
            where T : Exception
        {
            Exception firstReal = ex;
            if (ex is AggregateException)
            {
                firstReal = (ex as AggregateException).Flatten().InnerExceptions?.FirstOrDefault(x => x is T);
            }
            return firstReal as T;
        }

        /// <summary>
        /// Matches the exact runtime type, so subclasses do not count, unlike GetFirstRealOfType;
        /// InnerException chains are not searched.
        /// </summary>
        public static Exception GetFirstRealOfTypes(this Exception ex, params Type[] types)
        {
            if (ex is AggregateException)
            {
                var firstReal = (ex as AggregateException).Flatten().InnerExceptions;
                return firstReal
                    ?.FirstOrDefault(x =>
                        types.Contains(x.GetType())
                    );
            }
            else
            {
                return types.Contains(ex.GetType()) ? ex : null;
            }
        }

        /// <summary>
        /// True when the exception, or a flattened inner exception of an aggregate, has exactly one
        /// of the given types.
        /// </summary>
        public static bool IsOfTypes(this Exception ex, params Type[] types)
        {
            return ex.GetFirstRealOfTypes(types) != null;
        }

        public static bool IsOfType<T>(this Exception ex)
            where T : Exception
        {
            return ex.GetFirstRealOfType<T>() != null;
        }

        /// <summary>
        /// An OperationCanceledException counts, but a TaskCanceledException counts only if its
        /// token was actually cancelled. A TaskCanceledException with an uncancelled token, as an
        /// HttpClient timeout raises, is not a cancellation.
        /// </summary>
        public static bool IsCancellation(this Exception ex)
        {
            if (ex is OperationCanceledException && !(ex is TaskCanceledException) || ex is TaskCanceledException && (ex as TaskCanceledException)?.CancellationToken.IsCancellationRequested == true)
            {
                return true;
            }
            if (ex is AggregateException)
            {
                // Only the flattened inner exceptions are checked, not their InnerException
                // chains; If() guards against a null collection.
                foreach (var innerEx in (ex as AggregateException).Flatten().InnerExceptions.If())
                {
                    if (innerEx is OperationCanceledException && !(innerEx is TaskCanceledException) || innerEx is TaskCanceledException && (innerEx as TaskCanceledException)?.CancellationToken.IsCancellationRequested == true)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsNetwork(this Exception ex)
        {
            // Any HttpRequestException, at any depth of an InnerException chain, counts as a
            // network failure.
            if (ex.AnyOfTypes(typeof(HttpRequestException)))
            {
                return true;
            }
            IEnumerable<Exception> exceptions;
            if (ex is AggregateException)
            {
                exceptions = (ex as AggregateException).Flatten().InnerExceptions.If();
            }
            else
            {
                exceptions = new[] { ex };
            }
            foreach (var exception in exceptions)
            {
                for (var ex2 = exception; ex2 != null; ex2 = ex2.InnerException)
                {
                    // A TaskCanceledException whose token was never cancelled and whose stack
                    // trace passes through HttpClient is taken as a request timeout, so it counts
                    // as network rather than as a cancellation.
                    if (ex2 is TaskCanceledException tcex && !tcex.CancellationToken.IsCancellationRequested && tcex.StackTrace.Contains("System.Net.Http.HttpClient"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The aggregate itself is not matched; each flattened inner exception is checked along its
        /// full InnerException chain with exact type matching. A plain exception is checked the
        /// same way along its own chain.
        /// </summary>
        public static bool AnyOfTypes(this Exception ex, params Type[] types)
        {
            if (ex is AggregateException)
            {
                foreach (var exception in (ex as AggregateException).Flatten().InnerExceptions)
                {
                    if (CheckExceptionForTypesRecursive(exception, types))
                    {
                        return true;
                    }
                }
            }
            else
            {
                return CheckExceptionForTypesRecursive(ex, types);
            }
            return false;
        }

        private static bool CheckExceptionForTypesRecursive(Exception ex, params Type[] types)
        {
            for (var currentEx = ex; currentEx != null; currentEx = currentEx.InnerException)
            {
                if (types.Contains(currentEx.GetType()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the highest-scoring item, keeping the earliest on ties because the comparison is
        /// strict: scores 2, 5, 5 select the second item. A single item is returned without being
        /// scored, an empty list gives default, and if every score is negative infinity or NaN the
        /// first item is returned. The sequence is enumerated several times.
        /// </summary>
        public static T Best<T>(this IEnumerable<T> list, Func<T, double> scoreFunction)
        {
            var count = list.Count();
            if (count == 1)
            {
                return list.First();
            }
            if (count == 0)
            {
                return default(T);
            }
            var best = default(T);
            var bestScore = Double.NegativeInfinity;
            foreach (var item in list)
            {
                var score = scoreFunction(item);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }
            if (bestScore == Double.NegativeInfinity)
            {
                return list.First();
            }
            return best;
        }

        /// <summary>
        /// Returns true with the first item that matches; on no match, result is default and the
        /// method returns false.
        /// </summary>
        public static bool Search<T>(this IEnumerable<T> list, Func<T, bool> condition, out T result)
        {
            foreach (var item in list)
            {
                if (condition(item))
                {
                    result = item;
                    return true;
                }
            }
            result = default(T);
            return false;
        }

        /// <summary>
        /// A null set or a null source does nothing; items already in the set are skipped by
        /// HashSet.Add.
        /// </summary>
        public static void AddRange<T>(this HashSet<T> hashSet, IEnumerable<T> list)
        {
            if (hashSet == null || list == null)
            {
                return;
            }
            foreach (var item in list)
            {
                hashSet.Add(item);
            }
        }

        public static void AddRange<T>(this HashSet<T> hashSet, params T[] items)
        {
            if (hashSet == null || items == null)
            {
                return;
            }
            foreach (var item in items)
            {
                hashSet.Add(item);
            }
        }

        /// <summary>
        /// A missing key is ignored. A count that drops to zero or below is removed, so 3 minus 5
        /// removes the key rather than storing -2.
        /// </summary>
        public static void DecrementAndRemoveItem<TKey>(this Dictionary<TKey, int> dictionary, TKey key, int decrement)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] -= decrement;
                if (dictionary[key] <= 0)
                {
                    dictionary.Remove(key);
                }
            }
        }

        /// <summary>
        /// A missing key starts at the increment itself; the int and long overloads below behave
        /// the same way.
        /// </summary>
        public static void IncrementItem<TKey>(this Dictionary<TKey, double> dictionary, TKey key, double increment = 1)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] += increment;
            }
            else
            {
                dictionary[key] = increment;
            }
        }

        public static void IncrementItem<TKey>(this Dictionary<TKey, int> dictionary, TKey key, int increment = 1)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] += increment;
            }
            else
            {
                dictionary[key] = increment;
            }
        }

        public static void IncrementItem<TKey>(this Dictionary<TKey, long> dictionary, TKey key, long increment = 1)
        {
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] += increment;
            }
            else
            {
                dictionary[key] = increment;
            }
        }

        public static void RemoveWhere<TKey, TValue>(this Dictionary<TKey, TValue> dict, Func<KeyValuePair<TKey, TValue>, bool> filter)
        {
            // ToList snapshots the entries first, because removing from a Dictionary while
            // enumerating it directly would throw.
            foreach (var item in dict.ToList())
            {
                if (filter(item))
                {
                    dict.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Stores a new TValue for a missing key and returns the stored instance, so changes to a
        /// reference-type result show up in the dictionary.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dick, TKey key)
            where TValue : new()
        {
            if (!dick.TryGetValue(key, out var val))
            {
                dick[key] = val = new TValue();
            }
            return val;
        }

        public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dick, TKey key, TValue def = default(TValue))
        {
            // A null dictionary or a missing key both yield def.
            if (dick == null || !dick.TryGetValue(key, out var val))
            {
                return def;
            }
            return val;
        }

        /// <summary>
        /// A null set is treated as empty.
        /// </summary>
        public static bool ContainsIf<T>(this HashSet<T> hash, T val)
        {
            if (hash == null)
            {
                return false;
            }
            return hash.Contains(val);
        }

        /// <summary>
        /// Null or empty sequences give 0 rather than throwing; a non-empty sequence is enumerated
        /// once to count and again to sum.
        /// </summary>
        public static int SumOrZero<T>(this IEnumerable<T> list, Func<T, int> selector) => list == null || list.Count() == 0 ? 0 : list.Sum(selector);

        public static long SumOrZero<T>(this IEnumerable<T> list, Func<T, long> selector) => list == null || list.Count() == 0 ? 0 : list.Sum(selector);

        public static double SumOrZero<T>(this IEnumerable<T> list, Func<T, double> selector) => list == null || list.Count() == 0 ? 0 : list.Sum(selector);

        public static int SumOrZero(this IEnumerable<int> list) => list == null ? 0 : list.Count() == 0 ? 0 : list.Sum();

        public static long SumOrZero(this IEnumerable<long> list) => list == null ? 0 : list.Count() == 0 ? 0 : list.Sum();

        public static double SumOrZero(this IEnumerable<double> list) => list == null ? 0d : list.Count() == 0 ? 0d : list.Sum();

        /// <summary>
        /// Sorts with the default comparer of T.
        /// </summary>
        public static IEnumerable<T> InOrder<T>(this IEnumerable<T> list) => list.OrderBy(x => x);

        public static IEnumerable<T> InOrderDescending<T>(this IEnumerable<T> list) => list.OrderByDescending(x => x);

        /// <summary>
        /// Yields every k-element subset in source order without repeats. Each element is paired
        /// with the (k-1)-combinations of the elements after it, so [1,2,3] with k = 2 gives {1,2},
        /// {1,3}, {2,3}. k = 0 gives one empty set, and k larger than the count gives none.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Combinations<T>(this IEnumerable<T> elements, int k)
        {
            if (k == 0)
            {
                return new[] { new T[0] };
            }
            return elements.SelectMany((e, i) => elements.Skip(i + 1).Combinations(k - 1).Select(c => (new[] { e }).Concat(c)));
        }

        public static IEnumerable<T> If<T>(this IEnumerable<T> list) => list ?? Enumerable.Empty<T>();

        /// <summary>
        /// Splits the source into partitionCount partitions, each drained in order on its own
        /// Task.Run, so at most partitionCount bodies run at once. The returned task completes when
        /// all partitions finish and carries any exceptions they raised.
        /// </summary>
        public static Task ForEachAsync<T>(this IEnumerable<T> source, int partitionCount, Func<T, Task> body)
        {
            return Task.WhenAll(
                Partitioner.Create(source)
                    .GetPartitions(partitionCount)
                    .Select(partition => Task.Run(async () =>
                    {
                        using (partition)
                        {
                            while (partition.MoveNext())
                            {
                                await body(partition.Current);
                            }
                        }
                    })));
        }

        /// <summary>
        /// Keys are looked up with other's comparer, and values are compared with the default
        /// equality of TValue.
        /// </summary>
        public static bool IsDictionaryEqual<TKey, TValue>(this Dictionary<TKey, TValue> dict, Dictionary<TKey, TValue> other)
        {
            if (dict == null && other == null)
            {
                return true; // both null
            }
            else if (dict == null && other != null)
            {
                return false; // only first is null
            }
            else if (dict != null && other == null)
            {
                return false; // only second is null
            }
            else if (dict.Count != other.Count)
            {
                return false;
            }
            foreach (var pair in dict)
            {
                if (!other.ContainsKey(pair.Key) || !EqualityComparer<TValue>.Default.Equals(other[pair.Key], pair.Value))
                {
                    return false;
                }
            }
            return true;
        }

        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string url, T data)
        {
            // The body is sent as UTF-8 with an application/json content type.
            var json = JsonUtility.SerializeObject(data, false, true, true);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            return client.PostAsync(url, content);
        }

        /// <summary>
        /// The response stream is disposed once deserialization finishes.
        /// </summary>
        public static async Task<T> ReadAsJsonAsync<T>(this HttpContent content)
        {
            using (var stream = await content.ReadAsStreamAsync())
            {
                return JsonUtility.DeserializeObject<T>(stream);
            }
        }

        // Usage: await list.ProcessThrottledAsync(10, async x => { ... });
        public static async Task ProcessThrottledAsync<T>(this IEnumerable<T> list, int maxConcurrent, Func<T, Task> processor)
        {
            // Works in whole batches rather than a sliding window: it takes up to maxConcurrent
            // items from the end of the list and waits for all of them before starting the next
            // batch. For 25 items and a limit of 10, batches of 10, 10 and 5 run, last item first.
            var things = list.ToList();
            while (things.Count > 0)
            {
                var tasks = new List<Task>();
                while (things.Count > 0 && tasks.Count < maxConcurrent)
                {
                    var thing = things[things.Count - 1];
                    things.RemoveAt(things.Count - 1);
                    tasks.Add(processor(thing));
                }
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Returns default when the blob does not exist. Data that is not gzip makes GZipStream
        /// throw InvalidDataException; it is then read as a plain blob only if tryUncompressed is
        /// true, otherwise default is returned. JSON errors are not caught here.
        /// </summary>
        public static async Task<T> GetGzippedBlobAsync<T>(this INoSqlDatabase db, string container, string blobId, bool tryUncompressed = false)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    if (!await db.GetBlobToStreamAsync(container, blobId, ms))
                    {
                        return default(T);
                    }
                    // Rewinds the stream, because the download leaves its position at the end and
                    // decompression must start from byte 0.
                    ms.Seek(0, SeekOrigin.Begin);
                    using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        return JsonUtility.DeserializeObject<T>(gzip);
                    }
                }
            }
            catch (InvalidDataException)
            {
                if (tryUncompressed)
                {
                    return await db.GetBlobAsync<T>(container, blobId);
                }
                else
                {
                    return default(T);
                }
            }
        }

        public static Task UpdateGzippedBlobAsync<T>(this INoSqlDatabase db, string container, string blobId, T data)
        {
            var stream = JsonUtility.SerializeObjectToGzippedStream(data);
            // Content type and encoding mark the blob as gzipped JSON, the format
            // GetGzippedBlobAsync expects.
            return db.UpdateBlobFromStreamAsync(container, blobId, stream, contentType: "application/json", contentEncoding: "gzip");
        }
    }

    /// <summary>
    /// A message from a cloud dequeue operation.
    /// </summary>
    public class TrQueueMessage
    {
        /// <summary>
        /// The ID of the message
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// The unique string necessary to complete processing and delete the message.
        /// </summary>
        public string PopReceipt { get; set; }

        /// <summary>
        /// The message body in bytes. Not compatible with the String property.
        /// </summary>
        public byte[] Bytes { get; set; }

        /// <summary>
        /// The message body in a string. Not compatible with the Bytes property.
        /// </summary>
        public string String { get; set; }

        /// <summary>
        /// When the message was inserted
        /// </summary>
        public DateTimeOffset? InsertionTime { get; set; }

        /// <summary>
        /// The next time the message will be unlocked for processing, if not completed or updated
        /// </summary>
        public DateTimeOffset? NextVisibleTime { get; set; }

        /// <summary>
        /// How many times the message has been dequeued
        /// </summary>
        public int DequeueCount { get; set; }

        /// <summary>
        /// Attempts to pop a cloud queue message once, and also ensures that only one thread gets
        /// that queue if there are multiple cloud servers contending for the queue.
        /// </summary>
        /// <param name="queueName">The queue to pop</param>
        /// <param name="syncTableName">Which table to sync on</param>
        /// <param name="queueDb">Database in which the queue is contained</param>
        /// <param name="tableDb">Database in which the sync table is contained</param>
        /// <param name="consumerId">A machine id</param>
        /// <param name="delayMs">Milliseconds to wait after writing the sync to cloud storage</param>
        /// <param name="visibilityTimeout">An optional queue message visibility timeout</param>
        /// <returns>A queue message</returns>
        public static async Task<TrQueueMessage> GetQueueMessageOnceAsync(
            string queueName,
            string syncTableName,
            INoSqlDatabase queueDb,
            INoSqlDatabase tableDb,
            string consumerId,
            int delayMs = 4000,
            TimeSpan? visibilityTimeout = null)
        {
            // The visibility timeout, if given, controls how long the message stays hidden from
            // other consumers.
            var msg = await queueDb.GetQueueMessageAsync(queueName, visibilityTimeout: visibilityTimeout);
            // Without a sync table name, the message is returned with no ownership check.
            if (msg != null && !string.IsNullOrEmpty(syncTableName))
            {
                var syncKey = "sync_" + msg.MessageId;
                // Writes this consumer's id to a row keyed by the message id in both key parts, so
                // every contender for the same message writes the same row.
                await tableDb.UpdateRowAsync(syncTableName, syncKey, syncKey, consumerId);
                await Task.Delay(delayMs); // we need to make sure, as best as possible, that two threads aren't processing the same message at the same time
                // The last writer during the delay owns the row. A consumer that reads back
                // another id returns null, and the message is neither deleted nor released here.
                if (await tableDb.GetRowAsync<string>(syncTableName, syncKey, syncKey) != consumerId)
                {
                    // someone else got this message
                    msg = null;
                }
            }
            return msg;
        }
    }
}
