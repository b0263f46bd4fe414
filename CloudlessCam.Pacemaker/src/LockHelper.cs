/*
 * Wraps Monitor locking in a disposable scope for using blocks: Enter takes the monitor and
 * returns a MonitorScope whose Dispose releases it. Both steps can write a Debug line with the
 * caller's member, file and line, the lock name ("-" when blank), the object's identity hash and
 * the thread id, so enter and exit lines pair up by id.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CloudlessCam.Pacemaker
{
	public static class LockHelper
	{
		public static IDisposable Enter (
			object syncRoot,
			bool logThisLine = true,
			string name = null,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "",
			[CallerLineNumber] int sourceLineNumber = 0)
		{
			if (syncRoot == null)
			{
				throw new ArgumentNullException(nameof(syncRoot));
			}

			if (logThisLine)
			{
				Logging.Debug(
					BuildLockMessage("Lock.Enter", name, syncRoot),
					memberName,
					sourceFilePath,
					sourceLineNumber);
			}

			// The enter line is written before Monitor.Enter, so a thread blocked waiting for the
			// lock shows an enter line with no matching exit.
			Monitor.Enter(syncRoot);

			return new MonitorScope(
				syncRoot,
				logThisLine,
				name,
				memberName,
				sourceFilePath,
				sourceLineNumber);
		}

		static string BuildLockMessage(
			string action,
			string name,
			object syncRoot,
			string extra = null)
		{
			var normalizedName = string.IsNullOrWhiteSpace(name) ? "-" : name;

			var threadId = Invariant(Environment.CurrentManagedThreadId);

			// RuntimeHelpers.GetHashCode ignores any GetHashCode override, so one lock object
			// gives the same id in every message.
			var instanceId = Invariant(RuntimeHelpers.GetHashCode(syncRoot));

			var message = $"[Sync] {action} name={normalizedName} id={instanceId} thread={threadId}";

			if (!string.IsNullOrWhiteSpace(extra))
			{
				message += " " + extra;
			}

			return message;
		}

		static string Invariant (int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		sealed class MonitorScope : IDisposable
		{
			readonly object _syncRoot;
			readonly bool _logThisLine;
			readonly string _name;
			readonly string _memberName;
			readonly string _sourceFilePath;
			readonly int _sourceLineNumber;

			bool _disposed;

			public MonitorScope (
				object syncRoot,
				bool logThisLine,
				string name,
				string memberName,
				string sourceFilePath,
				int sourceLineNumber)
			{
				_syncRoot = syncRoot;
				_logThisLine = logThisLine;
				_name = name;
				_memberName = memberName;
				_sourceFilePath = sourceFilePath;
				_sourceLineNumber = sourceLineNumber;
			}

			public void Dispose ()
			{
				// A second Dispose does nothing, so Monitor.Exit runs once per Enter; Dispose must
				// run on the thread that entered, since Monitor.Exit throws otherwise.
				if (_disposed)
				{
					return;
				}

				_disposed = true;

				Monitor.Exit (_syncRoot);

				if (_logThisLine)
				{
					Logging.Debug(
						BuildLockMessage("Lock.Exit", _name, _syncRoot),
						_memberName,
						_sourceFilePath,
						_sourceLineNumber);
				}
			}
		}
	}
}
