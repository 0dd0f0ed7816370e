/*
 * Event data carrying one log message; EventTime reads the current clock on every access instead
 * of storing when the event was raised.
 */
using System;

namespace CalvoRia.Pgp.Logging
{
	public class LogEventArgs : EventArgs
	{
		private String msg;

		public LogEventArgs(String msg)
		{
			this.msg = msg;
		}

		public String Message
		{
			get
			{
				return this.msg;
			}
		}

		public DateTime EventTime
		{
			get
			{
				return DateTime.Now;
			}
		}
	}
}
