/*
 * Bit values of the game's player flags; each member is a distinct power of two, so one word can
 * carry several, such as 8 | 512 for AUTOGEARS and AUTOCLUTCH.
 */
using System;

namespace MPRStat
{
	//////////////////////////////////////////////////////////////////////////
	// The game's player flags
	//////////////////////////////////////////////////////////////////////////
	public enum PlayerFlags
	{
		SWAPSIDE = 1,
		RESERVED_2 = 2,
		RESERVED_4 = 4,
		AUTOGEARS = 8,
		SHIFTER = 16,
		RESERVED_32 = 32,
		HELP_B = 64,
		AXIS_CLUTCH = 128,
		INPITS = 256,
		AUTOCLUTCH = 512,
		MOUSE = 1024,
		KB_NO_HELP = 2048,
		KB_STABILISED = 4096,
		CUSTOM_VIEW = 8192
	}
}
