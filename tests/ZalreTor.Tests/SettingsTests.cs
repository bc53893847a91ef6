/*
 * Tests the game's settings from both sides. One side is the view model: its choices and
 * summaries, and a save on each changed value. The other is GameSettings itself: a forgiving load
 * and a save that keeps the file's own lines and comments. Each test gets its own scratch root.
 * Tests read the file back with GameSettings.Load or through the program's self-test output to see
 * what was actually written.
 */
using ZalreTor.Services;
using ZalreTor.ViewModels;

namespace ZalreTor.Tests;

public class SettingsTests
{
    [Fact]
    public void SelfTestWritesEveryChangeAtOnceAndKeepsTheComments()
    {
        using var scratch = new Scratch();
        // The self-test lists the first screen's choices, then changes values and prints the saved
        // file, so the output holds both the choices and the written lines with their comments.
        var output = Scratch.Run("--selftest");
        Assert.Contains("refresh choices in fullscreen: Automatic | Smoothest | The screen's own | 165 Hz | 60 Hz", output);
        Assert.Contains("resolution choices: The screen's own | 2560 × 1440 | 1920 × 1080 | 1280 × 720", output);
        Assert.Contains("status: Saved to " + scratch.Folder.SettingsPath, output);
        Assert.Contains("refresh_rate = 60          # fullscreen only", output);
        Assert.Contains("scale = 4                # how much sharper", output);
        Assert.Contains("volume = 55              # 0-100", output);
        // This key has no comment of its own, so its line ends straight after the value.
        Assert.Contains("vibration_3 = false\n", output);
        Assert.Contains("unlock_all = true        # every wrestler", output);

        // With the root variable cleared, the self-test refuses and only says which variable to
        // set.
        Environment.SetEnvironmentVariable("GARVALIA_LAUNCHER_ROOT", null);
        Assert.StartsWith("--selftest changes and saves settings: set GARVALIA_LAUNCHER_ROOT", Scratch.Run("--selftest"));
    }

    [Fact]
    public void TheChoicesFollowTheChosenScreenAndTheSummariesFollowTheValues()
    {
        using var scratch = new Scratch();
        var settings = new SettingsViewModel(scratch.Folder.SettingsPath);
        // The headless run offers two screens, numbered from 1.
        Assert.Equal([1, 2], settings.Screens.Select(s => s.Number));
        settings.Screen = settings.Screens[1];
        // The second screen lists its own rates, 144, 120 and 60 Hz, after the three fixed
        // choices, unlike the 165 and 60 Hz of the first screen in the self-test.
        Assert.Equal(["Automatic", "Smoothest", "The screen's own", "144 Hz", "120 Hz", "60 Hz"], settings.RefreshChoices.Select(c => c.Label));
        settings.Refresh = settings.RefreshChoices.Single(c => c.Value == 120);
        settings.Resolution = settings.ResolutionChoices.Single(c => c.Label == "1600 × 900");
        Assert.Equal("Fullscreen on screen 2 at 1600 × 900, refresh rate: 120 Hz", settings.SummaryWindow);
        // Mode 0 is a window, whose summary leaves out the screen, size and rate chosen above.
        settings.ModeIndex = 0;
        Assert.Equal("A window, maximised", settings.SummaryWindow);
        settings.KeyboardIndex = 2;
        Assert.Equal("Up to 4 players, the keyboard as player 2", settings.SummaryPlayers);

        var saved = GameSettings.Load(scratch.Folder.SettingsPath);
        // The file holds mode "window" and every other value as chosen, so each setter saved its
        // own change.
        Assert.Equal((2, 120, 1600, 900, "window", 2), (saved.Screen, saved.RefreshRate, saved.FullscreenWidth, saved.FullscreenHeight, saved.Mode, saved.Keyboard));
    }

    [Fact]
    public void AValueLeftAsItWasIsNotWrittenAndAFailedSaveSaysWhy()
    {
        using var scratch = new Scratch();
        var settings = new SettingsViewModel(scratch.Folder.SettingsPath);
        // The volume is already 100 with no file, and index -1 selects nothing, so neither counts
        // as a change: no file is written and the status stays empty.
        settings.Volume = 100;
        settings.ScaleIndex = -1;
        Assert.False(File.Exists(scratch.Folder.SettingsPath));
        Assert.Equal("", settings.Status);

        // The folder doesn't exist, so the save fails and the reason lands in Status rather than
        // being thrown.
        var nowhere = new SettingsViewModel(Path.Combine(scratch.Root, "missing", "settings.toml"));
        nowhere.Reverb = false;
        Assert.StartsWith("Couldn't save the settings: ", nowhere.Status);
    }

