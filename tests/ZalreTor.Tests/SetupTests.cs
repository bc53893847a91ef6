/*
 * Tests the setup on several fronts. One test takes a disc image made with genisoimage all the way
 * to a playable game. Others cover refusals, and failures that show the build's last lines. The
 * rest cover the helpers that turn the tools' output lines into steps, a progress bar, sentences
 * and a time line. Tests that run the setup first call AddTools, so the builder's scripts sit
 * where the game folder looks for them.
 */
using Avalonia.Headless.XUnit;
using ZalreTor.Services;
using ZalreTor.ViewModels;

namespace ZalreTor.Tests;

public class SetupTests
{
    /// <summary>
    /// The first four bytes are the ELF header's magic, followed by 300 zero bytes; the damaged
    /// disc below holds plain text instead.
    /// </summary>
    static readonly byte[] Program = [0x7f, (byte)'E', (byte)'L', (byte)'F', .. new byte[300]];

    [AvaloniaFact]
    public async Task ADiscImageTakesTheSetupThroughEveryStepAndThePlayPageShowsTheGame()
    {
        using var scratch = new Scratch();
        scratch.AddTools();
        var main = new MainViewModel(scratch.Folder, openUpdateTab: false);
        // No game is built yet, so the main model asks for setup.
        Assert.True(main.NeedsSetup);
        var setup = main.Setup;
        setup.Disc = scratch.MakeDisc("game", Program);
        // Desktop shortcuts are off, yet the last step still carries a note about the game's
        // shortcut in this folder.
        setup.DesktopShortcuts = false;
        await setup.StartCommand.ExecuteAsync(null);

        Assert.Equal(("", "The game is set up: start it from the play page."), (setup.Problem, setup.Outcome));
        Assert.All(setup.Progress.Steps, step => Assert.True(step.IsDone));
        Assert.Equal((1.0, true), (setup.Progress.Value, setup.Progress.Finished));
        // After finishing, the sentence keeps the last build line it saw.
        Assert.Equal("Building: part 5 of 5", setup.Progress.Sentence);
        Assert.StartsWith("Couldn't make the game's shortcut in this folder", setup.Progress.Steps[^1].Note);
        Assert.Equal(Program, File.ReadAllBytes(scratch.Folder.ElfPath));
        // The log holds the build's own lines with the finishing line straight after them.
        Assert.Contains("[5/5] Building CXX object part_5.cpp.obj\nthe game is built: ", File.ReadAllText(Path.Combine(scratch.Folder.LogsPath, "setup.log")));
        Assert.True(main.CanPlay);
    }

    [AvaloniaFact]
    public async Task AFileThatIsNotTheDiscIsRefusedAndAFailedSetupShowsItsLastLines()
    {
        using var scratch = new Scratch();
        scratch.AddTools();
        var setup = new SetupViewModel(scratch.Folder, () => throw new InvalidOperationException("not built"));
        // A Python script has no ISO 9660 volume. It is refused before any step starts, so every
        // step is still marked next.
        setup.Disc = Path.Combine(scratch.Root, "files", "source", "tools", "prepare_disc.py");
        await setup.StartCommand.ExecuteAsync(null);
        Assert.Equal("This file isn't a disc image (it has no ISO 9660 volume).", setup.Problem);
        Assert.All(setup.Progress.Steps, step => Assert.True(step.IsNext));

        // This is a real ISO image, but its boot file lacks the program header. The tools read all
        // 175 sectors and then fail.
        setup.Disc = scratch.MakeDisc("damaged", "not a program"u8.ToArray());
        await setup.StartCommand.ExecuteAsync(null);
        Assert.StartsWith("The setup stopped before the game was built (exit code 1).\n\nWhat the build said:\n", setup.Problem);
        Assert.EndsWith("175/175 sectors\nSLUS_207.87 on this disc isn't a PS2 program; the image may be damaged.", setup.Problem);
        Assert.Equal("", setup.Outcome);
        // A failed setup leaves no game in the folder.
        Assert.False(scratch.Folder.HasGame);
    }

