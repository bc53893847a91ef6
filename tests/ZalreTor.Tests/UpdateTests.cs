/*
 * Tests the updater end to end against a release server run with Python. It covers checking,
 * downloading with its size and checksum checks, and putting the release's files in place under a
 * journal. It also covers the rebuild, and undoing the change when a step fails. On the window's
 * side it checks how a newer release is marked, the restart when the release carries this program,
 * and what the next start does with a journal left behind. Tests install an old copy with Install,
 * then serve a newer folder with Serve; disposing Serve's result stops the server and clears the
 * update address.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ZalreTor.Services;
using ZalreTor.ViewModels;

namespace ZalreTor.Tests;

public class UpdateTests
{
    /// <summary>
    /// The path of a builder script in the scratch copy's source/tools folder.
    /// </summary>
    static string Tools(Scratch scratch, string name) => Path.Combine(scratch.Data, "source", "tools", name);

    [Fact]
    public void SelfTestUpdateDownloadsAppliesAndRebuilds()
    {
        using var scratch = new Scratch();
        scratch.Install();
        using var server = Scratch.Serve(scratch.Release(), "v1.1.0");
        // The self-test runs a whole update in its own process and prints each step.
        var output = Scratch.Run("--selftest-update");
        Assert.Contains("latest 1.1.0 (", output);
        // Compared with the installed manifest, NEWS.txt is new, the setup script changed, old.txt
        // is gone, and the manifest itself changed. The journal then stands at rebuild, and the
        // rebuild finds the disc already prepared.
        Assert.Contains("downloaded and checked\n  added files/source/tools/NEWS.txt\n  changed files/source/tools/garvalia_setup.py\n" +
            "  removed files/source/tools/old.txt\n  changed files/release-manifest.txt\nin place (journal: rebuild); this program replaced: False\n" +
            "the disc is already prepared\n", output);
        Assert.EndsWith("rebuilt: the update is finished\n", output);
        Assert.True(File.Exists(Tools(scratch, "NEWS.txt")));
        Assert.False(File.Exists(Tools(scratch, "old.txt")));
        Assert.EndsWith("# the new version\n", File.ReadAllText(Tools(scratch, "garvalia_setup.py")));
        // A finished update leaves no journal.
        Assert.Null(Updater.LoadJournal(scratch.Folder));
    }

    [Fact]
    public void AFailedRebuildPutsTheOldFilesBackAndADamagedDownloadStopsTheUpdate()
    {
        using var scratch = new Scratch();
        scratch.Install();
        var before = File.ReadAllText(Tools(scratch, "garvalia_setup.py"));
        // This release's setup script writes thousands of warning lines to stderr and exits with
        // 1, so the rebuild fails after the files are in place.
        using (Scratch.Serve(scratch.Release(failingSetup: true), "v1.1.0"))
            Assert.EndsWith("the rebuild failed: undone (this program put back: False)\n", Scratch.Run("--selftest-update"));
        // Undoing restores the changed script, brings back the removed file and takes the added
        // one away.
        Assert.Equal(before, File.ReadAllText(Tools(scratch, "garvalia_setup.py")));
        Assert.True(File.Exists(Tools(scratch, "old.txt")));
        Assert.False(File.Exists(Tools(scratch, "NEWS.txt")));

        // The same release folder is served under a newer tag with a wrong checksum. The download
        // is refused before any file is touched.
        using (Scratch.Serve(Path.Combine(scratch.Root, "release"), "v1.2.0", "--wrong-digest"))
            Assert.EndsWith("stopped (damaged): The download was damaged: it doesn't match the release's checksum.\n", Scratch.Run("--selftest-update"));
        Assert.Equal(before, File.ReadAllText(Tools(scratch, "garvalia_setup.py")));
    }

    [AvaloniaFact]
    public async Task TheWindowMarksANewerReleaseAtStartAndUpdatesFromTheButton()
    {
        using var scratch = new Scratch();
        scratch.Install();
        UpdateViewModel update;
        using (Scratch.Serve(scratch.Release(), "v1.1.0"))
        {
            // Building the main model starts a check in the background, so the test polls up to
            // 100 × 50 ms = 5 seconds for HasNewer.
            update = new MainViewModel(scratch.Folder, openUpdateTab: false).Update;
            for (var i = 0; i < 100 && !update.HasNewer; i++) await Task.Delay(50);
            // The version parsed from the tag is shown beside the tag itself.
            Assert.Equal(("Version 1.1.0 (v1.1.0)", "New things."), (update.LatestText, update.Release!.Notes));
            await update.UpdateCommand.ExecuteAsync(null);
            Assert.Equal(("", "Updated to 1.1.0."), (update.Failure, update.Outcome));
            Assert.True(update.Rebuild.Finished);
            Assert.True(File.Exists(Tools(scratch, "NEWS.txt")));
        }
        // Once the server is stopped, a fresh check reports in Status that it can't be reached.
        await update.CheckCommand.ExecuteAsync(null);
        Assert.StartsWith("The release server can't be reached: ", update.Status);
    }

    [AvaloniaFact]
    public async Task AnUpdateOfThisProgramRestartsItAndTheNextStartCarriesOnOrSaysHowTheUpdateEnded()
    {
        using var scratch = new Scratch();
        scratch.Install();
        // A release that carries this program itself: the update restarts it, and the new copy carries on. A file
        // unpacked here is no executable, so the restart goes through the desktop's opener.
        var release = scratch.Release();
        // A file named like this program in the release makes the update replace the program and
        // restart it.
        File.WriteAllText(Path.Combine(release, Updater.ProgramName), "the new settings program");
        // Both programs put on PATH by OnPath append to the same file, which the test reads to see
        // what was opened.
        var restarted = scratch.OnPath("xdg-open");
        var closed = false;
        using (Scratch.Serve(release, "v1.1.0"))
        {
            // The last delegate runs when the update closes this program; here it only records
            // that.
            var update = new UpdateViewModel(scratch.Folder, () => false, () => closed = true);
            await update.CheckCommand.ExecuteAsync(null);
            await update.UpdateCommand.ExecuteAsync(null);
        }
        Assert.True(closed);
        // The restart opens the replaced program at the scratch root.
        Assert.Equal(Path.Combine(scratch.Root, Updater.ProgramName) + "\n", Scratch.WaitForFile(restarted));
        // The journal is left at rebuild, for the next start to carry on.
        Assert.Equal("rebuild", Updater.LoadJournal(scratch.Folder)!.State);
        var resumed = new UpdateViewModel(scratch.Folder, () => false, () => { });
        // Start reads the journal and finishes the rebuild in the background; the test polls up to
        // 200 × 50 ms = 10 seconds.
        resumed.Start();
        for (var i = 0; i < 200 && resumed.Outcome == ""; i++) await Task.Delay(50);
        Assert.Equal("Updated to 1.1.0.", resumed.Outcome);
        Assert.Null(Updater.LoadJournal(scratch.Folder));

        // A journal still at applying means the update was cut short, so Start undoes its entries:
        // here it deletes the added NEWS.txt.
        Updater.SaveJournal(scratch.Folder, new UpdateJournal
        {
            To = "1.2.0", State = "applying",
            Entries = [new UpdateEntry { Path = "files/source/tools/NEWS.txt", Kind = "added" }],
        });
        var interrupted = new UpdateViewModel(scratch.Folder, () => false, () => { });
        interrupted.Start();
        Assert.Equal("The update to 1.2.0 stopped (other): It was cut short while its files were being put in place, so the old files are back.", interrupted.Failure);
        Assert.False(File.Exists(Tools(scratch, "NEWS.txt")));

        // A journal that is already undone only reports its stored reason, then is removed.
        Updater.SaveJournal(scratch.Folder, new UpdateJournal { To = "1.3.0", State = "undone", FailKind = "rebuild", FailReason = "It didn't build." });
        var reported = new UpdateViewModel(scratch.Folder, () => false, () => { });
        reported.Start();
        Assert.Equal("It didn't build.", reported.Failure);
        Assert.Null(Updater.LoadJournal(scratch.Folder));
    }

    [Fact]
    public async Task ADownloadOfTheWrongSizeAndABundleMissingAFileAreRefused()
    {
        using var scratch = new Scratch();
        scratch.Install();
        var zip = Updater.ZipPath(scratch.Folder);
        using (Scratch.Serve(scratch.Release(), "v1.1.0"))
        {
            var latest = (await Updater.CheckAsync())!;
            // Asking for one byte more than the server sends leaves the download short. It is
            // refused as damaged, with both sizes in the message, and the partial file is deleted.
            var refused = await Assert.ThrowsAsync<UpdateException>(() => Updater.DownloadAsync(latest with { ZipSize = latest.ZipSize + 1 }, zip, (_, _) => { }));
            Assert.Equal(("damaged", $"The download is incomplete ({latest.ZipSize:N0} of {latest.ZipSize + 1:N0} bytes)."), (refused.Kind, refused.Message));
            Assert.False(File.Exists(zip));
        }

        // The bundle's manifest names a file that has no entry in the zip.
        using (var bundle = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            using var manifest = new StreamWriter(bundle.CreateEntry("GARVALIA Recompiled/files/release-manifest.txt").Open());
            manifest.Write("0000 3 files/source/tools/missing.txt\n");
        }
        var release = new Release(new Version(1, 1, 0), "v1.1.0", "", "", "", 0, null);
        // The missing file is caught before anything is written: no journal is left and old.txt is
        // still there.
        var missing = Assert.Throws<UpdateException>(() => Updater.Apply(scratch.Folder, zip, release, _ => { }));
        Assert.Equal(("damaged", "The download is missing some of its files."), (missing.Kind, missing.Message));
        Assert.Null(Updater.LoadJournal(scratch.Folder));
        Assert.True(File.Exists(Tools(scratch, "old.txt")));
    }

    [Fact]
    public void SelfTestProgressReplaysASavedRunLogToTheEnd()
    {
        using var scratch = new Scratch();
        var log = Path.Combine(scratch.Root, "setup.log");
        // Only the lines the progress handler takes print a state. The header, the unrelated line
        // and the exit line print nothing, and the end of the replay prints the finished state.
        File.WriteAllLines(log, ["===== 2026-01-01 10:00:00, version 1.0.0 =====", "the disc is already prepared", "unrelated",
            "Turning the game's code into C++", "-- Configuring done", "[1/2] a", "[2/2] b", "===== exit code 0 ====="]);
        // The build parts map to 65% and 95%, since part 1 of 2 and part 2 of 2 fall at half and
        // the whole of the 35% to 95% span.
        Assert.Equal("● ○ ○ ○ ○  15%  Your disc was already read\n✓ ● ○ ○ ○  15%  Turning the game's code into C++\n" +
            "✓ ✓ ● ○ ○  30%  Getting the build ready\n✓ ✓ ✓ ● ○  65%  Building: part 1 of 2\n✓ ✓ ✓ ● ○  95%  Building: part 2 of 2\n" +
            "✓ ✓ ✓ ✓ ✓  100%  Building: part 2 of 2\n", Scratch.Run("--selftest-progress", log));
    }
}
