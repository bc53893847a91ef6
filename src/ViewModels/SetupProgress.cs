using System.Diagnostics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>
/// A setup's progress as a person reads it: the steps, one bar, the sentence for the latest line and the time line.
/// Which step is running, and how far, is read from the setup script's own lines alone, so the setup page, the update's
/// rebuild and a replayed run log all show the same changes.
/// </summary>
public sealed partial class SetupProgress : ObservableObject
{
    const int Disc = 0, Recompile = 1, Prepare = 2, Build = 3;

    public IReadOnlyList<SetupStep> Steps { get; } =
    [
        new("Read your disc", 0.15, ""),
        new("Turn the game's code into C++", 0.15, ""),
        new("Get the build ready", 0.05, ""),
        new("Build the game", 0.6, ""),
        new("Make the shortcuts", 0.05, ""),
    ];

    /// <summary>How much of the bar is full, from 0 to 1.</summary>
    [ObservableProperty] private double _value;
    [ObservableProperty] private string _sentence = "";
    [ObservableProperty] private string _timeLine = "";
    [ObservableProperty] private bool _finished;

    int _step = -1;
    double _fraction;
    readonly Stopwatch _clock = new();
    TimeSpan _buildStarted;

    /// <summary>Takes one line of the script's output. True when anything the page shows changed.</summary>
    public bool Handle(string line)
    {
        var before = Describe();
        var text = line.Trim();
        Match match;
        // The run log's own lines: a run's header starts the page afresh, and a run that ended well finishes it.
        if (text == ExitLine(0)) Finish();
        else if (text.StartsWith("===== ") && !text.StartsWith("===== exit code")) Reset();
        else if ((match = SetupOutput.Sectors.Match(text)).Success) MoveTo(Disc, Ratio(match));
        else if (text == "the disc is already prepared") MoveTo(Disc, 1);
        else if (text.StartsWith(SetupOutput.Recompiling) || text.StartsWith("Checking which files changed:")) MoveTo(Recompile, 0);
        else if (text.StartsWith("-- ")) MoveTo(Prepare, 0);
        else if ((match = SetupOutput.Ninja.Match(text)).Success) MoveTo(Build, Ratio(match));
        if (SetupOutput.Friendly(line) is { } sentence) Sentence = sentence;
        return Describe() != before;
    }

    /// <summary>What the page shows, in one printable line: a mark for each step, the bar and the sentence.</summary>
    public string Describe() =>
        string.Join(" ", Steps.Select(s => s.Mark)) + $"  {Value * 100:0}%  {Sentence}".TrimEnd();

    /// <summary>Every step done and the bar full: the game is built.</summary>
    public void Finish()
    {
        foreach (var step in Steps) step.State = "done";
        Value = 1;
        Finished = true;
    }

    /// <summary>Runs the setup script, writing each of its lines to the run log and taking it as it comes. Returns its
    /// exit code and its last lines, which explain a failure.</summary>
    public async Task<(int ExitCode, IReadOnlyList<string> LastLines)> RunAsync(ProcessStartInfo start, string logsPath)
    {
        Reset();
        Directory.CreateDirectory(logsPath);
        using var log = GameFolder.OpenRunLog(Path.Combine(logsPath, "setup.log"));
        var last = new Queue<string>();
        _clock.Restart();
        var timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick());
        Tick();
        try
        {
            using var process = Process.Start(start)!;
            // Both streams are read at once, so neither can fill up and stall the script. Their lines come back on
            // this thread, one at a time.
            async Task Pump(StreamReader reader)
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    log.WriteLine(line);
                    last.Enqueue(line);
                    if (last.Count > 12) last.Dequeue();
                    Handle(line);
                }
            }
            await Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError));
            await process.WaitForExitAsync();
            log.WriteLine(ExitLine(process.ExitCode));
            return (process.ExitCode, last.ToList());
        }
        finally
        {
            timer.Stop();
            Tick();
            _clock.Stop();
        }
    }

    /// <summary>The line the run log ends each run with.</summary>
    static string ExitLine(int code) => $"===== exit code {code} =====";

    void Reset()
    {
        foreach (var step in Steps) (step.State, step.Note) = ("next", "");
        (_step, _fraction, Value, Sentence, Finished) = (-1, 0, 0, "", false);
    }

    void Tick() => TimeLine = SetupTime.Line(_clock.Elapsed, _step == Build, _step == Build ? _fraction : 0, _clock.Elapsed - _buildStarted);

    static double Ratio(Match match) =>
        double.TryParse(match.Groups[2].Value, out var total) && total > 0 ? Math.Min(1, double.Parse(match.Groups[1].Value) / total) : 0;

    /// <summary>
    /// Marks the steps before <paramref name="step"/> done and it the one running. A line of an earlier step than the
    /// one running changes nothing, so the bar never goes back.
    /// </summary>
    void MoveTo(int step, double fraction)
    {
        if (step < _step) return;
        if (step > _step && step == Build) _buildStarted = _clock.Elapsed;
        for (var i = 0; i < step; i++) Steps[i].State = "done";
        Steps[step].State = "now";
        (_step, _fraction) = (step, fraction);
        Value = Steps.Take(step).Sum(s => s.Weight) + Steps[step].Weight * fraction;
    }
}
