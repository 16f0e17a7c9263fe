using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// Static class used to export the race: results page and lap by lap table
	//////////////////////////////////////////////////////////////////////////
	class exportstats
	{
		static Configurator		lang = new Configurator();
		// colours of the game's codes ^0 to ^7
		static string[]			colors = { "#000000", "#FF0000", "#00FF00", "#FFFF00", "#0000FF", "#FF00FF", "#00FFFF", "#FFFFFF" };

		// Load the labels of the language file found beside the program
		public static void getLang(string language)
		{
			lang = new Configurator();
			lang.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, language + ".lang"));
		}

		// The game's text as html: ^0 to ^7 colour what follows, ^8 and ^9 go back
		// to the default colour, ^^ is one ^
		public static string lfsColorToHtml(string text)
		{
			StringBuilder	html = new StringBuilder();
			bool			inColor = false;
			int				i;

			for(i=0 ; i<text.Length ; i++)
			{
				char c = text[i];
				if (c == '^' && i + 1 < text.Length && text[i+1] >= '0' && text[i+1] <= '9')
				{
					i++;
					if (inColor == true)
					{
						html.Append("</span>");
					}
					inColor = text[i] < '8';
					if (inColor == true)
					{
						html.Append("<span style=\"color: " + colors[text[i] - '0'] + "\">");
					}
					continue;
				}
				if (c == '^' && i + 1 < text.Length && text[i+1] == '^')
				{
					i++;
				}
				switch(c)
				{
					case '&': html.Append("&amp;"); break;
					case '<': html.Append("&lt;"); break;
					case '>': html.Append("&gt;"); break;
					default: html.Append(c); break;
				}
			}
			if (inColor == true)
			{
				html.Append("</span>");
			}
			return html.ToString();
		}

		// The game's text without its colour codes ^0 to ^9
		public static string lfsStripColor(string text)
		{
			return Regex.Replace(text, @"(\^\^)|\^[0-9]", "$1");
		}

		// Time in ms as m:ss.hh, empty when there is none
		static string timeToString(long ms)
		{
			if (ms <= 0)
			{
				return "";
			}
			return string.Format("{0}:{1:00}.{2:00}", ms / 60000, ms / 1000 % 60, ms % 1000 / 10);
		}

		// Drivers in finishing order, the ones who did not finish after them
		static ICollection sortedDrivers(Hashtable raceStat)
		{
			SortedList	sorted = new SortedList();

			foreach (raceStats aRaceStats in raceStat.Values)
			{
				sorted.Add(aRaceStats.resultNum * 1000 + aRaceStats.finalPos, aRaceStats);
			}
			return sorted.Values;
		}

		// Open a new file in raceDir named from sDate, two races never share one
		static StreamWriter exportFile(string raceDir, string sDate, string suffix)
		{
			string	fileName = Path.Combine(raceDir, sDate + suffix);
			int		n = 2;

			while (File.Exists(fileName))
			{
				fileName = Path.Combine(raceDir, sDate + "_" + n++ + suffix);
			}
			StreamWriter sw = new StreamWriter(fileName);
			sw.WriteLine("<html><head><meta content=\"text/html; charset=UTF-8\" http-equiv=\"content-type\"></head><body>");
			return sw;
		}

		// First cells of a driver's row: position, nick name, user name
		static string driverCells(raceStats aRaceStats)
		{
			string	pos = lang.Get("dnf");

			if (aRaceStats.resultNum != 999)
			{
				pos = (aRaceStats.resultNum + 1).ToString();
			}
			return "<tr><td>" + pos + "</td><td>" + lfsColorToHtml(aRaceStats.nickName) + "</td><td>" + aRaceStats.userName + "</td>";
		}

		// Title of an export and the first cells of its header row
		static string title(string titleKey, infoRace currInfoRace)
		{
			return "<h2>" + lang.Get(titleKey) + " - " + lang.Get("track") + " " + currInfoRace.currentTrackName + " - "
				+ lang.Get("laps") + " " + currInfoRace.sraceLaps + "</h2>\n<table border=1>\n<tr><th>" + lang.Get("pos")
				+ "</th><th>" + lang.Get("nick") + "</th><th>" + lang.Get("user") + "</th>";
		}

		// Results page: one row a driver, then the chat
		public static void htmlResult(Hashtable raceStat, string sDate, string raceDir, infoRace currInfoRace)
		{
			StreamWriter	sw = exportFile(raceDir, sDate, "_result.html");
			int				split;

			sw.Write(title("result", currInfoRace) + "<th>" + lang.Get("car") + "</th><th>" + lang.Get("lapsDone") + "</th><th>"
				+ lang.Get("totalTime") + "</th><th>" + lang.Get("bestLap") + "</th>");
			for(split = 1 ; split <= currInfoRace.maxSplit ; split++)
			{
				sw.Write("<th>" + lang.Get("split") + " " + split + "</th>");
			}
			sw.WriteLine("<th>" + lang.Get("grid") + "</th><th>" + lang.Get("flags") + "</th></tr>");
			foreach (raceStats aRaceStats in sortedDrivers(raceStat))
			{
				sw.Write(driverCells(aRaceStats) + "<td>" + aRaceStats.CName + "</td><td>" + aRaceStats.lapsDone + "</td><td>"
					+ timeToString(aRaceStats.totalTime) + "</td><td>" + timeToString(aRaceStats.bestLap) + "</td>");
				for(split = 1 ; split <= currInfoRace.maxSplit ; split++)
				{
					sw.Write("<td>" + timeToString(aRaceStats.bestSplit.ContainsKey(split) ? (long)aRaceStats.bestSplit[split] : 0) + "</td>");
				}
				sw.WriteLine("<td>" + (aRaceStats.gridPos == 999 ? "" : aRaceStats.gridPos.ToString()) + "</td><td>"
					+ aRaceStats.sFlags + "</td></tr>");
			}
			sw.WriteLine("</table>\n<h3>" + lang.Get("chat") + "</h3>");
			foreach (string chat in currInfoRace.chat)
			{
				sw.WriteLine(chat + "<br>");
			}
			sw.WriteLine("</body></html>");
			sw.Close();
		}

		// Lap by lap table: one row a driver, each lap's time in lap order
		public static void lblResult(Hashtable raceStat, string sDate, string raceDir, infoRace currInfoRace)
		{
			StreamWriter	sw = exportFile(raceDir, sDate, "_lbl.html");
			int				maxLaps = 0;
			int				lap;

			foreach (raceStats aRaceStats in raceStat.Values)
			{
				maxLaps = Math.Max(maxLaps, aRaceStats.lapTimes.Count);
			}
			sw.Write(title("lapByLap", currInfoRace));
			for(lap = 1 ; lap <= maxLaps ; lap++)
			{
				sw.Write("<th>" + lang.Get("lap") + " " + lap + "</th>");
			}
			sw.WriteLine("</tr>");
			foreach (raceStats aRaceStats in sortedDrivers(raceStat))
			{
				sw.Write(driverCells(aRaceStats));
				foreach (long lapTime in aRaceStats.lapTimes)
				{
					sw.Write("<td>" + timeToString(lapTime) + "</td>");
				}
				sw.WriteLine("</tr>");
			}
			sw.WriteLine("</table>\n</body></html>");
			sw.Close();
		}
	}
}
