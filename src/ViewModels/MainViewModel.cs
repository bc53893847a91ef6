using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>
/// The window: which page is shown, the play page's facts about the game folder, and the menu's commands. The other
/// pages have view models of their own.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The pages' names, as the nav, <see cref="ShowPage"/> and <c>--shot</c> know them.</summary>
    public static readonly string[] Pages = ["play", "settings", "setup", "update"];

    public MainViewModel(GameFolder folder, bool openUpdateTab)
    {
        Folder = folder;
        Settings = new SettingsViewModel(folder.SettingsPath);
        Setup = new SetupViewModel(folder, Refresh);
        // Files can't be replaced under a running game, and once Updater.Restart has started the new copy of this
        // program, this one closes.
        Update = new UpdateViewModel(folder, GameFolder.IsGameRunning,
            () => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        Update.Start();
        // An update that this start carries on with, or whose end it reports, is shown first.
        _page = openUpdateTab || UpdateViewModel.OpenOnUpdate || Update.Busy || Update.Failure.Length > 0 ? "update"
            : folder.NeedsSetup ? "setup" : "play";
    }

    public GameFolder Folder { get; }
    public SettingsViewModel Settings { get; }
    public SetupViewModel Setup { get; }
    public UpdateViewModel Update { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlay), nameof(IsSettings), nameof(IsSetup), nameof(IsUpdate))]
    private string _page;

    public bool IsPlay => Page == "play";
    public bool IsSettings => Page == "settings";
    public bool IsSetup => Page == "setup";
    public bool IsUpdate => Page == "update";

    /// <summary>Shows the named page; a name the window doesn't have leaves the page as it is.</summary>
    [RelayCommand]
    public void ShowPage(string page)
    {
        if (Pages.Contains(page)) Page = page;
    }

    // What the folder holds, read again whenever the play page may have changed (after a setup, say).
    public bool HasGame => Folder.HasGame;
    public string GameExe => Folder.GameExe ?? "not built yet";
    public bool HasSave => Folder.HasSave;
    public bool HasContentPack => Folder.HasContentPack;
    public bool HasCommentaryPack => Folder.HasCommentaryPack;
    public bool NeedsSetup => Folder.NeedsSetup;
    public bool CanPlay => !Folder.NeedsSetup;

    /// <summary>Why the game didn't start, or that it did.</summary>
    [ObservableProperty] private string _playMessage = "";

    [RelayCommand]
    void Play()
    {
        PlayMessage = Folder.Play(out Process? game) ?? "The game has started.";
        game?.Dispose();
    }

    /// <summary>Announces the folder's facts anew, so the play page shows what a setup or an update has just built.</summary>
    public void Refresh()
    {
        foreach (var name in new[] { nameof(HasGame), nameof(GameExe), nameof(HasSave), nameof(HasContentPack),
                     nameof(HasCommentaryPack), nameof(NeedsSetup), nameof(CanPlay) })
            OnPropertyChanged(name);
    }

    [RelayCommand] void OpenGameFolder() => GameFolder.Open(Folder.Data);
    [RelayCommand] void OpenSaves() => GameFolder.Open(Folder.SavesPath);
    [RelayCommand] void OpenLogs() => GameFolder.Open(Folder.LogsPath);
    [RelayCommand] void OpenSettingsFile() => GameFolder.OpenText(Folder.SettingsPath);
    [RelayCommand] void OpenUpdateLog() => GameFolder.OpenText(Updater.LogPath(Folder));
}
