/*
 * Reads a recorded multiplayer race file and turns it into per-driver race statistics and result
 * pages. MPRParse's constructor loads settings and then runs Loop, which calls Reader.readHeader
 * to parse the fixed header, the result records and the join records, and merges them into one
 * result list. Loop seeds a raceStats entry per PLID from that list, then pulls frames from
 * Reader.getFrame until it returns null, sending 0xFC frames to trEvent (laps, splits, leaves) and
 * collecting 0xFD chat lines. Reader keeps static frame and timestamp state that readHeader
 * resets, so readHeader must run before the first getFrame.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.Windows.Forms;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// class used store mprHeader record
	//////////////////////////////////////////////////////////////////////////
	public class mprHeader
	{
		/// <summary>
		/// Six-character string taken from bytes 0 to 5 of the file by readHeader.
		/// </summary>
		public string	header;
		public int		gameVersion;	
		public int		gameRevision;
		public int		MPRVersion;
		public int		immediateStart;
		public int		reserved10;	
		public int		reserved11;	
		public int		rules;
		public int		flags;
		/// <summary>
		/// Raw lap byte; Loop decodes it into infoRace.sraceLaps.
		/// </summary>
		public int		laps;
		public int		skill;
		public int		wind;
		public int		numPlayers;
		public string	lfsVersion;
		public string	shortTrackName;
		public int		startTime;
		public string	trackName;
		public int		config;
		public int		reversed;
		public int		weather;
		/// <summary>
		/// Number of 80-byte result records that readHeader reads right after the 80-byte header.
		/// </summary>
		public int		numFinished;
		public int		zero;
		
		/// <summary>
		/// resultInfo entries: first the finished records in file order, then drivers found only in
		/// join records, which are appended with finished set to false.
		/// </summary>
		public ArrayList results = new ArrayList();
		public ArrayList chat = new ArrayList();

	}

	//////////////////////////////////////////////////////////////////////////
	// class used to store race results from a mpr file
	//////////////////////////////////////////////////////////////////////////
	public class resultInfo
	{
		public string	nickNameWc;
		/// <summary>
		/// readHeader leaves this empty for result records until a join record with the same user
		/// name supplies it.
		/// </summary>
		public string	nickName;
		public string	plate;
		public string	CName;
		public string	userName;
		public int		laps;
		public int		plyFlags;
		/// <summary>
		/// Set to -1 on entries that readHeader builds from a join record alone.
		/// </summary>
		public int		confFlags;
		public int		numPitStop;
		public int		penaltySecs;
		public int		totTime;
		public int		PBrace;
		public int		zero;
		/// <summary>
		/// Zero means no grid position; Loop stores 999 as gridPos in that case.
		/// </summary>
		public int		startPos;
		public int		HMass;
		public int		HRest;
		public int		UCID;
		public int		PLID;
		public int		driverID;
		public string   HSkin;
		public string   CSkin;
		/// <summary>
		/// True for records read from the result block and false for drivers added from join
		/// records; only finished entries get a running resultNum in Loop.
		/// </summary>
		public bool     finished;
	}
	
	//////////////////////////////////////////////////////////////////////////
	// class used to store join information from mpr file
	// this class will be merged with ResultInfo later.
	//////////////////////////////////////////////////////////////////////////
	public class rJoinInfo
	{
		public int      UCID;
		public int		PLID;
		public int		driverID;
		public string	nickName;
		public string	plate;
		public string	unknown;
		public string	unknown2;
		public string	HSkin;
		public string	unknown3;
		/// <summary>
		/// Long car name; for drivers missing from the results it becomes the short name through
		/// longToShortCarName, or "" when unknown.
		/// </summary>
		public string	LCName;
		public string	CSkin;
		/// <summary>
		/// Filled later by readHeader from a 0x143C or 0x073C record whose nick name matches,
		/// together with driverID.
		/// </summary>
		public string	userName;

	}
	/// <summary>
	/// Race-wide values that Loop gathers and passes to the exporters along with raceStat.
	/// </summary>
	class infoRace
	{
		public string currentTrackName = "";
		public string sraceLaps = "";
		/// <summary>
		/// Highest split index seen in split events; Loop resets it to 0 before each file.
		/// </summary>
		public int maxSplit = 0;
		public int weather = 0;
		public int wind = 0 ;
		public int raceLaps = 0;
		public int qualMins = 0;
		public string HName;
		public int currLap = 0;
		public ArrayList chat = new ArrayList();
		public bool isToc;
	}
	///////////////////////////////////////////////////////////////////////////
	// Class to remember the original username of a guest
	///////////////////////////////////////////////////////////////////////////
	class UN
	{
		public string userName;
		public string nickName;

		public UN(string userName, string nickName)
		{
			this.userName 	= userName;
			this.nickName 	= nickName;
		}
	}
	/// <summary>
	/// Does all of its work in the constructor: read settings, parse one recording, then export the
	/// results.
	/// </summary>
	class MPRParse
	{
		
		bool					wrLoaded;
		bool					debugmode;
		/// <summary>
		/// raceStats keyed by PLID; Loop rebuilds it from the header results and trEvent updates it
		/// from frames.
		/// </summary>
		Hashtable				raceStat = new Hashtable();		
		Hashtable				UCIDToUN = new Hashtable();
		infoRace				currInfoRace = new infoRace();
		string					language = "english";
		string					raceDir = "";
		string					qualDir = "";
		/// <summary>
		/// Taken from the maxTimeQualIgnore setting; a missing or unparsable value keeps 10.
		/// </summary>
		int						maxTimeQualIgnore = 10;
		bool					TCPmode = true;

		public MyDebug.debug		myTrace;
		
		/// <summary>
		/// Builds a zero-padded local timestamp in the form year-month-day_hour.minute.second, used
		/// to give each exported race its own file name.
		/// </summary>
		private string getDatFile()
		{
			return string.Format("{0:0000}", DateTime.Now.Year) + "-" +
				   string.Format("{0:00}", DateTime.Now.Month) + "-" +
				   string.Format("{0:00}", DateTime.Now.Day) + "_" +
				   string.Format("{0:00}", DateTime.Now.Hour) + "." +
				   string.Format("{0:00}", DateTime.Now.Minute) + "." +
				   string.Format("{0:00}", DateTime.Now.Second);
		}
		
		// Convert a UCID tp a user or nick name.
		public string NickNameByUCID(int UCID)
		{
			UN aUN;

			aUN = (UN)UCIDToUN[UCID];
			return aUN.nickName;
		}
		public string UserNameByUCID(int UCID)
		{
			UN aUN;

			aUN = (UN)UCIDToUN[UCID];
			return aUN.userName;
		}

        // Return the corresponding PLID of the passed driver id.
        // The insim GRP call always use driver id, the packet
        // recorded in the an mpr file use the PLID as identified
        // return -1 when not found.
		public int PLIDbyDriverID(int DriverID)
		{
			// Linear scan over all entries; the first match in Hashtable enumeration order is
			// returned.
			foreach (DictionaryEntry dicEntry in raceStat)
			{
				if (DriverID == ((raceStats)dicEntry.Value).DriverID)
				{
					return ((raceStats)dicEntry.Value).PLID;
				}
			}
			return -1;
		}

		// Return the corresponding PLID of the passed nick name, -1 when not found
		public int PLIDbyNickName(string nickName)
		{
			foreach (DictionaryEntry dicEntry in raceStat)
			{
				if (nickName == ((raceStats)dicEntry.Value).nickName)
				{
					return ((raceStats)dicEntry.Value).PLID;
				}
			}
			return -1;
		}

        // convert a final PLID in the resulting paquet to PLID
		public int PLIDbyFinPLID(int finPLID)
		{
			// finPLID is compared against the value held on each raceStats entry; no match returns
			// -1.
			foreach (DictionaryEntry dicEntry in raceStat)
			{
				if (finPLID == ((raceStats)dicEntry.Value).finPLID)
				{
					return ((raceStats)dicEntry.Value).PLID;
				}
			}
			return -1;
		}

        // Return the corresponding PLID of the passed UCID, -1 when not found.
        public int UCIDToPLID(int UCID)
        {
            foreach (DictionaryEntry dicEntry in raceStat)
            {
                if (UCID == ((raceStats)dicEntry.Value).UCID)
                {
                    return ((raceStats)dicEntry.Value).PLID;
                }
            }
            return -1;
        }
		
		// Constructor reads the config file and then parses the recording file
		public MPRParse(string cfgFileName, string mprFileName, string debugFile)
		{
			Configurator	cfg = new Configurator();
			string			PubStatIdk;
			string			PubStatUser;
			string			PubStatPass;
			string			host;
			string			adminPass;
			
			myTrace = new MyDebug.debug(debugFile);
			// Every later setting is read from this loaded configuration.
			cfg.Load(cfgFileName);

			PubStatIdk = cfg.Get("PubStatIdk");
			PubStatUser = cfg.Get("PubStatUser");
			PubStatPass = cfg.Get("PubStatPass");
			Console.Write("Loading WR...");
			wr.url = cfg.Get("PubStatUrl");
			MyDebug.debug.WriteLine("Pubstat IDK = " + (string.IsNullOrEmpty(PubStatIdk) ? "" : "****"));
			// wrLoaded records whether the load succeeded; a failure is reported on the console
			// and parsing goes on.
			if (wr.load(PubStatUser, PubStatPass, PubStatIdk))
			{
				wrLoaded = true;
				Console.WriteLine("Ok");
			}
			else
			{
				wrLoaded = false;
				Console.WriteLine("Not Loaded");
			}

			adminPass = cfg.Get("Password");
			host = cfg.Get("Host");
			language = cfg.Get("lang");
			// An empty language setting falls back to english before exportstats.getLang is
			// called.
			if (language == "")
			{
				language = "english";
			}
			exportstats.getLang(language) ;

			raceDir = cfg.Get("raceDir");
			// An empty directory setting means the current directory, here and for qualDir.
			if (raceDir == "")
			{
				raceDir = ".";
			}

			qualDir = cfg.Get("qualDir");
			if (qualDir == "")
			{
				qualDir = ".";
			}

			try
			{
				// Any exception from reading or parsing the setting is swallowed and the default
				// stays in place; TCPmode below works the same way.
				maxTimeQualIgnore = int.Parse(cfg.Get("maxTimeQualIgnore"));
			}
			catch (Exception ex)
			{}
			try
			{
				TCPmode = bool.Parse(cfg.Get("TCPmode"));
			}
			catch (Exception ex)
			{}

			if (host == "")
			{
				host = "127.0.0.1";
			}
			try{
			int ports = int.Parse(cfg.Get("Port"));
			}catch(Exception ex)
			{}
			
			
			// The whole parse, the export and the closing message box all happen here, so building
			// an MPRParse performs the full job.
			Loop(mprFileName);
		}
		///////////////////////////////////////////////////////////////////
		// Process packet frame event
		///////////////////////////////////////////////////////////////////
		private void trEvent(byte[] buffer)
		{
		   int					type;
		   raceStats			aRaceStats;

		   type = Reader.pakGetByte(buffer, 7);

		   switch(type)
		   {
				case 39 : // start/finish line
				{
					STARTFINISHLINE sfl = new STARTFINISHLINE(buffer);
					// Frames for a PLID that was not seeded from the header results are ignored.
					if (raceStat.ContainsKey(sfl.PLID) == false)
					{
						break;
					}
					aRaceStats = (raceStats)raceStat[sfl.PLID];
					aRaceStats.UpdateLap(sfl.lapTime,0,sfl.lap);
					break;
				}
				case 38 : // split
				{
					SPLIT sp = new SPLIT(buffer);
					if (raceStat.ContainsKey(sp.PLID) == false)
					{
						break;
					}
					aRaceStats = (raceStats)raceStat[sp.PLID];
					aRaceStats.UpdateSplit(sp.split, sp.splitTime);
					// Keeps the largest split index seen so far for the whole race.
					if (sp.split > currInfoRace.maxSplit)
					{
						currInfoRace.maxSplit = sp.split;
					}
					break;
				}
				case 63: // server leave
				{
					SERVERLEAVE serverLeave = new SERVERLEAVE(buffer);
					int playerPLID;
					// maxUCID starts at 0, so entries whose UCID is 0 or -1 are never picked as
					// the one to renumber.
					int maxUCID = 0;
					int maxPLID = -1;
					int UCID;

					// The leave record carries a driver id, while raceStat is keyed by PLID; -1
					// comes back when no entry matches and is then not found as a key.
					playerPLID = PLIDbyDriverID(serverLeave.DriverID);
					if (raceStat.ContainsKey(playerPLID) == false)
					{
						break;
					}
					aRaceStats = (raceStats)raceStat[playerPLID];
					// find UCID greater unused UCID
					foreach (DictionaryEntry dicEntry in raceStat)
					{
						UCID = ((raceStats)dicEntry.Value).UCID;
						if (UCID > maxUCID)
						{
							maxPLID = ((raceStats)dicEntry.Value).PLID;
							maxUCID = UCID;
						}
					}
					// change his UCID to leaver UCID
					if (maxPLID != -1)
					{
						((raceStats)raceStat[maxPLID]).UCID = aRaceStats.UCID; 
					}
					aRaceStats.UCID = -1;
					break;
				}
            }
		}
		
		///////////////////////////////////////////////////////////////////
		// Main loop read recording file and dispatch frame event
		///////////////////////////////////////////////////////////////////
		private void Loop(string mprFileName)
		{
			byte[]				buffer = new byte[3000];
			mprHeader			mpHd;
			resultInfo			aResultInfo;
			Stream				fp;
			raceStats			aRaceStats;
			int					i;
			string				curFlagsStr;
			CHAT				chatPak;
			int					aPLID;	
			string				chat;
			string				sDate;
			int					finalPos=0;

			// The race info and both tables are reset so that state from an earlier file does not
			// carry over.
			currInfoRace.maxSplit = 0;
			currInfoRace.currLap = 0;
			currInfoRace.chat.Clear();

			raceStat.Clear();
			UCIDToUN.Clear();

			fp = File.Open(mprFileName, FileMode.Open, FileAccess.Read);
			fp.Seek(0, SeekOrigin.Begin);
			mpHd = Reader.readHeader(fp);
			currInfoRace.HName = "";
			currInfoRace.currentTrackName = mpHd.shortTrackName;
			currInfoRace.raceLaps = mpHd.laps;
			// Lap byte decoding: 0 gives "Practice", 1 to 99 the number itself, 100 to 190 map to
			// (n-100)*10+100 so 105 gives "150", and 191 to 238 map to n-190 so 200 gives "10".
			// From 239 up sraceLaps is left as it was.
			if (currInfoRace.raceLaps == 0)
			{
				currInfoRace.sraceLaps = "Practice";
			}
			else
			{
				if (currInfoRace.raceLaps < 100)
				{
					currInfoRace.sraceLaps = currInfoRace.raceLaps.ToString();
				}
				else
				{
					if (currInfoRace.raceLaps < 191)
					{
						currInfoRace.sraceLaps = ((currInfoRace.raceLaps-100)*10+100).ToString();
					}
					else
					{
						if (currInfoRace.raceLaps < 239)
						{
							currInfoRace.sraceLaps = (currInfoRace.raceLaps-190).ToString();
						}
					}
				}
			}

			// The debug output is written as an HTML page: an identity table of the results, then
			// one line per chat message.
			MyDebug.debug.WriteLine("<head>");
			MyDebug.debug.WriteLine("<meta content=\"text/html; charset=UTF-8\" http-equiv=\"content-type\">");
			MyDebug.debug.WriteLine("</head>");
			MyDebug.debug.WriteLine("<body style=\"background-color: rgb(153, 153, 153);\">");

			MyDebug.debug.WriteLine("<table border=1>");
			MyDebug.debug.WriteLine("<tr>");
			MyDebug.debug.WriteLine("<th>Ident</th><th align=center>UCID</th><th align=center>PLID</th><th align=center>driverID</th>");
			MyDebug.debug.WriteLine("</tr>");
			for(i=0 ; i<mpHd.results.Count ; i++)
			{
				aResultInfo = (resultInfo) mpHd.results[i];	
				MyDebug.debug.WriteLine("<tr>");
				MyDebug.debug.WriteLine(string.Format("<td>{0}->{1}->{2}</td><td align=center>0x{3:X2}</td><td align=center>0x{4:X2}</td><td align=center>0x{5:X2}</td>",
						exportstats.lfsColorToHtml(aResultInfo.nickName),aResultInfo.userName,aResultInfo.nickNameWc, 
						aResultInfo.UCID,aResultInfo.PLID,aResultInfo.driverID));
				MyDebug.debug.WriteLine("</tr>");
				// Each result becomes a fresh entry keyed by PLID; a later result with the same
				// PLID replaces the earlier one.
				raceStat[aResultInfo.PLID] = new raceStats(aResultInfo.UCID,aResultInfo.PLID);
				aRaceStats = (raceStats)raceStat[aResultInfo.PLID];
				aRaceStats.allUN[aResultInfo.userName] = new UN(aResultInfo.userName,aResultInfo.nickName);
				aRaceStats.CName = aResultInfo.CName;
				// finalPos is the index in the merged result list, so finishers come first in file
				// order and join-only drivers follow.
				aRaceStats.finalPos = i;
				if (aResultInfo.startPos != 0)
				{
					aRaceStats.gridPos = aResultInfo.startPos;
				}
				else
				{
					aRaceStats.gridPos = 999;
				}
				aRaceStats.nickName = aResultInfo.nickName;
				aRaceStats.Plate = aResultInfo.plate;
				aRaceStats.sFlags = "";
				aRaceStats.userName = aResultInfo.userName;
				aRaceStats.DriverID = aResultInfo.driverID;
				if(aResultInfo.finished == true)
				{
					// Finishers are numbered 0, 1, 2 and so on in list order; everyone else gets
					// 999.
					aRaceStats.resultNum = finalPos++;
				}
				else
				{
					aRaceStats.resultNum = 999;
				}

				aRaceStats.totalTime = aResultInfo.totTime;
				curFlagsStr = "";
				// Tests the masks 2<<1 to 2<<12, that is 4 to 8192 (bits 2 to 13), appending each
				// set flag's PlayerFlags name. Example: plyFlags 0x0C matches masks 4 and 8,
				// giving two names. Bits 0 and 1 are never tested.
				for(int j = 1 ; j < 13 ; j++)
				{
				   if((aResultInfo.plyFlags & (2 << j)) != 0)
				   {
					   curFlagsStr += ((PlayerFlags)(2 << j)).ToString() + " ";
				   }
				   aRaceStats.sFlags = curFlagsStr;
				}
			}
			MyDebug.debug.WriteLine("</table>");

			// getFrame returns null at the end marker, at end of data or on a bad length, which
			// ends the loop.
			while(true)
			{
				buffer = Reader.getFrame(fp);
				if (buffer == null) break;
				// Byte 2 of every frame that getFrame returns holds the record kind; in a fresh
				// buffer the bytes after the kind are zero.
				switch(Reader.pakGetByte(buffer, 2))
				{
					case 0xFC:
					trEvent(buffer);
					break;

					case 0xFD:
					chatPak = new CHAT(buffer);
					// The chat UCID is mapped to a PLID by scanning raceStat; -1 or an unknown
					// PLID gives an empty name before the colon.
					aPLID = UCIDToPLID(chatPak.UCID);
					// a connection that is not a racer (host, spectator) has no nick name here
					chat = exportstats.lfsColorToHtml(raceStat.ContainsKey(aPLID) ? ((raceStats)raceStat[aPLID]).nickName : "") 
						+ " : " + exportstats.lfsColorToHtml(chatPak.mess);
					MyDebug.debug.WriteLine(chat + "<BR>");
					currInfoRace.chat.Add(chat);
					break;

					case 0xFE:
					break;
				}
			}
			
			MyDebug.debug.WriteLine("</body>");
			fp.Close();

			// To force 2 races wont have the same name change the filename for each race
			sDate = getDatFile();
			// The output directory is created if needed before both exporters write into it.
			Directory.CreateDirectory(raceDir);
			exportstats.htmlResult(raceStat,sDate,raceDir,currInfoRace);
			exportstats.lblResult(raceStat,sDate,raceDir,currInfoRace);
			// The message box is modal, so the constructor does not return until it is dismissed.
			MessageBox.Show("That's ALL!!");
		}
	}
	//////////////////////////////////////////////////////////////////////////
	// Static class normaly used to read mpr binary file.
	//////////////////////////////////////////////////////////////////////////
	public class Reader
	{
		static bool		firstGetFrame = true;
		static int		lastTStamp = 0;
		static int		nbTStamp = 0;
		static int		tStamp = 0;
		static int		totTStamp = 0;

		/// <summary>
		/// Sub-frames split from a kind-252 record wait here and are handed out one per getFrame
		/// call before any more of the stream is read.
		/// </summary>
		static Queue buffers = new Queue(20);

		public static int pakGetByte(byte[] pak, int first)
		{
			return pak[first];
		}
		//***********************************************************
		public static string pakGetString(byte[] pak, int first, int len)
		{
			return CodePage.GetString(pak,first, len);
		}
		//***********************************************************
		public static int pakGetWord(byte[] pak, int first)
		{
			// BitConverter reads in the machine's byte order; the word reader gives 0 to 65535,
			// while pakGetShort below gives -32768 to 32767.
			return BitConverter.ToUInt16(pak,first);
		}
		//***********************************************************
		public static int pakGetShort(byte[] pak, int first)
		{
			return BitConverter.ToInt16(pak,first);
		}
		//***********************************************************
		public static long pakGetUnsigned(byte[] pak, int first)
		{
			// Returned as long so that the full unsigned 32-bit range fits.
			return BitConverter.ToUInt32(pak, first);
		}
		//***********************************************************
		public static int pakGetInt(byte[] pak, int first)
		{
			return BitConverter.ToInt32(pak, first);
		}
		//***********************************************************
		public static float pakGetFloat(byte[] pak, int first)
		{
			return BitConverter.ToSingle(pak,first);
		}
		//***********************************************************
		
		public static bool findPattern(Stream fp, byte[] pattern)
		{
			byte[]  buffer = new byte[pattern.Length];
			bool    foundit;
			byte[]  onebyte = new byte[1];
			int     i;
			int     j;
			
			fp.Read(buffer, 0, pattern.Length);
			while (true)
			{
				foundit = true;
				for(j=0 ; j<pattern.Length ; j++)
				{
					if (buffer[j] != pattern[j])
					{
						foundit = false;
						break;
					}
				}
				if (foundit == true)
				{
					return true;
				}
				// Shifts the window left by one byte so the next byte read goes in the last slot.
				for(i = 0; i < pattern.Length - 1 ; i++)
				{
					buffer[i] = buffer[i+1];
				}

				try
				{
					if (fp.Read(onebyte, 0, 1) == 0)
					{
						return false;
					}
				}
				catch
				{
					return false;
				}
				buffer[pattern.Length - 1] = onebyte[0];
			}
		}

		/// <summary>
		/// Joins the first buffLen bytes as two-digit hex values, so {1, 255} gives "0x01, 0xFF".
		/// </summary>
		public static string bufferToHexa(byte[] buffer, int buffLen)
		{
			string tmp = "";
			string comma = "";
			int i;

			for(i=0 ; i<buffLen ; i++)
			{
				tmp = tmp + comma + string.Format("0x{0:X2}",buffer[i]);
				comma = ", ";
			}
			return tmp;
		}

		static bool				initCar = false;
		static ArrayList		shortCarNames = new ArrayList();
		static ArrayList		longCarNames = new ArrayList();
		/// <summary>
		/// Fills two parallel lists whose matching indexes pair a short car code with its long
		/// name, once per process, guarded by initCar.
		/// </summary>
		public static void funcInitCar()
		{
			if (initCar == false)
			{
				shortCarNames.Add("UF1");
				longCarNames.Add	("UF 1000");
				shortCarNames.Add("XFG");
				longCarNames.Add	("XF GTI");
				shortCarNames.Add("XRG");
				longCarNames.Add	("XR GT");
				shortCarNames.Add("XRT");
				longCarNames.Add	("XR GT TURBO");
				shortCarNames.Add("RB4");
				longCarNames.Add 	("RB4 GT");
				shortCarNames.Add("FXO");
				longCarNames.Add 	("FXO TURBO");
				shortCarNames.Add("LX4");
				longCarNames.Add 	("LX4");
				shortCarNames.Add("LX6");
				longCarNames.Add 	("LX6");
				shortCarNames.Add("RAC");
				longCarNames.Add	("RA");
				shortCarNames.Add("FZ5");
				longCarNames.Add	("FZ50");
				shortCarNames.Add("MRT");
				longCarNames.Add 	("MRT5");
                shortCarNames.Add("XFR");
                longCarNames.Add    ("XF GTR");
                shortCarNames.Add("UFR");
                longCarNames.Add    ("UF GTR");
                shortCarNames.Add("FOX");
                longCarNames.Add    ("FORMULA XR");
                shortCarNames.Add("FO8");
                longCarNames.Add    ("FORMULA V8");
                shortCarNames.Add("FXR");
                longCarNames.Add    ("FXO GTR");
                shortCarNames.Add("XRR");
                longCarNames.Add    ("XR GTR");
                shortCarNames.Add("FZR");
                longCarNames.Add    ("FZ50 GTR");
                shortCarNames.Add("BF1");
                longCarNames.Add    ("BMW SAUBER");
                shortCarNames.Add("FBM");
                longCarNames.Add    ("BMW FB02");



				initCar = true;
			}
		}

		/// <summary>
		/// Exact, case-sensitive match on the long name; for example "XF GTI" gives "XFG", and an
		/// unknown name gives "".
		/// </summary>
		public static string longToShortCarName(string LCName)
		{
			funcInitCar();
			for(int i = 0 ; i < longCarNames.Count ; i++)
			{
				if ((string)longCarNames[i] == LCName)
				{
					return(string)shortCarNames[i];
				}
			}
			return "";
		}
		//***********************************************************
		public static mprHeader readHeader(Stream fp)
		{
			mprHeader				mpHd;
			resultInfo				aResultInfo;
			rJoinInfo				aRjoinInfo;
			ArrayList				rjoinInfos = new ArrayList();
			bool					gotALong = true;

			byte[]					buffer = new byte[3000];
			int						pakType;
			int						i;

			mpHd = new mprHeader();

			// These resets make the next getFrame search for the first frame pattern again and
			// restart the timestamp wrap count.
			firstGetFrame = true;
			lastTStamp = 0;
			nbTStamp = 0;
			tStamp = 0;
			totTStamp = 0;

			// Header layout: 6-byte text, single bytes at 6 to 11, 32-bit rules and flags at 12
			// and 16, laps, skill, wind and player count at 20 to 23, version text at 24, short
			// track name at 32, start time at 36, track name at 40, then single bytes at 72 to 75.
			fp.Read(buffer, 0, 80);
			mpHd.header = pakGetString(buffer, 0, 6);
			mpHd.gameVersion = pakGetByte(buffer, 6);
			mpHd.gameRevision = pakGetByte(buffer, 7);
			mpHd.MPRVersion = pakGetByte(buffer, 8);
			mpHd.immediateStart = pakGetByte(buffer, 9);
			mpHd.reserved10 = pakGetByte(buffer, 10);
			mpHd.reserved11 = pakGetByte(buffer, 11);
			mpHd.rules = pakGetInt(buffer, 12);
			mpHd.flags = pakGetInt(buffer, 16);
			mpHd.laps=pakGetByte(buffer, 20);
			mpHd.skill=pakGetByte(buffer, 21);
			mpHd.wind=pakGetByte(buffer, 22);
			mpHd.numPlayers=pakGetByte(buffer, 23);
			mpHd.lfsVersion = pakGetString(buffer, 24, 8);
			mpHd.shortTrackName = pakGetString(buffer, 32, 4);
			mpHd.startTime = pakGetInt(buffer, 36);
			mpHd.trackName = pakGetString(buffer, 40, 32);
			mpHd.config = pakGetByte(buffer, 72);
			mpHd.reversed = pakGetByte(buffer, 73);
			mpHd.weather = pakGetByte(buffer, 74);
			mpHd.numFinished = pakGetByte(buffer, 75);
			mpHd.zero = pakGetInt(buffer, 76);
				
			for(i=0 ; i<mpHd.numFinished ; i++)
			{
				aResultInfo = new resultInfo();
				fp.Read(buffer, 0, 80);
				aResultInfo.nickNameWc = pakGetString(buffer, 0, 24);
				// The coloured nick name is filled in later from a join record matched by user
				// name.
				aResultInfo.nickName	= "";
				aResultInfo.plate = pakGetString(buffer, 24, 8);
				aResultInfo.CName = pakGetString(buffer, 32, 4);
				aResultInfo.userName = pakGetString(buffer, 36, 24);
				aResultInfo.laps = pakGetShort (buffer, 60);
				aResultInfo.plyFlags = pakGetShort(buffer, 62);
				aResultInfo.confFlags = pakGetShort(buffer, 64);
				aResultInfo.numPitStop = pakGetByte(buffer, 65);
				aResultInfo.penaltySecs = pakGetByte(buffer, 66);
				aResultInfo.totTime = pakGetInt(buffer, 68);
				aResultInfo.PBrace = pakGetInt(buffer, 72);
				aResultInfo.zero = pakGetByte(buffer, 76);
				aResultInfo.startPos = pakGetByte(buffer, 77);
				aResultInfo.HMass = pakGetByte(buffer, 78);
				aResultInfo.HRest = pakGetByte(buffer, 79);
				aResultInfo.finished = true;
				mpHd.results.Add(aResultInfo);
			}

			// position to first record (record with long join packets)
			fp.Seek(3920, SeekOrigin.Begin);
			gotALong = true;


			while(true)
			{
				// read next header
				fp.Read(buffer,0,2);
				// 0x0444 marks a join record; the first record may be preceded by 265 bytes that
				// are skipped once.
				pakType = pakGetShort(buffer, 0);
				// when the first record does not start with a NewMPR (0x0444)
				// skip the long join record and read the next header.
				if ((gotALong == true) && (pakType != 0x0444))
				{
					// skip the long join record
					fp.Seek(265, SeekOrigin.Current);
					// read next header
					fp.Read(buffer,0,2);
					pakType = pakGetShort(buffer, 0);
				}
				// MPR header not found:
				// - first search : that's the end of scan -> leave
				// - next searches : 55 bytes have to be skipped,
				//   leave when still not found.
				if (pakType != 0x0444)
				{
					if (gotALong == true)
					{
						break;
					}
					fp.Read(buffer,0,55);
					fp.Read(buffer,0,2);
					pakType = pakGetShort(buffer, 0);
					if (pakType != 0x0444)
					{
						break;
					}
				}
				// pakType is good so the first header was found
				// no more header search with 265 offset
				gotALong = false;

				// read join request
				fp.Read(buffer, 0, 280);
				aRjoinInfo = new rJoinInfo();
				aRjoinInfo.nickName = pakGetString(buffer, 3, 24);
				aRjoinInfo.plate = pakGetString(buffer, 27, 8);
				aRjoinInfo.UCID = pakGetByte(buffer, 35);
				aRjoinInfo.unknown = pakGetString(buffer, 36, 4);
				aRjoinInfo.PLID = pakGetByte(buffer, 40);
				aRjoinInfo.unknown2 = pakGetString(buffer, 41, 10);
				aRjoinInfo.HSkin = pakGetString(buffer, 51, 16);
				aRjoinInfo.unknown3 = pakGetString(buffer, 67, 13);
				aRjoinInfo.LCName = pakGetString(buffer, 80, 32);
				aRjoinInfo.CSkin = pakGetString(buffer, 112, 16);

				rjoinInfos.Add(aRjoinInfo);
			}
			// pakType still holds the last header read by the join loop, so driver records are
			// read only if they come straight after it. Each one is 59 bytes followed by the next
			// 2-byte type.
			while((pakType == 0x143C) || (pakType == 0x073C))
			{
				fp.Read(buffer,0, 59);
				int driverID = pakGetByte(buffer, 0);
				string nickName = pakGetString(buffer, 3, 24);
				string plate = pakGetString(buffer, 27,8);
				string userName = pakGetString(buffer, 35, 24);
				fp.Read(buffer,0,2);
				pakType = pakGetShort(buffer, 0);

				for(i=0 ; i<rjoinInfos.Count ; i++)
				{
					aRjoinInfo = (rJoinInfo)(rjoinInfos[i]);
					// Every join record with this nick name is updated, not only the first one.
					if (aRjoinInfo.nickName == nickName)
					{
						aRjoinInfo.userName = userName;
						aRjoinInfo.driverID = driverID;
					}
				}
			}

            // The following make sure all the drivers who is not in the ResultFile is accounted
            // for, hopefully they are in the joinlist!!

			int resSize = mpHd.results.Count;
			for(int j = 0 ; j < rjoinInfos.Count ; j++)
			{
				bool aFound = false;
				rJoinInfo aRjoin = (rJoinInfo)rjoinInfos[j];
				for(int k = 0 ; k < resSize ; k++)
				{
					resultInfo resInfo = (resultInfo)mpHd.results[k];
					// Join and result records are paired by user name; the first match takes the
					// join record's PLID, UCID, nick name and driver id.
					if (resInfo.userName == aRjoin.userName)
					{
						 aFound = true;
						 resInfo.PLID = aRjoin.PLID;
						 resInfo.UCID = aRjoin.UCID;
						 resInfo.nickName = aRjoin.nickName;
						 resInfo.driverID = aRjoin.driverID;
						 break;
					}
				}
				if (aFound == false)
				{
					resultInfo resInfo = new resultInfo();
					resInfo.CName = "";
					resInfo.confFlags = -1; //To mark it a non connected driver
					resInfo.CSkin = aRjoin.CSkin;
					resInfo.driverID = aRjoin.driverID;
					resInfo.HMass = 0;
					resInfo.HRest = 0;
					resInfo.HSkin = aRjoin.HSkin;
					resInfo.laps = 0;
					resInfo.nickName = aRjoin.nickName;
					resInfo.nickNameWc = exportstats.lfsStripColor(aRjoin.nickName);
					resInfo.numPitStop = 0;
					resInfo.PBrace = 0;
					resInfo.penaltySecs = 0;
					resInfo.plate = aRjoin.plate;
					resInfo.PLID = aRjoin.PLID;
					resInfo.plyFlags = 0;
					resInfo.startPos = 0;
					resInfo.totTime = 0;
					resInfo.UCID = aRjoin.UCID;
					resInfo.userName = aRjoin.userName;
					resInfo.zero = 0;
					resInfo.finished = false;
					resInfo.CName = longToShortCarName(aRjoin.LCName);
					
					mpHd.results.Add(resInfo);
				}
			}
            
			return mpHd;
		}
		/// <summary>
		/// Returns the next frame from the stream, with the timestamp in bytes 0 and 1 and the kind
		/// in byte 2. A null return means no more frames.
		/// </summary>
		public static byte[] getFrame(Stream fp)
		{
			byte[]			buffer = new byte[3000];
			int				packLen;
			int				bShift;

			int				indFrame;
			int				kindFrame;

			if (firstGetFrame == true)
			{
				// The first frame follows this byte pattern and 75 more bytes, which are skipped.
				byte[] pattern = new byte[] { 0, 72 , 0X13 } ;
				// search the start of the first record/frame
				if (findPattern(fp, pattern) ==false)
				{
					MessageBox.Show("Mpr non lisible");
					return null;
				}
				fp.Read(buffer,0,75);
				firstGetFrame = false;
			}

			// Queued sub-frames from an earlier kind-252 record are returned before anything new
			// is read.
			if (buffers.Count != 0)
			{
				return (byte[])buffers.Dequeue();
			}
			try
			{
				// the recording may end without its end marker
				if (fp.Read(buffer,0,2) < 2)
				{
					return null;
				}
			}
			catch
			{
				return null;
			}
			// A timestamp lower than the previous one counts as a wrap. For example, 2 wraps with
			// stamp 100 give totTStamp 131172 (2*65536+100).
			tStamp = pakGetShort(buffer,0);
			if (tStamp < lastTStamp)
			{
				nbTStamp++;
			}
			lastTStamp = tStamp;
			totTStamp = nbTStamp*65536 + tStamp;
			// byte containing the kind of the record/frame
			if (fp.Read(buffer,0,1) == 0)
			{
				return null;
			}
			kindFrame = pakGetByte(buffer,0);
			if (kindFrame == 255)
			{
				return null;
			}
			switch(kindFrame)
			{
				case 254: 
				packLen = 72;
				// Steps back over the timestamp and kind so the 72 bytes returned begin at the
				// record start, with the kind at byte 2.
				fp.Seek(-3, SeekOrigin.Current);
				fp.Read(buffer,0,packLen);
				return buffer;

				case 253:
				fp.Read(buffer,0,3);
				// The 16-bit length sits at bytes 4 and 5 of the record. Lengths that would not
				// fit with the 6 header bytes in the 3000-byte buffer end reading.
				packLen = pakGetShort(buffer,1);
				if (packLen < 0 || packLen + 6 > buffer.Length)
				{
					return null;
				}
				fp.Seek(-6, SeekOrigin.Current);
				fp.Read(buffer,0,packLen+6);
				return buffer;

				case 252:
				// multiple record/frame
				fp.Read(buffer,0, 3);
				packLen = pakGetShort(buffer,1);
				if (packLen < 0 || packLen + 6 > buffer.Length)
				{
					return null;
				}
				fp.Seek(-6, SeekOrigin.Current);
				fp.Read(buffer,0,packLen+6);
				bShift = 6;
				do
				{
					int len;
					int i; 

					// A sub-record at bShift is len+1 bytes long. For example, len 10 at offset 6
					// puts the next sub-record at 17.
					len = pakGetByte(buffer, bShift);
					if (bShift + len + 6 >= buffer.Length)
					{
						break;
					}
					indFrame = 0;
					// The new frame keeps the record's first four bytes, so its kind byte is still
					// 252, which Loop sends to trEvent. Bytes 4 and 5 hold len+1 as low and high
					// byte. len is at most 255, so at most 6+262 = 268 bytes are written into the
					// 300-byte frame.
					byte[] aFrame = new byte[300];
					aFrame[indFrame++] = buffer[0];
					aFrame[indFrame++] = buffer[1];
					aFrame[indFrame++] = buffer[2];
					aFrame[indFrame++] = buffer[3];
					int lenEvent = len + 1;
					aFrame[indFrame++] = (byte)(lenEvent % 256);
					aFrame[indFrame++] = (byte)(lenEvent / 256);
					for(i = 0 ; i <= len + 6 ; i++)
					{
						aFrame[indFrame++] = buffer[bShift + i];
					}
					bShift += len + 1; 
					buffers.Enqueue(aFrame);
				} while (bShift < packLen + 6);
				// When nothing could be split out, null is returned and reading ends.
				if (buffers.Count == 0)
				{
					return null;
				}
				return	(byte[])buffers.Dequeue();
			
				default :
				// Any other kind returns the buffer with only the kind at index 0; byte 2 is still
				// zero, so Loop ignores it.
				return buffer;
			}
		}
	}
	
	////////////////////////////////////////////
	// Read file record
	////////////////////////////////////////////
	public class STARTFINISHLINE
	{
		public readonly int PLID;
		public readonly int UCID;
		public readonly int lap;
		public readonly long lapTime;

		public STARTFINISHLINE(byte[] packet)
		{
			this.UCID				= Reader.pakGetByte(packet, 3);
			this.PLID				= Reader.pakGetByte(packet, 8);
			this.lap				= Reader.pakGetShort(packet, 9);
			// The raw 16-bit lap time is scaled by 10, so a raw 9000 becomes 90000.
			this.lapTime			= Reader.pakGetShort(packet, 11)*10;
		}
	}

	///////////////////////////////////////
	// Read file record
	///////////////////////////////////////
	public class SPLIT
	{
		public readonly int PLID;
		public readonly int UCID;
		public readonly int split;
		public readonly long splitTime;

		public SPLIT(byte[] packet)
		{
			this.UCID				= Reader.pakGetByte(packet, 3);
			this.PLID				= Reader.pakGetByte(packet, 8);
			// The raw split byte is offset by 2, so raw 3 gives split 1.
			this.split              = Reader.pakGetByte(packet, 9) - 2;
			this.splitTime			= Reader.pakGetShort(packet, 11)*10;
		}

	}
	///////////////////////////////////////
	// Read file record
	///////////////////////////////////////
	public class SERVERLEAVE
	{
		public readonly int DriverID;
		public SERVERLEAVE(byte[] packet)
		{
			// Only the driver id at byte 8 is used; trEvent turns it into a PLID.
			this.DriverID				= Reader.pakGetByte(packet, 8);
		}
	}
	///////////////////////////////////////
	// Read file record
	///////////////////////////////////////
	public class CHAT
	{
		public readonly int UCID;
		public readonly string mess;
     
		public CHAT(byte[] packet)
		{
			int len				= Reader.pakGetShort(packet, 4);
			// The length from bytes 4 and 5 is clamped so the text stays inside the packet. In a
			// 3000-byte buffer, 5000 becomes 2990 and a negative value becomes 0.
			len					= Math.Max(0, Math.Min(len, packet.Length - 10));
			this.UCID			= Reader.pakGetByte(packet, 3);
			this.mess			= Reader.pakGetString(packet, 10, len);
		}
	}
}
