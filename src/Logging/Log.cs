namespace MIVITIX_Logging
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	/// <summary>
	/// Writes the library's log lines through <see cref="Trace"/>, one line per message, with its level and
	/// indented by the number of layers of Trapeze-calling methods executing when it was written.
	/// </summary>
	public static class Log
	{
		private static readonly object _lock = new object();

		private static readonly Dictionary<string, Stopwatch> _timings = new Dictionary<string, Stopwatch>();

		/// <summary>
		/// True while log lines are written; false after logging has been turned off.
		/// </summary>
		public static bool Enabled { get; set; } = true;

		public static void Verbose(string message) { Write("VERBOSE", message, 0); }

		public static void Verbose(string message, int libCallDepth) { Write("VERBOSE", message, libCallDepth); }

		public static void Info(string message) { Write("INFO", message, 0); }

		public static void Info(string message, int libCallDepth) { Write("INFO", message, libCallDepth); }

		public static void Warning(string message) { Write("WARNING", message, 0); }

		public static void Warning(string message, int libCallDepth) { Write("WARNING", message, libCallDepth); }

		public static void Error(string message) { Write("ERROR", message, 0); }

		public static void Error(string message, int libCallDepth) { Write("ERROR", message, libCallDepth); }

		public static void Error(Exception exception, string message) { Write("ERROR", $"{message}: {exception}", 0); }

		/// <summary>
		/// Starts (or restarts) the timing called <paramref name="name"/>.
		/// </summary>
		public static void TimingStart(string name)
		{
			lock (_lock) { _timings[name] = Stopwatch.StartNew(); }
		}

		/// <summary>
		/// Stops the timing called <paramref name="name"/> and logs how long it took.
		/// </summary>
		public static void TimingStop(string name)
		{
			Stopwatch stopwatch;
			lock (_lock)
			{
				if (!_timings.TryGetValue(name, out stopwatch)) { return; }
				_timings.Remove(name);
			}
			Write("TIMING", $"{name} took {stopwatch.ElapsedMilliseconds} ms", 0);
		}

		private static void Write(string level, string message, int libCallDepth)
		{
			if (!Enabled) { return; }
			Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level,-7} {new string(' ', 2 * Math.Max(0, libCallDepth))}{message}");
		}
	}

	/// <summary>
	/// Logs how long the block of a <c>using</c> statement takes.
	/// </summary>
	public sealed class LogTimer : IDisposable
	{
		private readonly string _description;

		public LogTimer(string description)
		{
			_description = description;
			Log.TimingStart(description);
		}

		public void Dispose()
		{
			Log.TimingStop(_description);
		}
	}
}
