using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>
/// The update page: finds a newer release, downloads it, puts it in place and rebuilds the game, and takes the update
/// back when the rebuild fails. The journal Updater keeps carries an update across a restart of this program, so a
/// start reads it first: to carry on with the rebuild, to undo an update that was cut short, or to say how one ended.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    /// <summary>Set by <c>--update</c>: the window opens on this page.</summary>
    public static bool OpenOnUpdate { get; set; }

    // The journal's state once an update has been undone and this program restarted to say so.
    const string Undone = "undone";

    readonly GameFolder _folder;
    readonly Func<bool> _gameRunning;
    readonly Action _close;

    /// <param name="gameRunning">Whether the game is running: its files can't be replaced under it.</param>
    /// <param name="close">Closes this program, once <see cref="Updater.Restart"/> has started the new copy.</param>
    public UpdateViewModel(GameFolder folder, Func<bool> gameRunning, Action close)
    {
        _folder = folder;
        _gameRunning = gameRunning;
        _close = close;
    }

    public string CurrentText => Updater.CurrentText;
    public bool CanUpdate => Updater.CanUpdate(_folder);
    public SetupProgress Rebuild { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNewer), nameof(LatestText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateCommand))]
    private Release? _release;

    /// <summary>A release newer than this program: the nav marks it.</summary>
    public bool HasNewer => Release is { } release && release.Version > Updater.Current;
    public string LatestText => Release is { } release ? $"Version {release.Version.ToString(3)} ({release.Tag})" : "";

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _failure = "";
    [ObservableProperty] private string _outcome = "";
    /// <summary>The bar through the download (bytes) and the unpacking (files); the rebuild shows its own steps.</summary>
    [ObservableProperty] private double _bar;
    [ObservableProperty] private string _barText = "";
    [ObservableProperty] private bool _rebuilding;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateCommand), nameof(CheckCommand))]
    private bool _busy;

    /// <summary>What the program does with updates when it starts.</summary>
    public void Start()
    {
        Updater.CleanUp(_folder);
        var journal = Updater.LoadJournal(_folder);
        if (journal is { State: Undone })
        {
            Failure = Stopped(journal.To, journal.FailKind, journal.FailReason);
            Updater.DeleteJournal(_folder);
        }
        else if (journal is { State: "rebuild" })
        {
            Release = new Release(Version.Parse(journal.To), journal.Tag, journal.Notes, journal.PageUrl, "", 0, null);
            _ = Guard(() => RebuildAsync(journal));
        }
        else if (journal != null)
        {
            // Cut short while the files were being put in place: the old ones go back.
            Updater.Log(_folder, $"the update to {journal.To} was cut short while its files were put in place");
            EndUndone(journal, "other", "It was cut short while its files were being put in place, so the old files are back.");
        }
        else if (GameSettings.Load(_folder.SettingsPath).CheckUpdates && CanUpdate)
            _ = CheckAsync();
    }

    /// <summary>Feeds a rebuild's lines through the same handler the rebuild uses, and gives each change the page
    /// would show as a printable line.</summary>
    public IEnumerable<string> ReplayRebuild(IEnumerable<string> lines)
    {
        foreach (var line in lines)
            if (Rebuild.Handle(line))
                yield return Rebuild.Describe();
    }

    [RelayCommand]
    void OpenPage() => GameFolder.Open(Release?.PageUrl is { Length: > 0 } page ? page : Updater.ReleasesUrl);

    bool CanCheck => !Busy;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    async Task CheckAsync()
    {
        Status = "Looking for a new version…";
        try
        {
            Release = await Updater.CheckAsync();
            Status = Release is null ? "No version has been released yet."
                : HasNewer ? "A new version is out." : "This is the newest version.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Status = "The release server can't be reached: " + ex.Message;
        }
    }

    bool CanStartUpdate => HasNewer && !Busy && CanUpdate;

    [RelayCommand(CanExecute = nameof(CanStartUpdate))]
    Task Update() => Guard(async () =>
    {
        if (_gameRunning())
        {
            Failure = "Close the game first: its files can't be replaced while it runs.";
            return;
        }
        var release = Release!;
        var zip = Updater.ZipPath(_folder);
        // Progress arrives on this thread while downloading, and from the worker below while unpacking.
        await Updater.DownloadAsync(release, zip, (done, total) =>
        {
            Bar = total > 0 ? (double)done / total : 0;
            BarText = $"Downloading: {done / 1e6:0.0} of {total / 1e6:0.0} MB";
        });
        var replaced = await Task.Run(() => Updater.Apply(_folder, zip, release, fraction => Dispatcher.UIThread.Post(() =>
        {
            Bar = fraction;
            BarText = $"Putting the new files in place: {fraction * 100:0}%";
        })));
        if (replaced)
        {
            // The new copy of this program carries on with the rebuild, from the journal.
            Updater.Restart(_folder);
            _close();
            return;
        }
        await RebuildAsync(Updater.LoadJournal(_folder)!);
    });

    /// <summary>Runs an update's step, with the page busy meanwhile; a failure of the update is shown by its kind.</summary>
    async Task Guard(Func<Task> work)
    {
        (Busy, Failure, Outcome) = (true, "", "");
        try { await work(); }
        catch (UpdateException ex) { Failure = $"The update stopped ({ex.Kind}): {ex.Message}"; }
        finally { Busy = false; }
    }

    /// <summary>Rebuilds the game after its new files are in place: the setup script without a disc. Success finishes
    /// the update; anything else takes it back.</summary>
    async Task RebuildAsync(UpdateJournal journal)
    {
        Rebuilding = true;
        int exitCode;
        IReadOnlyList<string> lastLines;
        try
        {
            (exitCode, lastLines) = await Rebuild.RunAsync(_folder.SetupStart(), _folder.LogsPath);
        }
        catch (Exception ex)
        {
            (exitCode, lastLines) = (-1, [ex.Message]);
        }
        if (exitCode == 0)
        {
            Updater.Finish(_folder);
            Updater.Log(_folder, $"update to {journal.To} finished");
            Rebuild.Steps[^1].Note = _folder.CreateShortcuts(false) ?? "Made";
            Rebuild.Finish();
            (Outcome, Status, Release) = ($"Updated to {journal.To}.", "", null);
            return;
        }
        EndUndone(journal, "rebuild", SetupOutput.WithDetails(
            $"The game couldn't be rebuilt (exit code {exitCode}), so the update to {journal.To} was undone and the old files are back.", lastLines));
    }

    /// <summary>Takes an update back. When that puts back this program itself, the old copy is started and told how
    /// the update ended through the journal.</summary>
    void EndUndone(UpdateJournal journal, string kind, string reason)
    {
        var program = Updater.RollBack(_folder, journal);
        Updater.DeleteJournal(_folder);
        if (program)
        {
            journal.Entries.Clear();
            (journal.State, journal.FailKind, journal.FailReason) = (Undone, kind, reason);
            Updater.SaveJournal(_folder, journal);
            Updater.Restart(_folder);
            _close();
            return;
        }
        Failure = Stopped(journal.To, kind, reason);
    }

    /// <summary>How an undone update ended, in words: a failed rebuild's reason already says it all.</summary>
    static string Stopped(string to, string kind, string reason) =>
        kind == "rebuild" ? reason : $"The update to {to} stopped ({kind}): {reason}";
}
