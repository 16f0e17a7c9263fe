/*
 * Entry point: with fewer than two arguments it prints the usage, otherwise it passes the config,
 * recording and optional trace paths to a new MPRParse.
 */
using System;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MPRStat.Tests")]

namespace MPRStat
{
	class Program
	{
		// MPRStat.exe <config file> <mpr file> [debug file]
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: MPRStat.exe <config file> <mpr file> [debug file]");
				return;
			}
			new MPRParse(args[0], args[1], args.Length > 2 ? args[2] : null);
		}
	}
}
