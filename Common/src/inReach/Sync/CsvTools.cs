/*
 * Builds CSV text. EscapeField doubles quotes, CommaJoin quotes every field, and CsvEncodeString
 * quotes a field only when it holds a comma, quote or line break.
 */
using System;
using System.Linq;

namespace inReach.Sync;

public class CsvTools
{
	private static readonly char[] NEEDS_QUOTE = { ',', '\"', '\r', '\n' };
	public static String CommaJoin(params Object[] args)
	{
		return String.Join(",",
			args
				.Select(s => "\"" + EscapeField(s) + "\"").ToArray()
		);
	}
	public static String EscapeField(Object field)
	{
		if (field != null)
		{
			return field.ToString().Replace("\"", "\"\"");
		}
		else
		{
			return "";
		}
	}
	public static string CsvEncodeString(Object toEncode)
	{
		if (toEncode != null)
		{
			return QuoteField(EscapeField(toEncode.ToString()));
		}
		else
		{
			return String.Empty;
		}
	}
	/// <summary>
	/// Whitespace-only input gives an empty field. A value such as a"b arrives escaped as a""b and
	/// is then quoted.
	/// </summary>
	private static String QuoteField(String toQuote)
	{
		if (String.IsNullOrWhiteSpace(toQuote))
		{
			return String.Empty;
		}
		else if (toQuote.IndexOfAny(NEEDS_QUOTE) > -1)
		{
			return "\"" + toQuote + "\"";
		}
		else
		{
			return toQuote;
		}
	}
}
