/*
 * Small string helpers: random codes from uppercase letters and digits, and joining two optional
 * parts.
 */
using System;
using System.Linq;

namespace FennoNo.RogerClient.Application.Shared
{
    public static class StringUtils
    {
        private const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        private static Random _random = new Random();

        public static string RandomString(int length)
        {
            // Each position is drawn on its own from the 36 characters, using one shared Random. A
            // length of 0 gives an empty string, and a negative length makes Enumerable.Repeat
            // throw.
            return new string(Enumerable.Repeat(chars, length).Select(s => s[_random.Next(s.Length)]).ToArray());
        }

        public static string Combine(string a, string b, string delimiter)
        {
            var isAEmpty = string.IsNullOrEmpty(a);
            var isBEmpty = string.IsNullOrEmpty(b);

            // The delimiter is used only when both parts are non-empty. For example, ("a", "b",
            // "-") gives "a-b", ("", "b", "-") gives "b", and (null, "", "-") gives null.
            if (isAEmpty && isBEmpty) return null;
            if (isAEmpty) return b;
            if (isBEmpty) return a;

            return a + delimiter + b;
        }
    }
}
