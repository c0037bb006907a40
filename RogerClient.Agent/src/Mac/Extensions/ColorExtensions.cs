/*
 * Formats a Color as uppercase #RRGGBB with no alpha: R255 G10 B200 gives "#FF0AC8".
 */
using System.Drawing;

namespace RogerClient.Agent.Mac.Extensions
{
    internal static class ColorExtensions
    {
        internal static string ToHex(this Color c)
        {
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
    }
}
