using System;
using System.Net;
using System.Collections;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// Static class used to load the world records from the game's stats
	// web service (pubstat)
	//////////////////////////////////////////////////////////////////////////
	class wr
	{
		public static string		url = "";
		// lap time in ms of each record, by "track car"
		public static Hashtable		records = new Hashtable();

		// Ask the service for the records, true when at least one was read
		public static bool load(string user, string pass, string idk)
		{
			string		answer;
			string		query = url + "?version=1.5&action=wr&idk=" + Uri.EscapeDataString(idk);
			int			id;
			int			lapTime;

			if (user != "")
			{
				query += "&user=" + Uri.EscapeDataString(user) + "&pass=" + Uri.EscapeDataString(pass);
			}
			try
			{
				answer = new WebClient().DownloadString(query);
			}
			catch (Exception)
			{
				return false;
			}
			// one record a line: id track car split1 split2 split3 laptime flags racername
			records.Clear();
			foreach (string line in answer.Split('\n'))
			{
				string[] fields = line.Trim().Split(' ');
				if (fields.Length >= 9 && int.TryParse(fields[0], out id) && int.TryParse(fields[6], out lapTime))
				{
					records[fields[1] + " " + fields[2]] = lapTime;
				}
			}
			return records.Count > 0;
		}
	}
}
