/*
 * Writes log entries in an XML-like format to CloudlessCam.log.xml in the working directory. The
 * Error, Info and Debug calls first pass a per-call-site rate limit. WriteToFile then queues a
 * LogEntry on an unbounded channel. One background task, started by the static constructor,
 * formats the queued entries and appends them in batches. When the file grows past 128 MiB it is
 * moved to the temp folder and zipped. Shutdown, hooked to ProcessExit, closes the channel and
 * writes any leftover entries directly. LoggingLock serializes the synchronous direct appends and
 * the move during rotation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CloudlessCam.Update
{
    public static class Logging
    {
        #region Public fields
        /// <summary>
        /// These element names are used by GetLogEntryText for every entry. They are public and
        /// mutable, so changing them changes the tags of all entries formatted afterwards.
        /// </summary>
        public static string Entry = "E";
        public static string Label = "L";
        public static string LineNumber = "LN";
        public static string MemberName = "MN";
        public static string Message = "M";
        public static string Process = "P";
        public static string SourceFile = "SF";
        public static string Timestamp = "T";

        static string logFilePath;
        #endregion

        #region Private fields
        static object LoggingLock = new object();
        /// <summary>
        /// The channel is unbounded, so TryWrite fails only after Shutdown has completed the
        /// writer. SingleReader matches the single LogWriterAsync task; SingleWriter is false
        /// because any thread may log.
        /// </summary>
        static readonly Channel<LogEntry> logChannel = Channel.CreateUnbounded<LogEntry>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        static readonly CancellationTokenSource shutdownTokenSource = new CancellationTokenSource();
        static readonly Task writerTask;
        /// <summary>
        /// Holds per-call-site counts keyed "file:member:line". The hourly timer clears them, and
        /// they drive the suppression in ShouldLogAndMaybeWarn.
        /// </summary>
        static readonly ConcurrentDictionary<string, int> ExtendedLoggingSpamCounters = new ConcurrentDictionary<string, int>();
        static readonly Timer ExtendedLoggingSpamResetTimer;
        #endregion

        #region Public properties
        public static string LogFilePath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(logFilePath))
                {
                    // The path is computed on first use and cached.
                    logFilePath = Path.Combine(UpdateHelper.WorkingDirectoryPath, "CloudlessCam.log.xml");
                }
                return logFilePath;
            }
        }

        static Logging()
        {
            // The first use of any Logging member starts the writer task.
            writerTask = Task.Run(async () => { await LogWriterAsync(shutdownTokenSource.Token); });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { Shutdown(); };

            // Periodically clear the spam counters every hour to prevent inaccurate warnings
            // Runs in a background thread
            ExtendedLoggingSpamResetTimer = new Timer(_ =>
            {
                try
                {
                    // Exceptions are swallowed so that a failing summary never escapes the timer
                    // callback.
                    DumpAndClearExtendedLoggingSpamCounters();
                }
                catch { }
            }, null, dueTime: TimeSpan.FromHours(1), period: TimeSpan.FromHours(1));
        }
        #endregion

        #region Public functions
        /// <summary>
        /// Runs on the thread pool and sleeps 10 seconds first. It then checks the file against 128
        /// MiB (134,217,728 bytes) while holding LoggingLock. The file is moved under the lock so
        /// that direct appends cannot run during the move. Compression happens outside the lock, on
        /// the moved copy.
        /// </summary>
        public static void CheckAndRotateLogFile()
        {
            Task.Run(() =>
            {
                Thread.Sleep(10000);
                string sourcePath = null;
                string destinationPath = null;

                try
                {
                    lock (LoggingLock)
                    {
                        var logFile = new FileInfo(LogFilePath);
                        if (!logFile.Exists)
                        {
                            return;
                        }

                        if (logFile.Length > (1024 * 1024 * 128))
                        {
                            sourcePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.log");
                            // After the move, the next append creates a new, empty log file at
                            // LogFilePath.
                            File.Move(LogFilePath, sourcePath);
                            // The archive name uses local time to the minute, for example
                            // CloudlessCam.log.xml.20240101_1230.zip in the temp folder.
                            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
                            destinationPath = Path.Combine(Path.GetTempPath(), $"CloudlessCam.log.xml.{timestamp}.zip");
                        }
                        else
                        {
                            return;
                        }
                    }

                    if (sourcePath != null && destinationPath != null)
                    {
                        using (var zipStream = new FileStream(destinationPath, FileMode.Create))
                        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                        {
                            var entry = archive.CreateEntry("CloudlessCam.log.xml", CompressionLevel.SmallestSize);
                            using (var destinationStream = entry.Open())
                            using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                            {
                                sourceStream.CopyTo(destinationStream);
                            }
                        }

                        // The temporary copy is deleted only after the zip is fully written. If
                        // zipping fails, control jumps to the catch, which logs the error and
                        // leaves the copy in the temp folder.
                        File.Delete(sourcePath);
                        // This message goes through the rate limit and the channel, so it ends up
                        // in the new log file.
                        Info("Log file rotated and compressed to: " + destinationPath, nameof(CheckAndRotateLogFile));
                    }
                }
                catch (Exception ex)
                {
                    Error(ex, nameof(CheckAndRotateLogFile));
                }
            });
        }

        public static void Error(Exception exception, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var tag = "Error";
            // Once a call site has been seen 1000 times in the current hour, its entries are
            // dropped.
            if (!ShouldLogAndMaybeWarn(tag, memberName, sourceFilePath, sourceLineNumber)) return;
            WriteToFile(tag, exception.ToString(), memberName, sourceFilePath, sourceLineNumber);
        }

        public static void Info(string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var tag = "Info";
            if (!ShouldLogAndMaybeWarn(tag, memberName, sourceFilePath, sourceLineNumber)) return;
            // A null message becomes an empty string. Debug(string) passes its message through
            // unchanged.
            WriteToFile(tag, message ?? "", memberName, sourceFilePath, sourceLineNumber);
        }

        public static void Debug(string message,
          [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
          [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
          [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var tag = "Debug";
            if (!ShouldLogAndMaybeWarn(tag, memberName, sourceFilePath, sourceLineNumber)) return;
            WriteToFile(tag, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public static void Debug(Exception exception,
          [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
          [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
          [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            var tag = "Debug";
            if (!ShouldLogAndMaybeWarn(tag, memberName, sourceFilePath, sourceLineNumber)) return;
            WriteToFile(tag, exception.ToString(), memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Writes without the rate limit. Only the file name of the source path is kept, and the
        /// full path is used if no file name can be taken from it. TryWrite fails only after
        /// Shutdown, in which case the entry is appended synchronously under LoggingLock. Every
        /// exception is swallowed, so logging never throws into the caller.
        /// </summary>
        public static void WriteToFile(string tag, string msg, string memberName, string sourceFilePath, int sourceLineNumber)
        {
            var sourceFile = Path.GetFileName(sourceFilePath);
            if (string.IsNullOrEmpty(sourceFile))
            {
                sourceFile = sourceFilePath;
            }

            try
            {
                var logEntry = new LogEntry(tag, msg, memberName, sourceFile, sourceLineNumber);

                if (!logChannel.Writer.TryWrite(logEntry))
                {
                    try
                    {
                        lock (LoggingLock)
                        {
                            File.AppendAllText(LogFilePath, GetLogEntryText(tag, msg, memberName, sourceFile, sourceLineNumber, DateTime.UtcNow));
                        }
                    }
                    catch
                    { }
                }
            }
            catch
            { }
        }

        public static void InfoWriteLineAndLog(string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "", [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        {
            System.Console.WriteLine(message);
            // Writes to the console and the log, skipping the rate limit.
            WriteToFile("Info", message, memberName, sourceFilePath, sourceLineNumber);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Formats one entry per line, ending with CRLF. The member name and message are
        /// XML-escaped through SecurityElement.Escape; the tag and source file name are inserted as
        /// they are. The timestamp is formatted with the invariant culture to milliseconds, and the
        /// current process's name and id are looked up for every entry.
        /// </summary>
        private static string GetLogEntryText(string tag, string msg, string memberName, string sourceFilePath, int sourceLineNumber, DateTime timestamp)
        {
            var sourceFile = Path.GetFileName(sourceFilePath);
            var process = System.Diagnostics.Process.GetCurrentProcess();
            string processInfo = $"{process.ProcessName}:{process.Id}";
            var timestampFormatted = timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return $"<{Entry}><{Timestamp}>{timestampFormatted}</{Timestamp}><{Label}>{tag}</{Label}><{Process}>{processInfo}</{Process}><{MemberName}>{System.Security.SecurityElement.Escape(memberName)}</{MemberName}><{SourceFile}>{sourceFile}</{SourceFile}><{LineNumber}>{sourceLineNumber}</{LineNumber}><{Message}>{System.Security.SecurityElement.Escape(msg)}</{Message}></{Entry}>\r\n";
        }

        private readonly struct LogEntry
        {
            public readonly string Tag;
            public readonly string Message;
            public readonly string MemberName;
            public readonly string SourceFilePath;
            public readonly int SourceLineNumber;
            public readonly DateTime Timestamp;

            public LogEntry(string tag, string message, string memberName,
            string sourceFilePath, int sourceLineNumber)
            {
                Tag = tag;
                Message = message;
                MemberName = memberName;
                SourceFilePath = sourceFilePath;
                SourceLineNumber = sourceLineNumber;
                // The UTC time is taken when the entry is queued, so the log shows when the call
                // happened, not when the batch was written.
                Timestamp = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Each loop iteration waits for whichever comes first: data on the channel or a 100 ms
        /// delay. It takes at most one entry, flushes if 100 lines are buffered or 100 ms have
        /// passed since the last flush, then drains every entry already waiting and flushes every
        /// time the buffer reaches 100. The loop ends on cancellation or once the channel is
        /// completed and empty; the finally block writes whatever is still buffered.
        /// </summary>
        private static async Task LogWriterAsync(CancellationToken cancellationToken)
        {
            var reader = logChannel.Reader;
            var buffer = new List<string>(100);
            var lastFlush = DateTime.UtcNow;
            var flushInterval = TimeSpan.FromMilliseconds(100);

            try
            {
                while (!cancellationToken.IsCancellationRequested && !reader.Completion.IsCompleted)
                {
                    var readTask = reader.WaitToReadAsync(cancellationToken).AsTask();
                    var delayTask = Task.Delay(flushInterval, cancellationToken);

                    var completedTask = await Task.WhenAny(readTask, delayTask);

                    // When the delay wins, nothing is read here, but the drain loop below still
                    // picks up entries that arrived in the meantime.
                    if (completedTask == readTask && readTask.IsCompletedSuccessfully && reader.TryRead(out var readEntry))
                    {
                        string entryText = GetLogEntryText(readEntry.Tag, readEntry.Message, readEntry.MemberName,
                            readEntry.SourceFilePath, readEntry.SourceLineNumber, readEntry.Timestamp);
                        buffer.Add(entryText);
                    }

                    if (buffer.Count >= 100 || DateTime.UtcNow - lastFlush >= flushInterval)
                    {
                        if (buffer.Count > 0)
                        {
                            await FlushBufferAsync(buffer);
                            buffer.Clear();
                            lastFlush = DateTime.UtcNow;
                        }
                    }

                    while (reader.TryRead(out var logEntry))
                    {
                        string entryText = GetLogEntryText(logEntry.Tag, logEntry.Message, logEntry.MemberName,
                            logEntry.SourceFilePath, logEntry.SourceLineNumber, logEntry.Timestamp);
                        buffer.Add(entryText);

                        if (buffer.Count >= 100)
                        {
                            await FlushBufferAsync(buffer);
                            buffer.Clear();
                            lastFlush = DateTime.UtcNow;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                try
                {
                    lock (LoggingLock)
                    {
                        // A writer failure is recorded with a direct append, bypassing the
                        // channel. The task then ends after its finally flush.
                        File.AppendAllText(LogFilePath, GetLogEntryText("Error",
                            $"LogWriter error: {ex}", nameof(LogWriterAsync), "Logging.cs", 0, DateTime.UtcNow));
                    }
                }
                catch { }
            }
            finally
            {
                if (buffer.Count > 0)
                {
                    await FlushBufferAsync(buffer);
                }
            }
        }

        /// <summary>
        /// Joins the buffered lines into one string. If the file is over 128 MiB, it starts a
        /// rotation, waits 100 ms and appends asynchronously without LoggingLock. Because the
        /// rotation sleeps 10 seconds before moving the file, batches keep going to the large file
        /// meanwhile, and each of them starts another rotation task. Those later tasks find the
        /// new, small file or no file and return. If the async append fails, the same text is
        /// appended once more, synchronously under the lock.
        /// </summary>
        private static async Task FlushBufferAsync(List<string> buffer)
        {
            if (buffer.Count == 0) return;

            try
            {
                var combined = string.Concat(buffer);
                var logFile = new FileInfo(LogFilePath);
                if (logFile.Exists && logFile.Length > (1024 * 1024 * 128))
                {
                    CheckAndRotateLogFile();
                    await Task.Delay(100);
                }
                await File.AppendAllTextAsync(LogFilePath, combined);
            }
            catch
            {
                try
                {
                    lock (LoggingLock)
                    {
                        File.AppendAllText(LogFilePath, string.Concat(buffer));
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Queues a "FlushMarker" entry whose message is a new GUID. It then rereads the whole log
        /// file every 10 ms until that GUID appears or 5 seconds pass. It returns silently if the
        /// channel is already closed or the time runs out, so returning does not prove the marker
        /// was written.
        /// </summary>
        public static async Task FlushAsync()
        {
            try
            {
                var markerEntry = new LogEntry("FlushMarker", Guid.NewGuid().ToString(),
                    nameof(FlushAsync), "Logging.cs", 0);

                if (!logChannel.Writer.TryWrite(markerEntry))
                {
                    return;
                }

                var timeout = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < timeout)
                {
                    try
                    {
                        if (File.Exists(LogFilePath))
                        {
                            var lastContent = File.ReadAllText(LogFilePath);
                            if (lastContent.Contains(markerEntry.Message))
                            {
                                return;
                            }
                        }
                    }
                    catch { }

                    await Task.Delay(10);
                }
            }
            catch { }
        }

        /// <summary>
        /// Completing the channel lets the writer drain and exit. The wait is capped at 5 seconds,
        /// and cancellation comes after it so that a writer that is still running is stopped. Only
        /// if the writer did not finish in time are the remaining entries written one by one under
        /// LoggingLock. A repeated call finds the channel already completed and the task already
        /// done.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                logChannel.Writer.TryComplete();

                var finished = writerTask.Wait(TimeSpan.FromSeconds(5));
                shutdownTokenSource.Cancel();

                if (!finished)
                {
                    while (logChannel.Reader.TryRead(out var logEntry))
                    {
                        try
                        {
                            lock (LoggingLock)
                            {
                                File.AppendAllText(LogFilePath, GetLogEntryText(logEntry.Tag, logEntry.Message,
                                    logEntry.MemberName, logEntry.SourceFilePath, logEntry.SourceLineNumber, logEntry.Timestamp));
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            catch
            { }
        }
        private static string GetExtendedLoggingSpamKey(string memberName, string sourceFilePath, int sourceLineNumber)
        {
            var sourceFile = System.IO.Path.GetFileName(sourceFilePath);
            return string.Concat(sourceFile, ":", memberName, ":", sourceLineNumber.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Counts every call at the site. Calls 1 to 999 are logged. The 1000th call writes a
        /// single warning through WriteToFile, which avoids counting it again, and is itself
        /// dropped. From call 1001 onward, entries are dropped until the hourly reset.
        /// </summary>
        private static bool ShouldLogAndMaybeWarn(string tag, string memberName, string sourceFilePath, int sourceLineNumber)
        {
            const int SpamWarningThreshold = 1000;
            var key = GetExtendedLoggingSpamKey(memberName, sourceFilePath, sourceLineNumber);
            var count = ExtendedLoggingSpamCounters.AddOrUpdate(key, 1, (_, old) => old + 1);
            if (count == SpamWarningThreshold)
            {
                // Emit the warning for this call site once each hour
                WriteToFile("Warning", $"Suppressing further {tag} logs for call site '{key}' after reaching {SpamWarningThreshold.ToString(CultureInfo.InvariantCulture)} entries within an hour. Will resume after cache reset.", memberName, sourceFilePath, sourceLineNumber);
                return false;
            }
            return count <= SpamWarningThreshold;
        }

        private static void DumpAndClearExtendedLoggingSpamCounters()
        {
            const int SpamWarningThreshold = 1000;
            try
            {
                // A count above 1000 means at least one entry beyond the warning was dropped, so
                // only those sites are listed in the summary.
                var snapshot = ExtendedLoggingSpamCounters.Where(kvp => kvp.Value > SpamWarningThreshold).ToList();
                if (snapshot.Count > 0)
                {
                    WriteToFile("Debug", $"ExtendedLogging spam summary (last hour): {snapshot.Count.ToString(CultureInfo.InvariantCulture)} callsite(s) exceeded {SpamWarningThreshold.ToString(CultureInfo.InvariantCulture)} entries.", nameof(DumpAndClearExtendedLoggingSpamCounters), "Logging.cs", 0);
                    foreach (var kvp in snapshot)
                    {
                        WriteToFile("Debug", $"  {kvp.Key} => {kvp.Value.ToString(CultureInfo.InvariantCulture)} entries", nameof(DumpAndClearExtendedLoggingSpamCounters), "Logging.cs", 0);
                    }
                }
            }
            catch { }
            finally
            {
                // The counters are cleared in finally, so even if writing the summary fails, every
                // call site starts again from zero.
                ExtendedLoggingSpamCounters.Clear();
            }
        }
        #endregion
    }
}
