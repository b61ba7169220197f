/*
 * Replaces the Sytato.Utility.Logging library: loggers that write "LEVEL name: message" lines to
 * standard error.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Sytato.Utility.Logging
{
	public sealed class Logger
	{
		internal Logger(string name)
		{
			m_name = name;
		}

		public void Debug(string format, params object[] args)
		{
			Write("DEBUG", format, args);
		}

		public void Info(string format, params object[] args)
		{
			Write("INFO", format, args);
		}

		public void Warn(string format, params object[] args)
		{
			Write("WARN", format, args);
		}

		public void Error(string format, params object[] args)
		{
			Write("ERROR", format, args);
		}

		void Write(string level, string format, object[] args)
		{
			var message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
			Console.Error.WriteLine("{0} {1}: {2}", level, m_name, message);
		}

		readonly string m_name;
	}

	public static class LogManager
	{
		public static Logger GetLogger(string name)
		{
			return new Logger(name);
		}
	}

	public static class LogUtility
	{
		/// <summary>
		/// Logs the message at debug level when the returned scope ends, with the time it took.
		/// </summary>
		public static IDisposable TimedDebug(Logger log, string format, params object[] args)
		{
			var stopwatch = Stopwatch.StartNew();
			var message = string.Format(CultureInfo.InvariantCulture, format, args);
			return Scope.Create(() => log.Debug("{0} ({1} ms)", message, stopwatch.ElapsedMilliseconds));
		}
	}
}
