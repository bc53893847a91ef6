namespace ZalreTor.Services;

public static class SetupTime
{
    // An estimate from how far the bar is, then a guess until there has ever been
    // a reason to guess. Mixing the two reads as a countdown — what #183 warns of.
    public static string Line(TimeSpan elapsed, bool building, double buildProgress, TimeSpan buildElapsed)
    {
        if (building && buildProgress >= 0.25 && buildElapsed.TotalSeconds >= 30)
        {
            // Scales elapsed build time by the share still to do: 120 s at 25% gives 360 s, six
            // minutes.
            var left = buildElapsed.TotalSeconds * (1 - buildProgress) / buildProgress;
            // Never below one minute.
            var mins = Math.Max(1, (int)Math.Round(left / 60));
            return $"About {mins} minute{(mins == 1 ? "" : "s")} left";
        }
        var minutes = (int)elapsed.TotalMinutes;
        return minutes >= 1 ? $"{minutes} min so far" : "Under a minute so far";
    }
}
