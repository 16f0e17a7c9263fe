/*
 * Loads a file of key=value lines into a table and answers lookups by key, with an empty string
 * for keys never loaded.
 */
using System;
using System.IO;
using System.Collections;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// Reads a file of key=value lines
	//////////////////////////////////////////////////////////////////////////
	class Configurator
	{
		Hashtable	values = new Hashtable();

		public void Load(string fileName)
		{
			foreach (string line in File.ReadAllLines(fileName))
			{
				int equal = line.IndexOf('=');
				// A key needs at least one character before the first '='; any later '=' stays in
				// the value, and a repeated key keeps its last value.
				if (equal > 0)
				{
					values[line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
				}
			}
		}

		// Value of a key, "" when absent
		public string Get(string key)
		{
			if (values.ContainsKey(key) == false)
			{
				return "";
			}
			return (string)values[key];
		}
	}
}
