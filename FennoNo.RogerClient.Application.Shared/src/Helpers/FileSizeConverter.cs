/*
 * Converts byte counts to binary units by dividing by powers of 1024 in double arithmetic.
 */
namespace FennoNo.RogerClient.Application.Shared.Helpers;

public static class FileSizeConverter
{
    /// <summary>
    /// Each constant is 1024 times the previous one; for example 1536 bytes give 1.5 from
    /// ToKbBytes, and 3145728 bytes give 3.0 from ToMbBytes.
    /// </summary>
    private const double BytesInKiB = 1024.0;
    private const double BytesInMiB = 1024.0 * 1024.0;
    private const double BytesInGiB = 1024.0 * 1024.0 * 1024.0;
    private const double BytesInTiB = 1024.0 * 1024.0 * 1024.0 * 1024.0;

    public static double ToKbBytes(long bytes)
    {
        return bytes / BytesInKiB;
    }

    public static double ToMbBytes(long bytes)
    {
        return bytes / BytesInMiB;
    }

    public static double ToGbBytes(long bytes)
    {
        return bytes / BytesInGiB;
    }

    public static double ToTeBytes(long bytes)
    {
        return bytes / BytesInTiB;
    }
}
