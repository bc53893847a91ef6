/*
 * Checks what the play command says as the game folder fills. First nothing is built. Then a shell
 * script sits at the game executable's path but the disc's files are missing. Then both are there,
 * and the script records where it ran and what it was given. Shortcuts are also checked: without
 * Windows Script Host they give null here, and the program's self-test prints why.
 */
using ZalreTor.Services;
using ZalreTor.ViewModels;

namespace ZalreTor.Tests;

public class PlayTests
{
    [Fact]
    public void PlayStartsTheBuiltGameAndOtherwiseSaysWhyNot()
    {
        using var scratch = new Scratch();
        var model = new MainViewModel(scratch.Folder, openUpdateTab: false);
        model.PlayCommand.Execute(null);
        Assert.Equal("The game isn't built yet.", model.PlayMessage);

        var started = Path.Combine(scratch.Data, "game", "started");
        // The script writes its working folder and first argument to a file, so the test can see
        // how the game was started.
        Scratch.Script(Path.Combine(scratch.Data, GameFolder.GameExeName), $"echo \"$PWD $1\" > '{started}'");
        model.PlayCommand.Execute(null);
        Assert.StartsWith("The game's files from your disc aren't here", model.PlayMessage);

        File.WriteAllText(scratch.Folder.ElfPath, "");
        model.Refresh();
        Assert.True(model.CanPlay);
        model.PlayCommand.Execute(null);
        Assert.Equal("The game has started.", model.PlayMessage);
        // The game runs inside the game folder, with the boot file's name as its only argument.
        Assert.Equal(Path.Combine(scratch.Data, "game") + " SLUS_207.87\n", Scratch.WaitForFile(started));
    }

    [Fact]
    public void ShortcutsSayWhyTheyCantBeMadeWithoutWindowsScriptHost()
    {
        using var scratch = new Scratch();
        Assert.Null(scratch.Folder.CreateShortcuts(false));
        Assert.StartsWith("Couldn't make the desktop shortcuts:", Scratch.Run("--selftest-shortcuts", scratch.Root));
    }
}
