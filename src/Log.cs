/*
 * Writes log lines through the BepInEx source given to Init, each prefixed with the caller's file
 * name and line number. The public methods differ only in the BepInEx level they log at, and all
 * of them share the prefix built by Format.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace LootVote
{
	// Static wrapper around BepInEx's log source that tags each line with the
	// calling file and line number, e.g. "[VoteManager.cs:47] Vote begun".
	internal static class Log
	{
		/// <summary>
		/// Set by Init; every log method dereferences it, so Init must run before the first log
		/// call.
		/// </summary>
		static ManualLogSource _logSource;

		public static void Init(ManualLogSource logSource)
		{
			_logSource = logSource;
		}

		/// <summary>
		/// The caller-info attributes fill in file and line at each call site, so callers leave
		/// these two arguments out.
		/// </summary>
		public static void Debug(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			_logSource.LogDebug(Format(data, file, line));
		}

		public static void Error(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			_logSource.LogError(Format(data, file, line));
		}

		public static void Fatal(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			_logSource.LogFatal(Format(data, file, line));
		}

		public static void Info(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			_logSource.LogInfo(Format(data, file, line));
		}

		public static void Message(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			_logSource.LogMessage(Format(data, file, line));
		}

		public static void Warning(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			_logSource.LogWarning(Format(data, file, line));
		}

		static string Format(object data, string file, int line)
		{
			// Drops the directory part of the full source path, keeping only the file name.
			var fileName = Path.GetFileName(file);

			return $"[{fileName}:{line}] {data}";
		}
	}
}
