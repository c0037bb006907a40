/*
 * Shortens strings to a length limit.
 */
using System;
using System.Linq;

namespace FennoNo.RogerClient.Application.Shared.Helpers.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// String maximum length
        /// </summary>
        public static string Truncate(this string text, int maxLength)
        {
            // Takes at most maxLength characters, e.g. "abcdef" with 3 gives "abc"; a limit of
            // zero or less gives "".
            return string.Join(string.Empty, text.Take(maxLength));
        }
    }
}
