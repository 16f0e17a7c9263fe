using System;
using System.Text;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// Text of the game's fixed-size fields, in its default Western code page
	//////////////////////////////////////////////////////////////////////////
	class CodePage
	{
		static Encoding		western = Encoding.GetEncoding(1252);

		// The bytes of the field up to the first NUL
		public static string GetString(byte[] pak, int first, int len)
		{
			int end = Array.IndexOf(pak, (byte)0, first, len);
			if (end < 0)
			{
				end = first + len;
			}
			return western.GetString(pak, first, end - first);
		}
	}
}
