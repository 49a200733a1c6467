using System;
using inReach.Sync;

namespace Common.Devices.Sync;

public class Commands
{
	public static String GetPresetWriteString(int index, string recipients, string message)
	{
		var entry = "i," + 3 + "," + index +",\""+recipients+"|"+CsvTools.EscapeField(message)+"\"\r\n";
		// The limit is counted in UTF-8 bytes with 6 bytes of headroom; recipients are dropped
		// from the end until the line fits.
		while ((System.Text.Encoding.UTF8.GetByteCount(entry) + 6) > inReachSE.MAX_SCRIPT_LENGTH)
		{
			entry = RemoveLastContact(entry);
		}

		return entry;
	}

	private static string RemoveLastContact(string line)
	{
		// Drops the last recipient and its leading comma: i,3,0,"a,b|hi" becomes i,3,0,"a|hi".
		int backPipe = line.LastIndexOf('|');
		int forComma = line.Substring(0, backPipe).LastIndexOf(',');

		line = line.Remove(forComma, backPipe - forComma);
		return line;
	}
}
