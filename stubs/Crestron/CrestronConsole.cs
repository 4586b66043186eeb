/*
 * Stand-in for the Crestron controller's console (Crestron.SimplSharp.CrestronConsole), which can't
 * be had off the controller. PrintLine writes to standard output; SendControlSystemCommand answers
 * "ver" with the text of the environment variable CRESTRON_VER_REPLY and fails when it is unset.
 */
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}

		public static bool SendControlSystemCommand(string command, ref string reply)
		{
			var ver = (command ?? string.Empty).Trim() == "ver" ? Environment.GetEnvironmentVariable("CRESTRON_VER_REPLY") : null;
			reply = ver ?? string.Empty;
			return ver != null;
		}
	}
}
