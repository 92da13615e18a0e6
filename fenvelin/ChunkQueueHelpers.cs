using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Data;

namespace fenvelin
{
    /// <summary>
    /// Claims chunk messages from a chunk queue, runs them and removes them once run.
    /// </summary>
    public static class ChunkQueueHelpers
    {
        private static readonly AsyncLocal<string> _executingQueue = new AsyncLocal<string>();
        private static readonly ConcurrentDictionary<CancellationToken, TrQueueMessage> _held = new ConcurrentDictionary<CancellationToken, TrQueueMessage>();

        /// <summary>
        /// The queue whose chunk runs in the current call chain; null outside a chunk run.
        /// </summary>
        public static string ExecutingQueueName => _executingQueue.Value;

        /// <summary>
        /// A peeked message is claimed first: it is received and a lock row in lockTableName
        /// decides between clients that received it at the same time. A message that was already
        /// received (it has a pop receipt) runs as it is. The token is the listener's: it stops a
        /// claim not yet made, and ContentEquals finds the running message under it; the chunk
        /// runs until it ends or the worker stops it. While it runs the message is kept
        /// hidden from other clients; it is deleted after the chunk has run, and comes back after
        /// the visibility timeout if the chunk throws.
        /// </summary>
        public static async Task ExecuteChunkMessageAsync(IWowSimChunkTableDatabase lockDb, IWowSimChunkQueueDatabase queueDb,
            string queueName, string lockTableName, TimeSpan visibilityTimeout, TrQueueMessage message, string consumerId,
            Func<SimBatchQueueMessage, Dictionary<string, int>, CancellationToken, Task> chunkAction, CancellationToken canceller)
        {
            canceller.ThrowIfCancellationRequested();
            if (message.PopReceipt == null)
            {
                message = await TrQueueMessage.GetQueueMessageOnceAsync(queueName, lockTableName, queueDb, lockDb, consumerId,
                    visibilityTimeout: visibilityTimeout);
                if (message == null)
                {
                    return;
                }
            }

            var chunk = SimBatchQueueMessage.Decompress(message.String);
            _executingQueue.Value = queueName;
            _held[canceller] = message;
            using (var keepSource = new CancellationTokenSource())
            {
                var keep = KeepHiddenAsync(queueDb, queueName, message, visibilityTimeout, keepSource.Token);
                try
                {
                    // A chunk is already sized, so it needs no runtime map.
                    await chunkAction(chunk, null, CancellationToken.None);
                }
                finally
                {
                    _held.TryRemove(canceller, out _);
                    keepSource.Cancel();
                    await keep;
                }
            }
            await queueDb.DeleteQueueMessageAsync(queueName, message);
        }

        /// <summary>
        /// True when the message has the same body as the chunk message run under the token.
        /// </summary>
        public static bool ContentEquals(this TrQueueMessage message, CancellationToken token)
        {
            return _held.TryGetValue(token, out var held) && held.String == message.String;
        }

        /// <summary>
        /// Renews the visibility timeout at half its length until cancelled.
        /// </summary>
        private static async Task KeepHiddenAsync(INoSqlDatabase queueDb, string queueName, TrQueueMessage message,
            TimeSpan visibilityTimeout, CancellationToken canceller)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromTicks(visibilityTimeout.Ticks / 2), canceller);
                    await queueDb.UpdateMessageVisibilityAsync(queueName, message, visibilityTimeout);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
