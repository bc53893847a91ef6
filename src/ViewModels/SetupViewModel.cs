using CommunityToolkit.Mvvm.ComponentModel;
using ZalreTor.Services;

namespace ZalreTor.ViewModels;

/// <summary>The setup page: builds the game from a disc image.</summary>
public sealed partial class SetupViewModel : ObservableObject
{
    readonly GameFolder _folder;
    readonly Action _built;

    public SetupViewModel(GameFolder folder, Action built)
    {
        _folder = folder;
        _built = built;
    }
}
