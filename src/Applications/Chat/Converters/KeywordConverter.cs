/*
 * Splits search text on spaces and tabs into words. The words come back either hashed by the
 * ToSHA256 extension or as plain strings. Other whitespace, such as newlines, stays inside a word.
 */
namespace Applications.Chat.Converters;

using System.Collections.Generic;

using System;
using System.Linq;


using Common;

using DORLERIA;
using DORLERIA.Publications.Data;

using QUASADEX.Commands.Errors;

class KeywordConverter
{

    public static List<byte[]> ParseSearchText(string text)
	{
        List<byte[]> digests;
		// Null, empty or whitespace-only text gives an empty list, never null; for example, " \t "
		// yields zero digests.
		if (string.IsNullOrWhiteSpace(text))
		{
			digests = new List<byte[]>();
		}
        else
        {
            var words = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            digests = words.Select((string s) => s.ToSHA256()).ToList();
        }
        return digests;
	}

    /// <summary>
    /// Null becomes "", so the result is never null; "a  b\tc" gives three words, because empty
    /// pieces between repeated separators are dropped.
    /// </summary>
    public static List<string> ParseSearchTextS(string? text)
    {
        var s = text?? "";
        return s.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
