/*
 * Pairs a log with a logging level and supplies extension methods that write through that pair
 * only when the level allows. A level combines a graded part, compared after masking with
 * OnlyLoggingLevelsMask, with flag bits such as Statistics and ChildProcessOutput, which are
 * tested separately. Most writers do nothing when the client or its log is null, and the exception
 * helpers log either the message or the full exception text instead of rethrowing.
 */
using System;
using System.IO;
using SybeVan.ImageManager.Interface;

namespace SybeVan.ImageManager.Common
{
	public class LogClient : ILogClient
	{
		ILog log;
		LoggingLevel logLevel;

		public LogClient() {}

		public LogClient(ILog log, LoggingLevel level)
		{
			SetLogger(log, level);
		}

		public ILog Log { get { return log; } }
		public LoggingLevel LoggingLevel { get { return logLevel; } }

		public void SetLogger(ILog log, LoggingLevel level)
		{
			this.log = log;
			this.logLevel = level;
		}
	}

	public static partial class LogUt
	{
		static void WriteDetail(this ILog log, string str, bool includeTime, LoggingLevel detail)
		{
			// Writes only when the level is above Normal, flag bits aside, as WriteDetail(fmt) does.
			if (ShouldBeLogged(detail, LoggingLevel.Verbose) && log != null)
			{
				log.Write(str, includeTime);
			}
		}

		/// <summary>
		/// Writes whenever client and log exist; the client's level is not consulted.
		/// </summary>
		public static void Write(this ILogClient loggee, string str, bool includeTime = true) 
		{
			if (loggee != null && loggee.Log != null)
			{
				loggee.Log.Write(str, includeTime);
			}
		}

		public static void WriteDetail(this ILogClient loggee, string str, bool includeTime)
		{
			if (loggee != null && loggee.Log != null)
			{
				loggee.Log.WriteDetail(str, includeTime, loggee.LoggingLevel);
			}
		}

		public static void Write(this ILogClient loggee, LoggingLevel lvl, bool includeTime, string fmt, params object[] fmtargs)
		{
			if (loggee != null && loggee.Log != null && ShouldBeLogged(loggee.LoggingLevel, lvl))
			{
				loggee.Log.Write(includeTime, fmt, fmtargs);
			}
		}

		public static void Write(this ILogClient loggee, bool includeTime, string fmt, params object[] fmtargs)
		{
			Write(loggee, LoggingLevel.Normal, includeTime, fmt, fmtargs);
		}

		public static void WriteDetail(this ILogClient loggee, bool includeTime, string fmt, params object[] fmtargs)
		{
			Write(loggee, LoggingLevel.Verbose, includeTime, fmt, fmtargs);
		}
		public static void WriteTrace(this ILogClient loggee, bool includeTime, string fmt, params object[] fmtargs)
		{
			Write(loggee, LoggingLevel.Trace, includeTime, fmt, fmtargs);
		}
		public static void WriteDebug(this ILogClient loggee, bool includeTime, string fmt, params object[] fmtargs)
		{
			Write(loggee, LoggingLevel.Debug, includeTime, fmt, fmtargs);
		}
		public static void WriteStats(this ILogClient loggee, string stats, bool includeTime)
		{
			// The Statistics flag must be set, and the text then also passes through Write's
			// Normal-level check as a format string with no arguments.
			if (loggee != null && IsLoggingStatistics(loggee) && !string.IsNullOrEmpty(stats))
			{
				loggee.Write(includeTime, stats);
			}
		}
		/// <summary>
		/// A message is logged when its graded level is no higher than the configured one, so
		/// higher passed levels need more detailed configurations; flag bits are masked off on both
		/// sides before comparing.
		/// </summary>
		public static bool ShouldBeLogged(LoggingLevel definedLevel, LoggingLevel passedLevel)
		{
			return ((passedLevel & LoggingLevel.OnlyLoggingLevelsMask) <= (definedLevel & LoggingLevel.OnlyLoggingLevelsMask));
		}

		public static bool IsLoggingChildProcessOutput(LoggingLevel Level)
		{
			return ((Level & LoggingLevel.ChildProcessOutput) != 0);
		}
		public static bool IsLoggingStatistics(LoggingLevel Level)
		{
			return ((Level & LoggingLevel.Statistics) != 0);
		}

		public static bool IsLoggingChildProcessOutput(this ILogClient loggee)
		{
			if (loggee == null)
				return false;
			return IsLoggingChildProcessOutput(loggee.LoggingLevel);
		}
		public static bool IsLoggingStatistics(this ILogClient loggee)
		{
			if (loggee == null)
				return false;
			return IsLoggingStatistics(loggee.LoggingLevel);
		}

		public static void LogException(this ILogClient loggee, Exception e, string prefix = null)
		{
			if (loggee == null || loggee.Log == null)
				return;

			string sPrefix = string.IsNullOrEmpty(prefix) ? "Exception" : prefix;
			// Above Normal, flag bits aside, the full exception text is logged, including the stack
			// trace; otherwise only the message.
			loggee.Log.Write(true, "{0}: {1}", sPrefix, ShouldBeLogged(loggee.LoggingLevel, LoggingLevel.Verbose) ? e.ToString() : e.Message);
		}

		public static void LogExceptionFmt(this ILogClient loggee, Exception e, string fmt, params object[] fmtargs)
		{
			if (loggee == null || loggee.Log == null)
				return;

			string prefix = string.Format(fmt, fmtargs);
			loggee.LogException(e, prefix);
		}

		public static void CopyTo(this FileStream input, Stream output)
		{
			byte[] buffer = new byte[16 * 1024]; // Fairly arbitrary size
			int bytesRead;

			// Copies in 16 KB chunks until Read returns 0 at end of stream; the output is not
			// flushed here.
			while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, bytesRead);
			}
		}

		public static void CheckException(this ILogClient l, Action action, string msg)
		{
			CheckException<Exception>(l, action, msg);
		}

		/// <summary>
		/// Runs the action and logs, rather than rethrows, exceptions of type TException, using msg
		/// as the prefix; exceptions of other types propagate to the caller.
		/// </summary>
		public static void CheckException<TException>(this ILogClient l, Action action, string msg) where TException : Exception
		{
			try
			{
				action();
			}
			catch (TException e)
			{
				l.LogException(e, msg);
			}
		}
	}
}
