/*
 * Formats a byte count using units that step by 1024.
 */
namespace LanriNia.Common;

internal static class TextHelper
{
    public static string BytesToFriendlyString(long byteCount)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        if (byteCount == 0)
            return "0 " + suffix[0];

        long bytes = Math.Abs(byteCount);
        // For example, 1536 gives a base-1024 log of about 1.06, so place is 1 and the value
        // rounds to 1.5, giving "1.5 KB"; the sign is reapplied afterwards.
        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
        return $"{Math.Sign(byteCount) * num} {suffix[place]}";
    }
}
