using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace BrariTor;

/// <summary>Matches local text with every word typed by the user.</summary>
internal static class TokenSearch
{
    /// <summary>
    /// Each query word must appear inside some word of text, ignoring case: "jo sm" matches "John
    /// Smith". An empty or punctuation-only query matches everything.
    /// </summary>
    public static bool Matches(string query, string text)
    {
        var terms = Tokens(query);
        if (terms.Length == 0)
            return true;
        var values = Tokens(text);
        return terms.All(term => values.Any(value => value.Contains(
            term, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Splits on every non-letter, non-digit char and lowercases: "Dupont-Smith, 42" gives dupont,
    /// smith, 42.
    /// </summary>
    private static string[] Tokens(string text)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        foreach (var character in text)
        {
            if (char.IsLetterOrDigit(character))
                current.Append(char.ToLowerInvariant(character));
            else if (current.Length > 0)
            {
                result.Add(current.ToString());
                current.Clear();
            }
        }
        // Flushes the last word when text ends without a separator.
        if (current.Length > 0)
            result.Add(current.ToString());
        return result.ToArray();
    }
}
