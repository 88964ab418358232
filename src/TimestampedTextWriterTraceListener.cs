using System;
using System.Diagnostics;

namespace Mathworks.Distcomp.DotnetUtilities
{
	/// <summary>
	/// Writes trace output to a file, each line starting with the date and time.
	/// </summary>
	public class TimestampedTextWriterTraceListener : TextWriterTraceListener
	{
		public TimestampedTextWriterTraceListener(string filename)
			: base(filename)
		{
		}

		public override void WriteLine(string message)
		{
			base.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message));
		}
	}
}
