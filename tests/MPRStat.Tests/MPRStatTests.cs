/*
 * End-to-end xUnit tests: each builds a small recording with mprFile, runs MPRParse on it as Main
 * would, and checks the trace, exported pages, colour codes, code-page fields and world-record
 * loading. Runs swap the process-wide console output and working directory, which is why parallel
 * test runs are disabled.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MPRStat.Tests
{
	public class MPRStatTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own empty directory and
		/// the file counts below see only its own exports.
		/// </summary>
		string dir = Path.Combine(Path.GetTempPath(), "mprstat-" + Guid.NewGuid().ToString("N"));

		public MPRStatTests()
		{
			Directory.CreateDirectory(dir);
		}

		string config(string keys)
		{
			// The default service URL and key come first; since the configurator keeps the last
			// value of a repeated key, lines passed in keys override them.
			File.WriteAllText(Path.Combine(dir, "test.cfg"), "PubStatUrl=http://127.0.0.1:1/pubstat\nPubStatIdk=key\n" + keys);
			return Path.Combine(dir, "test.cfg");
		}

		// Bravo wins, Alpha second, Charlie joined but did not finish; Alpha leaves the server
		string race()
		{
			// Finishers in result order, Bravo then Alpha: total 131000 ms prints 2:11.00, flags
			// 1024 print MOUSE, and 8 | 512 print AUTOGEARS AUTOCLUTCH.
			mprFile mpr = new mprFile(2,
				new object[] { "Bravo", "bravo", "XRT", 2, 1024, 131000, 2 },
				new object[] { "Alpha", "alpha", "XRT", 2, 8 | 512, 132000, 1 });
			// UCID, PLID and driver ID are 4, 1, 7 for Alpha, 5, 2, 8 for Bravo and 6, 3, 9 for
			// Charlie.
			mpr.drivers(true,
				new object[] { "^1Alpha", "alpha", 4, 1, 7, "XR GT TURBO" },
				new object[] { "^4Bravo", "bravo", 5, 2, 8, "XR GT TURBO" },
				new object[] { "^2Charlie", "charlie", 6, 3, 9, "FXO TURBO" });
			// Times are in hundredths: the best split 1 is 1900 (0:19.00) for Alpha and 2000
			// (0:20.00) for Bravo, whose later 2100 does not replace it.
			mpr.split(2, 1, 2000);
			mpr.split(1, 1, 1900);
			mpr.split(2, 2, 4000);
			mpr.split(1, 2, 4100);
			// A lap of 6500 hundredths prints as 1:05.00; Alpha's 6550 on lap 2 beats his 6600,
			// giving a best lap of 1:05.50.
			mpr.lap(2, 1, 6500);
			mpr.lap(1, 1, 6600);
			mpr.lap(3, 1, 7000);
			mpr.chat(4, "hello <all>");
			mpr.chat(0, "from the host");
			mpr.split(2, 1, 2100);
			mpr.split(2, 2, 3900);
			mpr.lap(2, 2, 6600);
			mpr.lap(1, 2, 6550);
			// Driver ID 7 is Alpha; the chat from UCID 4 after this is traced as Charlie.
			mpr.leave(7);
			mpr.chat(4, "bye");
			return mpr.save(Path.Combine(dir, "race.mpr"));
		}

		// Does the work as Main does, closing each message box shown; returns what it printed
		static string run(string cfg, string mpr, string trace, out int boxes)
		{
			Hashtable					shown = new Hashtable();
			System.Windows.Forms.Timer	closer = new System.Windows.Forms.Timer();
			StringWriter				console = new StringWriter();
			TextWriter					stdout = Console.Out;

			// A Windows Forms timer ticks through the message loop that a modal message box runs,
			// so it can close boxes while MPRParse waits on them.
			closer.Interval = 100;
			closer.Tick += (sender, e) =>
			{
				// The forms are copied first because closing a form changes Application.OpenForms
				// while it is being enumerated.
				foreach (Form box in new ArrayList(Application.OpenForms))
				{
					shown[box] = true;
					box.Close();
				}
			};
			closer.Start();
			Console.SetOut(console);
			try
			{
				new MPRParse(cfg, mpr, trace);
			}
			finally
			{
				Console.SetOut(stdout);
				closer.Stop();
			}
			boxes = shown.Count;
			return console.ToString().Trim();
		}

		static string span(string color, string text)
		{
			return "<span style=\"color: " + color + "\">" + text + "</span>";
		}

		[Fact]
		public void RunTracesDriversAndChat()
		{
			int boxes;
			run(config("raceDir=" + dir), race(), Path.Combine(dir, "trace.html"), out boxes);

			Assert.Equal(1, boxes);
			string trace = File.ReadAllText(Path.Combine(dir, "trace.html"));
			Assert.StartsWith("Pubstat IDK = ****", trace);
			Assert.Contains("<td>" + span("#FF0000", "Alpha") + "->alpha->Alpha</td><td align=center>0x04</td><td align=center>0x01</td><td align=center>0x07</td>", trace);
			Assert.Contains("<td>" + span("#00FF00", "Charlie") + "->charlie->Charlie</td><td align=center>0x06</td><td align=center>0x03</td><td align=center>0x09</td>", trace);
			// after Alpha leaves, Charlie (highest UCID) takes his UCID
			Assert.Contains(span("#FF0000", "Alpha") + " : hello &lt;all&gt;<BR>", trace);
			Assert.Contains(span("#00FF00", "Charlie") + " : bye<BR>", trace);
			Assert.Contains("\n : from the host<BR>", trace);

			// a recording cut before its end marker gives the same frames, then ends
			string cut = race();
			byte[] whole = File.ReadAllBytes(cut);
			// save ends with three bytes (a short and a byte), so dropping three removes exactly
			// the end marker.
			Array.Resize(ref whole, whole.Length - 3);
			File.WriteAllBytes(cut, whole);
			int frames = 0;
			using (Stream fp = File.OpenRead(cut))
			{
				Reader.readHeader(fp);
				// The cap of 100 stops the loop if null never comes; 15 is the number of frames
				// race writes: 6 splits, 5 laps, 3 chats and 1 leave.
				while (frames < 100 && Reader.getFrame(fp) != null)
				{
					frames++;
				}
			}
			Assert.Equal(15, frames);
		}

		[Fact]
		public void RunExportsResultsAndLapByLap()
		{
			string cfg = config("lang=english\nraceDir=" + dir);
			string mpr = race();
			int boxes;
			run(cfg, mpr, null, out boxes);

			string[] results = Directory.GetFiles(dir, "*_result.html");
			string page = File.ReadAllText(results[0]);
			Assert.Contains("Race results - Track BL1 - Laps 2", page);
			Assert.Contains("<th>Split 1</th><th>Split 2</th><th>Grid</th>", page);
			// Rows must come in the order Bravo, Alpha, Charlie; Charlie shows DNF with one lap
			// and empty total, split and grid cells.
			int bravo = page.IndexOf("<tr><td>1</td><td>" + span("#0000FF", "Bravo") + "</td><td>bravo</td><td>XRT</td><td>2</td>"
				+ "<td>2:11.00</td><td>1:05.00</td><td>0:20.00</td><td>0:39.00</td><td>2</td><td>MOUSE </td></tr>");
			int alpha = page.IndexOf("<tr><td>2</td><td>" + span("#FF0000", "Alpha") + "</td><td>alpha</td><td>XRT</td><td>2</td>"
				+ "<td>2:12.00</td><td>1:05.50</td><td>0:19.00</td><td>0:41.00</td><td>1</td><td>AUTOGEARS AUTOCLUTCH </td></tr>");
			int charlie = page.IndexOf("<tr><td>DNF</td><td>" + span("#00FF00", "Charlie") + "</td><td>charlie</td><td>FXO</td><td>1</td>"
				+ "<td></td><td>1:10.00</td><td></td><td></td><td></td><td></td></tr>");
			Assert.True(0 < bravo && bravo < alpha && alpha < charlie);
			Assert.Contains(span("#00FF00", "Charlie") + " : bye<br>", page);

			string lbl = File.ReadAllText(Directory.GetFiles(dir, "*_lbl.html")[0]);
			int lbravo = lbl.IndexOf("<td>bravo</td><td>1:05.00</td><td>1:06.00</td></tr>");
			int lalpha = lbl.IndexOf("<td>alpha</td><td>1:06.00</td><td>1:05.50</td></tr>");
			Assert.True(0 < lbravo && lbravo < lalpha && lalpha < lbl.IndexOf("<td>charlie</td><td>1:10.00</td></tr>"));

			// Running again adds a second pair of pages rather than overwriting them, since an
			// export name gets a number while the file exists.
			run(cfg, mpr, null, out boxes);
			Assert.Equal(2, Directory.GetFiles(dir, "*_result.html").Length);
			Assert.Equal(2, Directory.GetFiles(dir, "*_lbl.html").Length);
		}

		[Fact]
		public void RunWithoutFramesFallsBackAndStillExports()
		{
			// Zero laps prints as Practice; drivers(false) leaves out the bytes that start the
			// frames.
			mprFile mpr = new mprFile(0, new object[] { "Alpha", "alpha", "XRT", 0, 0, 0, 0 });
			mpr.drivers(false, new object[] { "Alpha", "alpha", 1, 1, 1, "XR GT TURBO" });
			string file = mpr.save(Path.Combine(dir, "bad.mpr"));
			string cwd = Directory.GetCurrentDirectory();
			// With raceDir empty, the pages are written relative to the working directory, so it
			// is pointed at the test directory and restored afterwards.
			Directory.SetCurrentDirectory(dir);
			try
			{
				// "Mpr non lisible", then "That's ALL!!"
				int boxes;
				run(config("lang=\nraceDir=\n"), file, null, out boxes);
				Assert.Equal(2, boxes);
			}
			finally
			{
				Directory.SetCurrentDirectory(cwd);
			}
			Assert.Contains("Laps Practice", File.ReadAllText(Directory.GetFiles(dir, "*_result.html")[0]));
			Assert.Single(Directory.GetFiles(dir, "*_lbl.html"));
		}

		[Fact]
		public void CodePageReadsFieldUpToNul()
		{
			byte[] pak = { (byte)'x', (byte)'^', (byte)'1', 0xE9, 0, (byte)'y', (byte)'A', (byte)'B' };
			// 0xE9 reads as é in code page 1252; the second field has no NUL within its two bytes,
			// so it is cut at its length.
			Assert.Equal("^1\u00e9", CodePage.GetString(pak, 1, 4));
			Assert.Equal("yA", CodePage.GetString(pak, 5, 2));
		}

		[Fact]
		public void ColourCodes()
		{
			// ^^ gives one ^ in html but stays ^^ when stripping; ^8 closes the open span without
			// opening a new one, and the unknown ^x is left as it is.
			Assert.Equal(span("#FF0000", "a&amp;b") + span("#0000FF", "c") + "d^^1" + span("#FFFFFF", "&lt;e&gt;"),
				exportstats.lfsColorToHtml("^1a&b^4c^8d^^^^1^7<e>"));
			Assert.Equal("ab^^1c^x", exportstats.lfsStripColor("^1a^9b^^1c^x"));
		}

		[Fact]
		public void RunLoadsWorldRecordsOnlyWithKey()
		{
			HttpListener server = new HttpListener();
			// A local listener answers two requests, returning two records only when action is wr
			// and idk is key, and a one-line error otherwise.
			int port = new Random().Next(20000, 60000);
			server.Prefixes.Add("http://127.0.0.1:" + port + "/");
			server.Start();
			Thread answer = new Thread(() =>
			{
				for(int i = 0 ; i < 2 ; i++)
				{
					HttpListenerContext ctx = server.GetContext();
					byte[] body = Encoding.ASCII.GetBytes(ctx.Request.QueryString["action"] == "wr" && ctx.Request.QueryString["idk"] == "key"
						? "1 000 XRT 20000 40000 60000 65000 0 Alpha\n2 010 FXO 21000 42000 0 64000 0 Bravo\n" : "error: key missing\n");
					ctx.Response.OutputStream.Write(body, 0, body.Length);
					ctx.Response.Close();
				}
			});
			answer.Start();
			string mpr = race();
			string url = "PubStatUrl=http://127.0.0.1:" + port + "/pubstat\nraceDir=" + dir + "\nPubStatIdk=";
			int boxes;
			Assert.Equal("Loading WR...Ok", run(config(url + "key"), mpr, null, out boxes));
			// With an empty key the request is still made, but the error line has fewer than nine
			// fields, so no record is read.
			Assert.Equal("Loading WR...Not Loaded", run(config(url), mpr, null, out boxes));
			answer.Join();
			server.Stop();
			// With the listener stopped the request fails, yet the race is still exported, giving
			// three result pages.
			Assert.Equal("Loading WR...Not Loaded", run(config(url + "key"), mpr, null, out boxes));
			Assert.Equal(3, Directory.GetFiles(dir, "*_result.html").Length);
		}
	}
}
