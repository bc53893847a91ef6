using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>
/// The setup page: a person with a disc image and no built game gets one. The disc is checked first, then the setup
/// script runs with it while the page shows its progress; once the game is built the shortcuts are made.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    readonly GameFolder _folder;
    readonly Action _built;

    /// <param name="built">Called once the game is built, so the play page shows it.</param>
    public SetupViewModel(GameFolder folder, Action built)
    {
        _folder = folder;
        _built = built;
    }

    public SetupProgress Progress { get; } = new();

    /// <summary>The disc image's path, typed or picked.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string _disc = "";

    /// <summary>Whether the shortcuts go on the desktop too.</summary>
    [ObservableProperty] private bool _desktopShortcuts = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private bool _running;

    /// <summary>Why the disc was refused or the setup failed; empty when neither.</summary>
    [ObservableProperty] private string _problem = "";
    [ObservableProperty] private string _outcome = "";

    public string FreeSpace => _folder.FreeSpaceGb is var gb and >= 0
        ? $"{gb:0.#} GB free on the game's drive"
        : "The free space on the game's drive can't be read.";

    bool CanStart => !Running && Disc.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanStart))]
    async Task Start()
    {
        (Problem, Outcome, Running) = ("", "", true);
        try
        {
            var disc = Disc.Trim();
            if (await _folder.CheckDiscAsync(disc) is { } reason)
            {
                Problem = reason;
                return;
            }
            int exitCode;
            IReadOnlyList<string> lastLines;
            try
            {
                (exitCode, lastLines) = await Progress.RunAsync(_folder.SetupStart(disc), _folder.LogsPath);
            }
            catch (Exception ex)
            {
                Problem = SetupOutput.WithDetails("The setup couldn't start: " + ex.Message, []);
                return;
            }
            if (exitCode != 0)
            {
                Problem = SetupOutput.WithDetails($"The setup stopped before the game was built (exit code {exitCode}).", lastLines);
                return;
            }
            var shortcuts = Progress.Steps[^1];
            shortcuts.State = "now";
            shortcuts.Note = _folder.CreateShortcuts(DesktopShortcuts) ?? (DesktopShortcuts ? "Made, on the desktop too" : "Made");
            Progress.Finish();
            Outcome = "The game is set up: start it from the play page.";
            OnPropertyChanged(nameof(FreeSpace));
            _built();
        }
        finally
        {
            Running = false;
        }
    }
}
