/*
 * log4net helpers that take a stack-trace flag. When the flag is set, the exception goes to the
 * logger whole, stack trace included. When it is clear, only the first text line of the exception
 * is appended to the message.
 */
using System;
using log4net;
using System.IO;

namespace FennoNo.SmartJobManager.Library.Extensions
{
	public static class LogExtensions
	{
		public static void Info(this ILog log, string message, Exception exception, bool logStackTrace)
		{
			if (logStackTrace) log.Info(message, exception);
			else log.Info(GetMessage(message, exception));
		}

		public static void Warn(this ILog log, string message, Exception exception, bool logStackTrace)
		{
			if (logStackTrace) log.Warn(message, exception);
			else
			{
				var msg = GetMessage(message, exception);
				// msg is null only when both message and exception are null; Warn and Error then
				// skip logging, while Info passes the null on.
				if (msg != null) log.Warn(msg);
			}
		}

		public static void Error(this ILog log, string message, Exception exception, bool logStackTrace)
		{
			if (logStackTrace) log.Error(message, exception);
			else
			{
				var msg = GetMessage(message, exception);
				if (msg != null) log.Error(msg);
			}
		}


		private static string GetMessage(string message, Exception exception)
		{
			// Exception.ToString starts with "Type: Message", so "Failed" with an IOException logs
			// "Failed", a newline, then "System.IO.IOException: …"; a multi-line exception message
			// keeps only its first line.
			if (exception == null) return message;
			using (var reader = new StringReader(exception.ToString()))
			{
				var firstLine = reader.ReadLine();
				if (firstLine == null) return message;
				return message + Environment.NewLine + firstLine;
			}
		}
	}
}
