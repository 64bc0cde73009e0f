/*
 * Baud rates accepted by SetCmbBaud and SetCmbBaudAndLock; any other rate is dropped from the
 * list.
 */
using System.Collections.Generic;

namespace Com_ComTools
{
	internal class ComBasic
	{
		internal static List<string> BasicBaudList = new List<string>
		{
			"300",
			"600",
			"1200",
			"2400",
			"4800",
			"9600",
			"19200",
			"38400",
			"57600",
			"115200"
		};
	}
}
