using System;
using inReach.Sync;

namespace Common.Devices.Sync;

public class Commands
{
	public static String GetPresetWriteString(int index, string recipients, string message)
	{
		var entry = "i," + (int)inReachSE.inReachSEMessageTypes.Preset + "," + index +",\""+recipients+"|"+CsvTools.EscapeField(message)+"\"\r\n";
		// The limit is counted in UTF-8 bytes with 6 bytes of headroom; recipients are dropped
		// from the end until the line fits or only one is left.
		while ((System.Text.Encoding.UTF8.GetByteCount(entry) + 6) > inReachSE.MAX_SCRIPT_LENGTH)
		{
			var shorter = RemoveLastContact(entry);
			if (shorter == entry)
			{
				break;
			}
			entry = shorter;
		}

		return entry;
	}

	private static string RemoveLastContact(string line)
	{
		// Drops the last recipient and its leading comma: i,3,0,"a,b|hi" becomes i,3,0,"a|hi".
		// The first pipe ends the recipients; a line with one recipient is returned as it is.
		int pipeIndex = line.IndexOf('|');
		int commaIndex = line.Substring(0, pipeIndex).LastIndexOf(',');
		if (commaIndex < line.IndexOf('"'))
		{
			return line;
		}

		line = line.Remove(commaIndex, pipeIndex - commaIndex);
		return line;
	}
}
