using System;
using System.IO;

namespace MyDebug
{
	//////////////////////////////////////////////////////////////////////////
	// Debug trace: each line is appended to the file given at construction,
	// no file given means no trace.
	//////////////////////////////////////////////////////////////////////////
	public class debug
	{
		static string	traceFile = null;

		public debug(string fileName)
		{
			traceFile = fileName;
		}

		public static void WriteLine(string line)
		{
			if (traceFile != null)
			{
				File.AppendAllText(traceFile, line + Environment.NewLine);
			}
		}
	}
}
