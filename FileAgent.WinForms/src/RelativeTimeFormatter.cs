/*
 * Turns a past timestamp into a short German relative-time phrase, bucketed into minutes, hours,
 * days, approximate months and years. An optional now makes the result reproducible.
 */
namespace FileAgent.WinForms;

internal static class RelativeTimeFormatter
{
    public static string Format(DateTime timestamp, DateTime? now = null)
    {
        // DateTime.MinValue stands for no timestamp and yields an empty string.
        if (timestamp == DateTime.MinValue)
        {
            return string.Empty;
        }

        var difference = (now ?? DateTime.Now) - timestamp;
        // A timestamp later than now gets the same phrase as one less than a minute old, instead
        // of a negative count.
        if (difference < TimeSpan.Zero)
        {
            return "gerade eben";
        }
        if (difference.TotalMinutes < 1)
        {
            return "gerade eben";
        }
        if (difference.TotalHours < 1)
        {
            var minutes = (int)difference.TotalMinutes;
            return minutes == 1 ? "vor 1 Minute" : $"vor {minutes} Minuten";
        }
        if (difference.TotalDays < 1)
        {
            var hours = (int)difference.TotalHours;
            return hours == 1 ? "vor 1 Stunde" : $"vor {hours} Stunden";
        }
        if (difference.TotalDays < 30)
        {
            var days = (int)difference.TotalDays;
            return days == 1 ? "gestern" : $"vor {days} Tagen";
        }
        if (difference.TotalDays < 365)
        {
            // Uses an average month length of 30.44 days. Max(1) is needed because 30 days divided
            // by 30.44 truncates to 0.
            var months = Math.Max(1, (int)(difference.TotalDays / 30.44));
            return months == 1 ? "vor 1 Monat" : $"vor {months} Monaten";
        }

        // For the same reason, 365 days divided by 365.25 truncates to 0 and is raised to 1 year.
        var years = Math.Max(1, (int)(difference.TotalDays / 365.25));
        return years == 1 ? "vor 1 Jahr" : $"vor {years} Jahren";
    }
}