    [Fact]
    public void TheLineHandlerMovesThroughTheStepsAndNeverBack()
    {
        var progress = new SetupProgress();
        // 512 of 2048 sectors is 25% of reading, and reading spans 0 to 15% of the bar, so the bar
        // shows 3.75, rounded to 4%.
        Assert.True(progress.Handle("512/2048 sectors"));
        Assert.Equal("● ○ ○ ○ ○  4%  Reading your disc: 25%", progress.Describe());
        // A line that isn't progress returns false and changes nothing.
        Assert.False(progress.Handle("something the tool says"));
        // Entering the second step ticks the first and puts the bar at 15%; the percentage written
        // in the line is dropped.
        Assert.True(progress.Handle("Turning the game's code into C++ -> 40%"));
        Assert.Equal("✓ ● ○ ○ ○  15%  Turning the game's code into C++", progress.Describe());
        // A sectors line belongs to an earlier step, so the bar stays where it was and never moves
        // back.
        progress.Handle("2048/2048 sectors");
        Assert.StartsWith("✓ ● ○ ○ ○  15%", progress.Describe());
        progress.Handle("-- Configuring done");
        // The [0/8] line starts the build step at 35% but has no sentence of its own, so the
        // configuring sentence stays.
        Assert.True(progress.Handle("[0/8] Re-checking globbed directories"));
        Assert.Equal("✓ ✓ ✓ ● ○  35%  Getting the build ready", progress.Describe());
        // The build step spans 35% to 95%, so part 4 of 8 gives 35 + 60 × 4/8 = 65%.
        progress.Handle("[4/8] Building CXX object part_4.cpp.obj");
        Assert.Equal("✓ ✓ ✓ ● ○  65%  Building: part 4 of 8", progress.Describe());
        // Finish ticks every step and fills the bar but keeps the last sentence.
        progress.Finish();
        Assert.Equal("✓ ✓ ✓ ✓ ✓  100%  Building: part 4 of 8", progress.Describe());

        var rebuild = new SetupProgress();
        // A disc prepared earlier puts the bar at 15% while the first step is still current.
        rebuild.Handle("the disc is already prepared");
        Assert.Equal("● ○ ○ ○ ○  15%  Your disc was already read", rebuild.Describe());
    }

    [Fact]
    public void FriendlyGivesTheSentenceAPersonReads()
    {
        // The line is trimmed and its trailing percentage dropped.
        Assert.Equal("Turning the game's code into C++", SetupOutput.Friendly("  Turning the game's code into C++ - 55%"));
        // 2047 of 2048 is 99.95%, shown as 99%, not rounded up to 100%.
        Assert.Equal("Reading your disc: 99%", SetupOutput.Friendly("2047/2048 sectors"));
        // A total of zero sectors gives no sentence.
        Assert.Null(SetupOutput.Friendly("0/0 sectors"));
        // Build lines numbered 0 give no sentence; from 1 on they name the part and the total.
        Assert.Null(SetupOutput.Friendly("[0/12] Re-running CMake"));
        Assert.Equal("Building: part 3 of 12", SetupOutput.Friendly("[3/12] Building CXX object"));
        Assert.Equal("The build stopped. Trying again, more slowly", SetupOutput.Friendly("[retry] ninja -j1"));
        // A bare count gets the word "files" added.
        Assert.Equal("Checking which files changed: 7 files", SetupOutput.Friendly("Checking which files changed: 7"));
        Assert.Null(SetupOutput.Friendly("anything else"));
    }

    [Fact]
    public void TheTimeLineEstimatesOnlyOnceTheBuildIsWellUnderWay()
    {
        // Before the build is under way only the elapsed time shows; below a minute it reads as
        // under a minute.
        Assert.Equal("Under a minute so far", SetupTime.Line(TimeSpan.FromSeconds(50), false, 0, TimeSpan.Zero));
        // At 20% of the build no estimate is given yet, and 3.5 minutes show as 3.
        Assert.Equal("3 min so far", SetupTime.Line(TimeSpan.FromMinutes(3.5), true, 0.2, TimeSpan.FromMinutes(2)));
        // 2 minutes of build for 25% means 8 minutes in all, so 6 are left.
        Assert.Equal("About 6 minutes left", SetupTime.Line(TimeSpan.FromMinutes(5), true, 0.25, TimeSpan.FromSeconds(120)));
        // 30 seconds for 99% leaves well under a second, yet the line still says about 1 minute.
        Assert.Equal("About 1 minute left", SetupTime.Line(TimeSpan.FromMinutes(5), true, 0.99, TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void WithDetailsPutsTheBuildsOwnLinesAfterTheExplanation()
    {
        // With no build lines the explanation stands alone, without the heading.
        Assert.Equal("It failed.", SetupOutput.WithDetails("It failed.", []));
        Assert.Equal("It failed.\n\nWhat the build said:\na\nb", SetupOutput.WithDetails("It failed.", ["a", "b"]));
    }
}
