using CommunityToolkit.Mvvm.ComponentModel;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>The update page.</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    /// <summary>Set by <c>--update</c>: the window opens on this page.</summary>
    public static bool OpenOnUpdate { get; set; }

    readonly GameFolder _folder;
    readonly Func<bool> _gameRunning;
    readonly Action _close;

    public UpdateViewModel(GameFolder folder, Func<bool> gameRunning, Action close)
    {
        _folder = folder;
        _gameRunning = gameRunning;
        _close = close;
    }

    public bool HasNewer => false;

    public void Start() { }

    public IEnumerable<string> ReplayRebuild(IEnumerable<string> lines) => [];
}