    [Fact]
    public void LoadKeepsTheDefaultForAValueOutOfRangeOrOfTheWrongKindAndTheLastOfTwoLinesWins()
    {
        using var scratch = new Scratch();
        var path = scratch.Folder.SettingsPath;
        // Section names and keys are matched regardless of case and of spaces inside the brackets,
        // and a trailing comment is dropped from the value. The volume before any section doesn't
        // count. Shape appears twice in display.
        File.WriteAllText(path, "volume = 5\n[ Display ]\nMode = \"Window\" # \"fullscreen\"\nscreen = two\nvsync = yes\n" +
            "refresh_rate = -1\nshape = \"4:3\"\nshape = \"stretch\"\n[graphics]\nscale = 3\nsharpening = 101\nfilter = \"smooth\"\n" +
            "[sound]\nvolume = 40\n[controls]\nkeyboard = 4\nvibration_2 = FALSE\n");
        var s = GameSettings.Load(path);
        // "Window" is read as "window". "two" and "yes" are the wrong kind, so screen keeps 1 and
        // vsync keeps its default. -1 is out of range, so the rate stays automatic. The later
        // shape line wins.
        Assert.Equal(("window", 1, true, GameSettings.RefreshAutomatic, "stretch"), (s.Mode, s.Screen, s.Vsync, s.RefreshRate, s.Shape));
        // Scale 3 isn't accepted, so 16 stays; sharpening 101 is over the range, so 75 stays; the
        // volume comes from the sound section, 40, not from the stray 5 above it.
        Assert.Equal((16, 75, "smooth", 40, 4), (s.Scale, s.Sharpening, s.Filter, s.Volume, s.Keyboard));
        // FALSE in capitals still reads as false for the second controller; the others keep true.
        Assert.Equal([true, false, true, true], s.Vibration);
        // A file that doesn't exist gives every default, fullscreen mode among them.
        Assert.Equal("fullscreen", GameSettings.Load(Path.Combine(scratch.Root, "none.toml")).Mode);
    }

    [Fact]
    public void SaveReplacesValuesInPlaceAndAddsAMissingKeyOrSection()
    {
        using var scratch = new Scratch();
        var path = scratch.Folder.SettingsPath;
        // The file has CRLF line ends, a quoted value holding a #, padding before comments, a
        // comment closing the display section, and no updates section at all.
        File.WriteAllText(path, "# mine\r\n[display]\r\nmode = \"window\"   # where\r\nfavourite = \"a # b\"\r\n# the end of display\r\n\r\n[sound]\r\nvolume = 100 # loud\r\n");
        var s = GameSettings.Load(path);
        s.Volume = 7;
        s.RefreshRate = GameSettings.RefreshSmoothest;
        s.Save(path);
        // The expected lines carry no \r, so every saved line ends in \n alone.
        var lines = File.ReadAllText(path).Split('\n');
        // Untouched lines keep their text. The first key the display section lacks, screen, goes
        // straight after its last key line.
        Assert.Equal(["# mine", "[display]", "mode = \"window\"   # where", "favourite = \"a # b\"", "screen = 1"], lines[..5]);
        Assert.Contains("refresh_rate = \"smoothest\"", lines);
        // The added keys all come before the section's closing comment, shape being the last of
        // them.
        Assert.Equal("# the end of display", lines[Array.IndexOf(lines, "shape = \"widescreen\"") + 1]);
        // The comment keeps its column. The value shrinks from 100 to 7, two characters shorter,
        // so the single space before # grows to three.
        Assert.Contains("volume = 7   # loud", lines);
        // A section missing from the file is added at the end after a blank line, with its default
        // key.
        Assert.Equal(["", "[updates]", "check_on_open = true", ""], lines[^4..]);
        Assert.Equal(7, GameSettings.Load(path).Volume);
    }
}
