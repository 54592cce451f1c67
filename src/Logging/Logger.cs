using System;

namespace Dratavo.Logging
{
	public static class Logger
	{
		public static void Warn(string message) {
			Write("WARN", null, message, null, null);
		}

		/// <summary>
		/// Writes one line to standard error: level, category, message, data, exception.
		/// </summary>
		internal static void Write(string level, string category, string message, object data, Exception exception) {
			string line = level + " [" + (category ?? "-") + "] " + message;
			if (data != null) {
				line += " " + data;
			}
			if (exception != null) {
				line += " | " + exception.GetType().FullName + ": " + exception.Message;
			}
			Console.Error.WriteLine(line);
		}
	}
}
