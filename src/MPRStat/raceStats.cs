using System;
using System.Collections;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// class used to store the race of one driver, kept by PLID
	//////////////////////////////////////////////////////////////////////////
	public class raceStats
	{
		public int			UCID;
		public int			PLID;
		public int			DriverID;
		public int			finPLID;
		public string		nickName = "";
		public string		userName = "";
		public string		CName = "";
		public string		Plate = "";
		public string		sFlags = "";
		public int			finalPos;
		public int			gridPos;
		public int			resultNum;
		public long			totalTime;
		public Hashtable	allUN = new Hashtable();
		public int			lapsDone;
		public long			bestLap;
		public ArrayList	lapTimes = new ArrayList();
		public Hashtable	bestSplit = new Hashtable();

		public raceStats(int UCID, int PLID)
		{
			this.UCID = UCID;
			this.PLID = PLID;
		}

		// Record the time of a lap (ms) and keep the best lap
		public void UpdateLap(long lapTime, long elapsedTime, int lap)
		{
			lapTimes.Add(lapTime);
			lapsDone = lap;
			if (bestLap == 0 || lapTime < bestLap)
			{
				bestLap = lapTime;
			}
		}

		// Record a split time (ms) and keep the best time of each split
		public void UpdateSplit(int split, long splitTime)
		{
			if (bestSplit.ContainsKey(split) == false || splitTime < (long)bestSplit[split])
			{
				bestSplit[split] = splitTime;
			}
		}
	}
}
