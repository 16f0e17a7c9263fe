/*
 * Writes a recording into memory: an 80-byte header with one 80-byte result per finisher, padded
 * to 3920 bytes, then join records and driver records, each list closed by a zero short, then
 * event frames, then the end marker. Calls must follow that order: constructor, drivers, any frame
 * helpers, and save last.
 */
using System;
using System.IO;
using System.Text;

namespace MPRStat.Tests
{
	// Builds a small .mpr with the bytes that ../shared/mpr-layout.md gives
	class mprFile
	{
		MemoryStream	ms = new MemoryStream();
		BinaryWriter	w;

		/// <summary>
		/// Offset and value pairs are written in order into a zeroed buffer, so strings end at the
		/// following zero and a later pair overwrites an earlier one's bytes: the 4-byte laps at 60
		/// keeps only two bytes once flags go at 62.
		/// </summary>
		static byte[] field(int size, params object[] at)
		{
			byte[] buf = new byte[size];
			for(int i = 0 ; i < at.Length ; i += 2)
			{
				if (at[i+1] is string)
					Encoding.GetEncoding(1252).GetBytes((string)at[i+1]).CopyTo(buf, (int)at[i]);
				else
					BitConverter.GetBytes((int)at[i+1]).CopyTo(buf, (int)at[i]);
			}
			return buf;
		}

		// header and finishers' results: {nickNameWc, userName, car, laps, flags, totalTime, grid}
		public mprFile(int laps, params object[][] results)
		{
			w = new BinaryWriter(ms);
			byte[] hd = field(80, 0, "LFSMPR", 24, "0.6T", 32, "BL1", 40, "Blackwood");
			hd[20] = (byte)laps;
			hd[75] = (byte)results.Length;
			w.Write(hd);
			foreach (object[] r in results)
			{
				byte[] res = field(80, 0, r[0], 24, "PLATE", 32, r[2], 36, r[1], 60, r[3], 62, r[4], 68, r[5]);
				res[77] = (byte)(int)r[6];
				w.Write(res);
			}
			// The padding size goes negative past 48 results (80 + 48 × 80 = 3920), so more
			// results throw.
			w.Write(new byte[3920 - ms.Length]);
		}

		// joined drivers: {nickName, userName, UCID, PLID, driverID, car long name}, then the frames' start
		public void drivers(bool frames, params object[][] joins)
		{
			foreach (object[] j in joins)
			{
				byte[] rec = field(280, 3, j[0], 27, "PLATE", 80, j[5]);
				rec[35] = (byte)(int)j[2];
				rec[40] = (byte)(int)j[3];
				w.Write((short)0x0444);
				w.Write(rec);
			}
			w.Write((short)0);
			w.Write(new byte[55]);
			foreach (object[] j in joins)
			{
				w.Write((short)0x143C);
				w.Write(field(59, 0, j[4], 3, j[0], 35, j[1]));
			}
			w.Write((short)0);
			if (frames)
			{
				w.Write(new byte[] { 0, 0x48, 0x13 });
				w.Write(new byte[75]);
			}
		}

		/// <summary>
		/// Each frame is a short 1, the kind, a byte that chat uses for the UCID, a short length,
		/// then the data.
		/// </summary>
		public void frame(int kind, int b3, byte[] data)
		{
			w.Write((short)1);
			w.Write((byte)kind);
			w.Write((byte)b3);
			w.Write((short)data.Length);
			w.Write(data);
		}

		// one frame of events: lap {PLID, lap, hundredths}, split {PLID, split, hundredths}, leave {driverID}
		public void lap(int PLID, int lap, int time) { frame(252, 0, new byte[] { 6, 39, (byte)PLID, (byte)lap, 0, (byte)time, (byte)(time >> 8) }); }
		/// <summary>
		/// As in lap, the time is two bytes with the low byte first, so it can be at most 65535
		/// hundredths; the split number is stored plus two.
		/// </summary>
		public void split(int PLID, int split, int time) { frame(252, 0, new byte[] { 6, 38, (byte)PLID, (byte)(split + 2), 0, (byte)time, (byte)(time >> 8) }); }
		public void leave(int driverID) { frame(252, 0, new byte[] { 2, 63, (byte)driverID }); }
		public void chat(int UCID, string mess) { frame(253, UCID, field(mess.Length + 5, 4, mess)); }

		public string save(string fileName)
		{
			// The three-byte end marker that the cut-file test removes.
			w.Write((short)1);
			w.Write((byte)255);
			File.WriteAllBytes(fileName, ms.ToArray());
			return fileName;
		}
	}
}
