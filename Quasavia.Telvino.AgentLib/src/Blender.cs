/*
 * Provides string extension methods that split text on a delimiter and return numbered tokens
 * (1-based), the text before or after a token, or jagged arrays of lines and words. Most methods
 * locate delimiters with VB Strings.InStr in CompareMethod.Text mode, so letter delimiters match
 * regardless of case. InStr returns a 1-based position or 0 when nothing is found, and subtracting
 * 1 turns that into a 0-based index or -1. TokenCount instead searches ordinally, which makes it
 * case-sensitive, and TokenLast and TokenBeforeLast combine it with the case-insensitive methods.
 */
using System;

using System.Linq;
using System.Text;
using System.Globalization;  // CultureInfo
using Microsoft.VisualBasic;

namespace Quasavia.Telvino.AgentLib
{
    public static class Blender
    {
        /// <summary>
        /// For example, "a{b}c" becomes "b}c" after the first "{", and its first "}"-delimited
        /// token is "b".
        /// </summary>
        public static string TokenBetween(this string target, string leftDelimiter = "{", string rightDelimiter = "}")
        {
            return string.IsNullOrEmpty(target) ? string.Empty : TokenAfterFirst(target, leftDelimiter).Token(1, rightDelimiter);
        }
        /// <summary>
        /// Counts delimiters and adds one, so "a b c" gives 3 and "a  b" gives 3 because it
        /// includes the empty token. An empty target gives 0 and an empty delimiter gives 1.
        /// </summary>
        public static int TokenCount(this string target, string tokenDelimiter = " ")
        {
            int numTokens = 0;

            if (string.IsNullOrEmpty(target))
                return 0;

            if (string.IsNullOrEmpty(tokenDelimiter))
                return 1;

            int ld = tokenDelimiter.Length;

            int offset = 0;
            while (true)
            {
                int x = target.IndexOf(tokenDelimiter, offset, StringComparison.Ordinal);
                if (x == -1)
                    break;
                offset = x + ld;
                numTokens++;
            }
            return numTokens + 1;
        }
        /// <summary>
        /// Returns everything after token tokenNumber, or null when there are not that many
        /// delimiters. For example, "a b c d" with 2 gives "c d". A tokenNumber below 1 or an empty
        /// delimiter returns target unchanged.
        /// </summary>
        public static string TokenAfter(this string target, int tokenNumber = 1, string tokenDelimiter = " ")
        {
            int n = tokenDelimiter.Length;
            if (tokenNumber < 1 || n < 1)
                return target;

            if (tokenNumber == 1)
            {
                int x = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1;
                if (x > 1)
                    return target.Substring(x + n);
                else if (x == -1)
                    return null;
                else
                    return target.Substring(x + n);
            }

            while (--tokenNumber > 0)
            {
                var x = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1; // Ignore case while searching

                if (x == -1)
                    return null;
                
                target = target.Substring(x + n);
            }

            int last = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1;
            
            return last < 0 ? null : target.Substring(last + n);
        }

        /// <summary>
        /// Returns the first tokenNumber-1 tokens joined by the delimiter, so "a b c d" with 3
        /// gives "a b". If tokenNumber exceeds the token count, the whole text comes back. Below 2
        /// the result is empty.
        /// </summary>
        public static string TokenBefore(this string target, long tokenNumber = 1, string tokenDelimiter = " ")
        {
            int n = tokenDelimiter.Length;
            if (tokenNumber < 2 || n < 1)
                return string.Empty;

            if (tokenNumber == 2)
                return Token(target, 1, tokenDelimiter);

            var sb = new StringBuilder();

            while (true)
            {
                int x = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1; // Ignore case while searching

                if (x == -1 || tokenNumber == 1)
                    break;

                if (sb.Length == 0)
                    sb.Append(target.Substring(0, x));
                else
                {
                    sb.Append(tokenDelimiter);
                    sb.Append(target.Substring(0, x));
                }
                target = target.Substring(x + n);
                tokenNumber--;
            }
            // Reached when the delimiters ran out before tokenNumber fell to 1, so the remaining
            // tail is the last token and is appended whole.
            if (tokenNumber > 1 && target.Length > 0)
            {
                sb.Append(tokenDelimiter);
                sb.Append(target);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Returns the tokenNumber-th token, so "a b c" with 2 gives "b". It returns empty when the
        /// token is past the end or the input is empty. With no delimiter at all, token 1 is the
        /// whole string.
        /// </summary>
        public static string Token(this string target, int tokenNumber = 1, string tokenDelimiter = " ")
        {
            int n = tokenDelimiter.Length;
            if (tokenNumber < 1 || n < 1 || string.IsNullOrEmpty(target))
                return string.Empty;
            var offset = -1;
            if (tokenNumber == 1)
            {
                int pos = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1;
                if (pos > 0)
                    return target.Substring(0, pos);
                else if (pos == 0)
                    return string.Empty;
                return target;
            }
            while (--tokenNumber > 0)
            {
                var x = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1; // Ignore case while searching

                if (x == -1)
                    return string.Empty;
                
                target = target.Substring(x + n);
            }
            
            offset = Strings.InStr(target, tokenDelimiter, CompareMethod.Text) - 1; // Ignore case while searching
                
            return offset < 0 ? target : target.Substring(0, offset);
        }

        public static string TokenLast(this string target, string tokenDelimiter = " ")
        {
            // For example, "a b c" has 3 tokens, so token 3 gives "c", and TokenBeforeLast gives
            // "a b".
            return target.Token(target.TokenCount(tokenDelimiter), tokenDelimiter);
        }
        public static string TokenBeforeLast(this string target, string tokenDelimiter = " ")
        {
            return target.TokenBefore(target.TokenCount(tokenDelimiter), tokenDelimiter);
        }
        public static string TokenAfterFirst(this string target, string tokenDelimiter = " ")
        {
            return target.TokenAfter(1, tokenDelimiter);
        }
        /// <summary>
        /// Splits into lines and then each line into words. Returns null, not an empty array, when
        /// the target is empty.
        /// </summary>
        public static string[][] SliceAndDice(this string target, string sliceDelimiter = "\r\n", string diceDelimiter = " ", bool removeEmptySlices = true, bool removeEmptyDices = false)
        {
            string[][] rc = null;
            if (target.NotEmpty())
            {
                string[] list = target.Split(new string[] { sliceDelimiter }, removeEmptySlices ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
                rc = new string[list.Length][];
                for (int i = 0; i < list.Length; i++)
                {
                    rc[i] = list[i].Split(new string[] { diceDelimiter }, removeEmptyDices ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
                }
            }
            return rc;
        }
        public static string[] Tokens(this string target, string tokenDelimiter = " ", bool removeEmpty = true)
        {
            return target.NotEmpty() ? target.Split(new string[] { tokenDelimiter }, removeEmpty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None) : null;
        }
        /// <summary>
        /// Reduces a UNC path to its server and share: "\\server\share\dir" has 5
        /// backslash-delimited tokens, and the empty ones are dropped to give "\\server\share".
        /// "\\server" has only 3, so it returns null. Text that is not UNC is returned unchanged.
        /// </summary>
        public static string ToUNC(this string target)
        {
            string uncShare = null;
            if (target.NotEmpty())
            {
                if (target.StartsWith(@"\\"))
                {
                    // if input formatted as UNC
                    if (target.TokenCount(@"\") > 3)
                    {
                        var parts = target.Tokens(@"\");
                        uncShare = string.Format(@"\\{0}\{1}", parts[0], parts[1]);
                    }
                }
                else
                {
                    uncShare = target;
                }
            }
            return uncShare;
        }
    }
}
