/*
 * Buffers timestamped log lines in a concurrent queue and writes them in batches to a text file
 * named by the current UTC date. Log enqueues each line and calls Flush once 500 are pending.
 * Flush takes a lock, gets the current writer from GetWriter and drains the queue into it.
 * GetWriter opens the next file when the UTC day changes and prunes older files in the folder at
 * that point. Dispose flushes anything still queued before closing the writer and the stream.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace CyvaRa
{
    /// <summary>
    /// SimpleLogFile is a logging class that writes
    /// a simple log file to a specified folder. It keeps five days
    /// worth of log files and deletes older log files.
    /// </summary>
    public class SimpleLogFile : IDisposable
    {
        readonly string _logFolder;
        DateTime _logDay;
        FileStream _logFile;
        StreamWriter _logWriter;
        bool _disposed;
        readonly ConcurrentQueue<string> _pendingWrites = new ConcurrentQueue<string>();
        readonly object _writeLock = new object();

        public SimpleLogFile(string path)
        {
            _logFolder = path;
            // Starting at today means the first GetWriter call sees no day change, but it still
            // opens a file because the writer is null.
            _logDay = DateTime.UtcNow;
        }

        StreamWriter GetWriter()
        {
            var now = DateTime.UtcNow;
            // On a new UTC day the old writer and stream are closed and cleared, so the null check
            // below opens the new day's file.
            if (now.DayOfYear != _logDay.DayOfYear)
            {
                if (_logWriter != null)
                {
                    _logWriter.Dispose();
                }
                if (_logFile != null)
                {
                    _logFile.Dispose();
                }
                _logWriter = null;
                _logFile = null;
            }
            if (_logWriter == null)
            {
                // The year-month-day names sort as text in date order, which the pruning below
                // relies on.
                var filename = Path.Combine(_logFolder, $"{now:yyyy'-'MM'-'dd}.txt");
                _logDay = now;
                _logFile = File.Open(filename, FileMode.Append);
                _logWriter = new StreamWriter(_logFile);

                var files = Directory.GetFiles(_logFolder);
                // Be a little careful about removing old files, our logging
                // error handling is also using the logger and could get stuck
                // in a loop.
                if (files.Length > 5)
                {
                    // Newest first, so the oldest names sit at the end of the list; for example,
                    // with eight files the last three are removed.
                    var onDisk = files.OrderByDescending(f => f).ToList();
                    int killed = 0;
                    while (onDisk.Count > 5 && killed < 5)
                    {
                        if (onDisk[onDisk.Count - 1] != filename)
                        {
                            try
                            {
                                // The attempt is counted before Delete, so a delete that keeps
                                // failing still ends the loop after five tries.
                                killed++;
                                File.Delete(onDisk[onDisk.Count - 1]);
                                onDisk.RemoveAt(onDisk.Count - 1);
                            }
                            catch
                            { }
                        }
                        else
                        {
                            onDisk.RemoveAt(onDisk.Count - 1);
                        }
                    }
                }
            }
            return _logWriter;
        }

        public void Log(string text)
        {
            _pendingWrites.Enqueue($"{DateTime.UtcNow:s} {text}");
            // Lines stay only in memory until 500 are queued or the object is disposed.
            if (_pendingWrites.Count >= 500)
            {
                Flush();
            }
        }

        void Flush()
        {
            // The lock stops two threads from reopening the file or writing batches at the same
            // time.
            lock (_writeLock)
            {
                var logWriter = GetWriter();
                while (_pendingWrites.TryDequeue(out var line))
                {
                    logWriter.WriteLine(line);
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Lines still below the 500 threshold are written here, before the writer
                    // closes.
                    if (_pendingWrites.Count > 0)
                    {
                        Flush();
                    }
                    if (_logWriter != null)
                    {
                        _logWriter.Dispose();
                        _logWriter = null;
                    }
                    if (_logFile != null)
                    {
                        _logFile.Dispose();
                        _logFile = null;
                    }
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
