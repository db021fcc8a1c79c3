using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace App
{
    internal static class DataUtilities
    {
        // False when the value holds a character that would break a query-style request.
        internal static bool IsSafeQueryValue(string value)
        {
            return !value.Any(c => c == '&' || c == '=' || char.IsWhiteSpace(c));
        }

        // The user-name rule: a letter, then letters, digits or underscores.
        internal static bool MatchesPattern(string name)
        {
            return Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]*$");
        }

        // Parses a "k=v&k=v" reply.
        internal static Dictionary<string, string> ParseQueryBytes(byte[] bytes)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in 我的模块.字节集.到文本(bytes).Split('&'))
            {
                int i = pair.IndexOf('=');
                if (i > 0)
                {
                    result[pair.Substring(0, i)] = pair.Substring(i + 1);
                }
            }
            return result;
        }
    }
}
