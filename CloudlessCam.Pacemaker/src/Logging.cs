/*
 * Writes each log call to the console and, as one XML-style element per line, to a log file in the
 * working directory. Each call is first checked against a per-call-site rate limit. It is then
 * queued on an unbounded channel that one background task, started by the static constructor,
 * drains; that task batches the formatted lines and appends them at 100 entries or about every 100
 * ms. Files over the size limit are moved to the temp directory and zipped there in the
 * background. LoggingLock orders the synchronous fallback appends against that move, an hourly
 * timer reports and resets the rate counters, and Shutdown runs on process exit.
 */
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace CloudlessCam.Pacemaker
{
	public static class Logging
	{
		/// <summary>
		/// One reader and many writers; because the channel is unbounded, TryWrite fails only after
		/// the writer side has been completed.
		/// </summary>
		private static readonly Channel<LogEntry> logChannel;
		private static readonly CancellationTokenSource shutdownTokenSource;
		private static readonly Task writerTask;

		/// <summary>
		/// Static field initializers run before this body, so LoggingLock, the counters and the
		/// timer already exist when the writer task starts.
		/// </summary>
		static Logging()
		{
			var options = new UnboundedChannelOptions
			{
				SingleReader = true,
				SingleWriter = false
			};

			logChannel = Channel.CreateUnbounded<LogEntry>(options);
			shutdownTokenSource = new CancellationTokenSource();

			writerTask = Task.Run(() => LogWriterAsync(shutdownTokenSource.Token));

			AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown();
		}
		
		public static string LogFilePath
		{
			get
			{
				if (string.IsNullOrWhiteSpace(logFilePath))
				{
					logFilePath = Path.Combine(PacemakerHelper.WorkingDirectoryPath, "CloudlessCam.log.xml");
				}

				return logFilePath;
			}
		}

		public static void CheckAndRotateLogFile()
		{
			_ = CheckAndRotateLogFileAsync();
		}

		internal static Task CheckAndRotateLogFileAsync ()
		{
			return Task.Run(async () =>
			{
				// The size check runs only after this delay; if the file shrank or vanished in the
				// meantime, the task ends without rotating.
				await LogRotationDelayProvider(TimeSpan.FromSeconds(10)).ConfigureAwait(false);

				string tempFilePath = null;
				string tempZipPath = null;
				bool zipFinalized = false;

				try
				{
					// The existence check, size check and move share LoggingLock with the
					// synchronous fallback appends, so those appends can't write to the file
					// mid-move.
					lock (LoggingLock)
					{
						var logFile = new FileInfo(LogFilePath);

						if (!logFile.Exists)
						{
							return;
						}

						if (logFile.Length > LogFileMaxSize)
						{
							var tempDir = LogRotationTempDirectoryProvider();
							// A GUID name avoids clashes in the temp directory; moving the file
							// lets the next append start a fresh log.
							tempFilePath = Path.Combine(tempDir, $"{Guid.NewGuid()}.log");

							File.Move(LogFilePath, tempFilePath);

							// The stamp is UTC with minute resolution; FileMode.Create below
							// replaces any zip that already has the same name.
							var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);

							tempZipPath = Path.Combine(
								tempDir,
								$"CloudlessCam.log.xml.{timestamp}.zip");
						}
						else
						{
							return;
						}
					}

					// Compression runs outside the lock, so slow zipping does not block fallback
					// writers.
					if (tempFilePath != null && tempZipPath != null)
					{
						try
						{
							using (var zipStream = new FileStream(tempZipPath, FileMode.Create))
							using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
							{
								var entry = archive.CreateEntry("CloudlessCam.log.xml", CompressionLevel.Optimal);

								using (var entryStream = entry.Open())
								using (var tempFileStream = new FileStream(
									tempFilePath,
									FileMode.Open,
									FileAccess.Read))
								{
									tempFileStream.CopyTo(entryStream);
								}
							}

							// This is set only after the archive is closed, so a failure while
							// writing or finalizing leaves it false and the partial zip is
							// deleted.
							zipFinalized = true;
							Info("Log file rotated and compressed to: " + tempZipPath);
						}
						finally
						{
							if (!zipFinalized)
							{
								TryDeleteFile(tempZipPath);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Error(ex, nameof(CheckAndRotateLogFileAsync));
				}
				finally
				{
					// Runs on every path, so the moved raw file is removed whether or not the zip
					// was finished.
					TryDeleteFile(tempFilePath);
				}
			});
		}

		public static void Error(
			string message,
			[System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
		{
			// The rate check comes first, so a suppressed call site costs only a counter update.
			if (!ShouldLogAndMaybeWarn("Error", memberName, sourceFilePath, sourceLineNumber)) return;

			WriteToFile(
				"Error",
				message ?? "",
				memberName,
				sourceFilePath,
				sourceLineNumber);
		}

		public static void Error(
			Exception exception,
			[System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
		{
			if (!ShouldLogAndMaybeWarn("Error", memberName, sourceFilePath, sourceLineNumber)) return;

			WriteToFile(
				"Error",
				exception.ToString(),
				memberName,
				sourceFilePath,
				sourceLineNumber);
		}

		public static void Info(
			string message,
			[System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
		{
			if (!ShouldLogAndMaybeWarn("Info", memberName, sourceFilePath, sourceLineNumber)) return;

			WriteToFile(
				"Info",
				message ?? "",
				memberName,
				sourceFilePath,
				sourceLineNumber);
		}

		public static void Warning(
			string message,
			[System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
		{
			if (!ShouldLogAndMaybeWarn("Warning", memberName, sourceFilePath, sourceLineNumber)) return;

			WriteToFile("Warning", message, memberName, sourceFilePath, sourceLineNumber);
		}

		public static void Debug(
			string message,
			[System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
		{
			if (!ShouldLogAndMaybeWarn("Debug", memberName, sourceFilePath, sourceLineNumber)) return;

			WriteToFile("Debug", message, memberName, sourceFilePath, sourceLineNumber);
		}

		public static void Debug(
			Exception exception,
			[System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
			[System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
			[System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
		{
			if (!ShouldLogAndMaybeWarn("Debug", memberName, sourceFilePath, sourceLineNumber)) return;

			WriteToFile("Debug", exception.ToString(), memberName, sourceFilePath, sourceLineNumber);
		}

		public static void WriteToFile(string tag, string msg, string memberName, string sourceFilePath, int sourceLineNumber)
		{
			var shortSourcePath = System.IO.Path.GetFileName(sourceFilePath);
			
			if (string.IsNullOrEmpty(shortSourcePath))
			{
				shortSourcePath = sourceFilePath;
			}

			try
			{
				Console.WriteLine($"[{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}] [{tag}] {msg}");

				// LogEntry stamps the time when it is created, so the file shows the time of the
				// call rather than the time the writer task wrote it.
				var logEntry = new LogEntry(tag, msg, memberName, shortSourcePath, sourceLineNumber);
				
				// TryWrite fails only once the channel is completed, as after Shutdown; the entry
				// is then appended directly.
				if (!logChannel.Writer.TryWrite(logEntry))
				{
					try
					{
						lock (LoggingLock)
						{
							System.IO.File.AppendAllText(
								LogFilePath,
								GetLogEntryText(tag, msg, memberName, shortSourcePath, sourceLineNumber, DateTime.UtcNow));
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		private static string GetLogEntryText(string tag, string msg, string memberName, string sourceFilePath, int sourceLineNumber, DateTime timestamp)
		{
			var sourceFile = System.IO.Path.GetFileName(sourceFilePath);
			var proc = System.Diagnostics.Process.GetCurrentProcess();
			var processName = $"{proc.ProcessName}:{proc.Id}";
			// Only the message is XML-escaped; tag, member and file name go in raw. Each entry is
			// one standalone E element ending in CRLF, so the file has no single root element.
			return $"<{Entry}><{Timestamp}>{timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}</{Timestamp}><{Label}>{tag}</{Label}><{Process}>{processName}</{Process}><{MemberName}>{memberName}</{MemberName}><{SourceFile}>{sourceFile}</{SourceFile}><{LineNumber}>{sourceLineNumber}</{LineNumber}><{Message}>{System.Security.SecurityElement.Escape(msg)}</{Message}></{Entry}>\r\n";
		}

		private static async Task LogWriterAsync(CancellationToken cancellationToken)
		{
			var reader = logChannel.Reader;
			var writeBuffer = new List<string>(WriteBufferSize);
			var lastFlush = DateTime.UtcNow;
			var flushInterval = TimeSpan.FromMilliseconds(100);

			try
			{
				// Reader.Completion finishes only when the writer is completed and every queued
				// entry has been read.
				while (!cancellationToken.IsCancellationRequested && !reader.Completion.IsCompleted)
				{
					// Racing the read wait against a 100 ms delay wakes the loop to flush a
					// partial buffer even when nothing new arrives.
					var readTask = reader.WaitToReadAsync(cancellationToken).AsTask();
					var timeoutTask = Task.Delay(flushInterval, cancellationToken);

					var completed = await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false);

					// Once the channel is completed and empty, WaitToReadAsync returns false
					// rather than signalling an entry, and TryRead then fails.
					if (completed == readTask && readTask.IsCompletedSuccessfully && reader.TryRead(out var readEntry))
					{
						var formatted = GetLogEntryText(readEntry.Tag, readEntry.Message, readEntry.MemberName, readEntry.SourceFilePath, readEntry.SourceLineNumber, readEntry.Timestamp);
						writeBuffer.Add(formatted);
					}

					// lastFlush moves only when something is flushed, so after a quiet spell the
					// time test already holds and a single new entry is written in the same pass.
					if (writeBuffer.Count >= WriteBufferSize || (DateTime.UtcNow - lastFlush) >= flushInterval)
					{
						if (writeBuffer.Count > 0)
						{
							await FlushBufferAsync(writeBuffer).ConfigureAwait(false);
							writeBuffer.Clear();
							lastFlush = DateTime.UtcNow;
						}
					}

					// Drains whatever is already queued without waiting, flushing at every 100
					// entries; the remainder waits for the next pass.
					while (reader.TryRead(out var logEntry))
					{
						var formatted = GetLogEntryText(logEntry.Tag, logEntry.Message, logEntry.MemberName, logEntry.SourceFilePath, logEntry.SourceLineNumber, logEntry.Timestamp);
						writeBuffer.Add(formatted);

						if (writeBuffer.Count >= WriteBufferSize)
						{
							await FlushBufferAsync(writeBuffer).ConfigureAwait(false);
							writeBuffer.Clear();
							lastFlush = DateTime.UtcNow;
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				// Any exception other than cancellation ends the loop; it is recorded by a direct
				// append under LoggingLock.
				try
				{
					lock (LoggingLock)
					{
						System.IO.File.AppendAllText(LogFilePath, GetLogEntryText("Error", $"LogWriter error: {ex}", "LogWriterAsync", "Logging.cs", 0, DateTime.UtcNow));
					}
				}
				catch
				{
				}
			}
			finally
			{
				// Entries still buffered when the loop ends, for whatever reason, are written
				// before the task finishes.
				if (writeBuffer.Count > 0)
				{
					await FlushBufferAsync(writeBuffer).ConfigureAwait(false);
				}
			}
		}

		private static async Task FlushBufferAsync(List<string> buffer)
		{
			if (buffer.Count == 0) return;

			try
			{
				var combined = string.Concat(buffer);
				
				var logFile = new FileInfo(LogFilePath);
				// Rotation is only scheduled here and runs after its 10-second delay, so this
				// batch still goes to the oversized file. Each flush in that window schedules
				// another rotation; the later ones find the file small or gone and return.
				if (logFile.Exists && logFile.Length > LogFileMaxSize)
				{
					CheckAndRotateLogFile();
					await Task.Delay(100);
				}

				await System.IO.File.AppendAllTextAsync(LogFilePath, combined);
			}
			catch
			{
				// If the size check or the async append fails, the batch is retried once
				// synchronously; a second failure drops it.
				try
				{
					lock (LoggingLock)
					{
						System.IO.File.AppendAllText(LogFilePath, string.Concat(buffer));
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Queues a marker carrying a fresh GUID and polls the file every 10 ms until that text
		/// appears; since entries are written in queue order, those queued before the marker are
		/// handled first. Gives up silently after about 5 seconds, or at once if the channel is
		/// completed.
		/// </summary>
		public static async Task FlushAsync()
		{
			try
			{
				var markerEntry = new LogEntry("FlushMarker", Guid.NewGuid().ToString(), "FlushAsync", "Logging.cs", 0);
				if (!logChannel.Writer.TryWrite(markerEntry))
				{
					return;
				}

				var timeout = DateTime.UtcNow.AddSeconds(5);
				while (DateTime.UtcNow < timeout)
				{
					try
					{
						if (System.IO.File.Exists(LogFilePath) && System.IO.File.ReadAllText(LogFilePath).Contains(markerEntry.Message))
						{
							return;
						}
					}
					catch
					{
					}

					await Task.Delay(10);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Completing the writer lets LogWriterAsync drain and exit, and later log calls take the
		/// direct-append path. If the task runs past 5 seconds, the token is cancelled and entries
		/// still queued are appended here one by one.
		/// </summary>
		public static void Shutdown()
		{
			try
			{
				logChannel.Writer.TryComplete();
				
				if (!writerTask.Wait(TimeSpan.FromSeconds(5)))
				{
					shutdownTokenSource.Cancel();
					while (logChannel.Reader.TryRead(out var logEntry))
					{
						try
						{
							lock (LoggingLock)
							{
								System.IO.File.AppendAllText(LogFilePath, GetLogEntryText(logEntry.Tag, logEntry.Message, logEntry.MemberName, logEntry.SourceFilePath, logEntry.SourceLineNumber, logEntry.Timestamp));
							}
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The key has the form file:member:line, for example Worker.cs:Run:42.
		/// </summary>
		private static string GetExtendedLoggingSpamKey(string memberName, string sourceFilePath, int sourceLineNumber)
		{
			var shortFile = System.IO.Path.GetFileName(sourceFilePath);
			return string.Concat(shortFile, ":", memberName, ":", sourceLineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Calls 1 to 999 from one call site are logged. The 1000th is replaced by a single
		/// suppression warning, written straight through WriteToFile so it isn't counted, and later
		/// calls are dropped until the hourly reset.
		/// </summary>
		private static bool ShouldLogAndMaybeWarn(string tag, string memberName, string sourceFilePath, int sourceLineNumber)
		{
			var key = GetExtendedLoggingSpamKey(memberName, sourceFilePath, sourceLineNumber);

			// AddOrUpdate returns a distinct count to each concurrent caller, so only one caller
			// per counting period gets exactly the threshold.
			var newValue = ExtendedLoggingSpamCounters.AddOrUpdate(key, 1, (_, old) => old + 1);

			if (newValue == ExtendedLoggingSpamThreshold)
			{
				WriteToFile(
					"Warning",
					$"Suppressing further {tag} logs for call site '{key}' after reaching {ExtendedLoggingSpamThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture)} entries within an hour. Will resume after cache reset.",
					memberName,
					sourceFilePath,
					sourceLineNumber);

				return false;
			}

			return newValue <= ExtendedLoggingSpamThreshold;
		}

		/// <summary>
		/// Run by the hourly timer. Reports call sites whose count went past the threshold, meaning
		/// calls were dropped after the warning, then clears every counter in finally so the reset
		/// happens even if reporting fails.
		/// </summary>
		private static void DumpAndClearExtendedLoggingSpamCounters()
		{
			try
			{
				var over = ExtendedLoggingSpamCounters.Where(kvp => kvp.Value > ExtendedLoggingSpamThreshold).ToList();
				
				if (over.Count > 0)
				{
					WriteToFile(
						"Debug",
						$"ExtendedLogging spam summary (last hour): {over.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} callsite(s) exceeded {ExtendedLoggingSpamThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture)} entries.",
						nameof(DumpAndClearExtendedLoggingSpamCounters),
						"Logging.cs",
						0);
					
					foreach (var kvp in over)
					{
						WriteToFile(
							"Debug",
							$"  {kvp.Key} => {kvp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} entries",
							nameof(DumpAndClearExtendedLoggingSpamCounters),
							"Logging.cs",
							0);
					}
				}
			}
			catch
			{
			}
			finally
			{
				ExtendedLoggingSpamCounters.Clear();
			}
		}

		private static void TryDeleteFile(string filePath)
		{
			if (string.IsNullOrWhiteSpace(filePath))
			{
				return;
			}

			try
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
			}
			catch
			{
			}
		}

		internal static Func<TimeSpan, Task> LogRotationDelayProvider { get; } = delay => Task.Delay(delay);
		internal static Func<string> LogRotationTempDirectoryProvider { get; } = () => PacemakerHelper.TempDirectoryPath;

		private readonly struct LogEntry
		{
			public readonly string Tag;
			public readonly string Message;
			public readonly string MemberName;
			public readonly string SourceFilePath;
			public readonly int SourceLineNumber;
			public readonly DateTime Timestamp;

			public LogEntry(string tag, string message, string memberName, string sourceFilePath, int sourceLineNumber)
			{
				Tag = tag;
				Message = message;
				MemberName = memberName;
				SourceFilePath = sourceFilePath;
				SourceLineNumber = sourceLineNumber;
				Timestamp = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Element names used for each entry; they are public and mutable, so changing one alters
		/// the tags of every entry formatted afterwards.
		/// </summary>
		public static string Entry = "E";
		public static string Label = "L";
		public static string LineNumber = "LN";
		public static string MemberName = "MN";
		public static string Message = "M";
		public static string Process = "P";
		public static string SourceFile = "SF";
		public static string Timestamp = "T";

		/// <summary>
		/// 134217728 bytes, which is 128 MiB; a larger file is rotated.
		/// </summary>
		private const long LogFileMaxSize = 134217728L;
		private const int WriteBufferSize = 100;
		private const int ExtendedLoggingSpamThreshold = 1000;

		private static string logFilePath;
		private static object LoggingLock = new object();
		
		private static readonly ConcurrentDictionary<string, int> ExtendedLoggingSpamCounters = new ConcurrentDictionary<string, int>();
		/// <summary>
		/// First fires an hour after type initialization and then hourly; the catch keeps an
		/// exception from escaping the timer callback.
		/// </summary>
		private static readonly System.Threading.Timer ExtendedLoggingSpamResetTimer = new System.Threading.Timer(_ =>
		{
			try
			{
				DumpAndClearExtendedLoggingSpamCounters();
			}
			catch { }
		}, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
	}
}
