using System.Text.RegularExpressions;

namespace ZalreTor.Services;

// The tool talks in numbers and internal step names. This turns those lines into
// the sentence a person actually reads — #183. Kept out of the view so it can
// be tested without one.
public static class SetupOutput
{
    internal static readonly Regex Ninja = new(@"^\[(\d+)/(\d+)\]");
    internal static readonly Regex Sectors = new(@"^(\d+)/(\d+) sectors$");
    public const string Recompiling = "Turning the game's code into C++";

    // The sentence to show for one output line, or null if it says nothing a
    // person needs. Anything it does not recognise is left out — it ends up on
    // the step's note, which reads fine.
    public static string? Friendly(string line)
    {
        // Trimmed first, since the patterns are anchored and the other checks compare the whole
        // line.
        line = line.Trim();
        if (line.StartsWith("[retry] ")) return "The build stopped. Trying again, more slowly";
        if (line.StartsWith("-- ")) return "Getting the build ready";
        var n = Ninja.Match(line);
        // A "[0/N]" line, before any part has finished, returns null.
        if (n.Success && n.Groups[1].Value != "0")
            return $"Building: part {n.Groups[1].Value} of {n.Groups[2].Value}";
        // cmake uses a dash or an arrow ("Turning the game's code into C++ -> 0%")
        // according to which build tool it found, and the percentage is no use to
        // anyone waiting. Keep the sentence; drop the rest.
        if (line.StartsWith("Checking which files changed:")) return line + " files";
        if (line.StartsWith(Recompiling)) return Recompiling;
        if (line.StartsWith("Microsoft's C++ build tools are missing")) return line;
        if (line == "the disc is already prepared") return "Your disc was already read";
        var s = Sectors.Match(line);
        // Integer percent, rounded down: "512/2048 sectors" gives 25%, and 2047 of 2048 still
        // shows 99%. A zero total is skipped so nothing divides by it.
        if (s.Success && long.TryParse(s.Groups[2].Value, out var total) && total > 0)
        {
            var now = long.Parse(s.Groups[1].Value);
            return $"Reading your disc: {100 * now / total}%";
        }
        return null;
    }

    // A setup failure becomes a short explanation, with the build's own output
    // only after a line that says what that output is — a developer's log is not
    // something to put on a screen first.
    public static string WithDetails(string error, IReadOnlyList<string> details)
        => details.Count == 0 ? error : error + "\n\nWhat the build said:\n" + string.Join("\n", details);
}
