/*
 * Extension helpers that treat null and empty strings or arrays alike, and turn any object into
 * invariant-culture text.
 */
using System;
using System.Globalization;

namespace Quasavia.Telvino.AgentLib
{
    public static class Extenders
    {
        public static bool NotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool NotEmpty<T>(this T[] values)
        {
            // A null array counts as empty, so callers need no separate null check.
            return values != null && values.Length > 0;
        }

        /// <summary>
        /// The value as invariant text; null gives an empty string.
        /// </summary>
        public static string AsString(this object value)
        {
            // The ?? covers a conversion that yields null, so callers always get a string.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
