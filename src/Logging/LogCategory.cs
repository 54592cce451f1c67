using System;
using System.Collections.Generic;

namespace Dratavo.Logging
{
	/// <summary>
	/// A named source of log lines, written through Logger to standard error.
	/// </summary>
	public class LogCategory
	{
		readonly Dictionary<string, DateTime> _lastWritten;

		public string Name { get; private set; }

		/// <summary>
		/// The same message of this category is written at most once per Throttle; zero writes
		/// every one.
		/// </summary>
		public TimeSpan Throttle { get; set; }

		public LogCategory(string name) {
			this.Name = name;
			this._lastWritten = new Dictionary<string, DateTime>();
		}

		public void Warn(string message, object data = null) {
			this.Write("WARN", message, data, null);
		}

		public void Warn(Exception exception, string message, object data = null) {
			this.Write("WARN", message, data, exception);
		}

		public void Error(Exception exception, string message) {
			this.Write("ERROR", message, null, exception);
		}

		void Write(string level, string message, object data, Exception exception) {
			DateTime now = DateTime.UtcNow;
			lock (this._lastWritten) {
				DateTime last;
				if (this._lastWritten.TryGetValue(message, out last) && now - last < this.Throttle) {
					return;
				}
				this._lastWritten[message] = now;
			}
			Logger.Write(level, this.Name, message, data, exception);
		}
	}
}
