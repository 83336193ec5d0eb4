/*
 * Helpers that turn comma-separated setting strings into regex lists and test text against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ModBlame
{
    internal class Utils
    {
        /// <summary>
        /// A pattern may match anywhere in the text, so "MiscFixes" matches
        /// "MiscFixes.Patches.Foo". An empty list gives false.
        /// </summary>
        internal static bool MatchPattern(string text, List<Regex> patterns)
        {
            return patterns.Any(p => p.IsMatch(text));
        }

        /// <summary>
        /// " a, ,b " yields ["a", "b"], since blank pieces are dropped and the rest trimmed. null
        /// or "" yields an empty array.
        /// </summary>
        internal static string[] SplitText(string text, char separator = ',')
        {
            if (string.IsNullOrEmpty(text))
            {
                return [];
            }

            List<string> split = new List<string>();
            foreach (string word in text.Split(separator))
            {
                if (!string.IsNullOrWhiteSpace(word))
                {
                    split.Add(word.Trim());
                }
            }

            return split.ToArray();
        }
    }
}
