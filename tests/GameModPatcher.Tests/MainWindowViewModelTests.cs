/*
 * Tests drive MainWindowViewModel through a whole run. Each test uses PatchFolder to build a
 * temporary game folder and a patchdata.bin, extracts the file with PatchDataExtractor and passes
 * the result to InitializeAsync. It then checks the PatcherState it reaches and what is left on
 * disk. The metadata always expects the hash of ExeContent, so a test that writes any other
 * executable text makes the hash check fail on purpose.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GameModPatcher.Services;
using GameModPatcher.ViewModels;
using Xunit;

namespace GameModPatcher.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// The SHA-256 of this text goes into the metadata as the expected executable hash, so
    /// WriteGame with this same text gives a matching Game.exe.
    /// </summary>
    private const string ExeContent = "game executable v1";

    /// <summary>
    /// The keys are used twice, as the metadata's file list and as the ZIP entry names, so the two
    /// always agree.
    /// </summary>
    private static readonly Dictionary<string, string> PatchFiles = new()
    {
        ["Data/patched.pak"] = "patched data",
        ["Data/Sub/extra.txt"] = "extra"
    };

    /// <summary>
    /// Tests read State right after this await, so the state they check is the one InitializeAsync
    /// has reached by the time it completes.
    /// </summary>
    private static async Task<MainWindowViewModel> StartAsync(string patchDataPath)
    {
        var viewModel = new MainWindowViewModel();
        await viewModel.InitializeAsync(new PatchDataExtractor().ExtractPatchData(patchDataPath));
        return viewModel;
    }

    /// <summary>
    /// PatchFolder.Metadata clears Data but keeps Data/Saves, so old.pak is a file that clearing
    /// must remove and slot1.sav is one that it must keep.
    /// </summary>
    private static void WriteGame(PatchFolder folder, string exeContent)
    {
        folder.Write("Game/Game.exe", exeContent);
        folder.Write("Game/Data/old.pak", "old data");
        folder.Write("Game/Data/Saves/slot1.sav", "save");
    }

    [Fact]
    public async Task WholeRunPatchesTheGameFolder()
    {
        using var folder = new PatchFolder();
        WriteGame(folder, ExeContent);
        var patchData = folder.WritePatchData(folder.Metadata(PatchFolder.Sha256(ExeContent), [.. PatchFiles.Keys]), PatchFiles);

        var viewModel = await StartAsync(patchData);

        Assert.Equal(PatcherState.Success, viewModel.State);
        Assert.Equal("Test Game", viewModel.GameName);
        // old.pak being gone shows that Data was cleared, and the save surviving shows that the
        // Data/Saves exception held.
        Assert.False(File.Exists(Path.Combine(folder.GameFolder, "Data/old.pak")));
        Assert.Equal("save", File.ReadAllText(Path.Combine(folder.GameFolder, "Data/Saves/slot1.sav")));
        Assert.Equal("patched data", File.ReadAllText(Path.Combine(folder.GameFolder, "Data/patched.pak")));
        Assert.Equal("extra", File.ReadAllText(Path.Combine(folder.GameFolder, "Data/Sub/extra.txt")));
        // Game.exe lies outside the cleared Data folder and must remain.
        Assert.True(File.Exists(Path.Combine(folder.GameFolder, "Game.exe")));
    }

    [Fact]
    public async Task HashMismatchWaitsForContinue()
    {
        using var folder = new PatchFolder();
        // This executable text hashes differently from ExeContent, so the expected hash in the
        // metadata no longer matches.
        WriteGame(folder, "another game version");
        var patchData = folder.WritePatchData(folder.Metadata(PatchFolder.Sha256(ExeContent), [.. PatchFiles.Keys]), PatchFiles);

        var viewModel = await StartAsync(patchData);

        Assert.Equal(PatcherState.HashWarning, viewModel.State);
        // At the warning nothing has been touched yet, so the old data is still there.
        Assert.True(File.Exists(Path.Combine(folder.GameFolder, "Data/old.pak")));

        // The user accepts the mismatch and the patch then runs to the end.
        await viewModel.ContinuePatchAsync();

        Assert.Equal(PatcherState.Success, viewModel.State);
        Assert.True(File.Exists(Path.Combine(folder.GameFolder, "Data/patched.pak")));
    }

    [Fact]
    public async Task MissingDataFileShowsNoPatchData()
    {
        using var folder = new PatchFolder();

        // Only Root exists, so this path names a file that was never written.
        var viewModel = await StartAsync(Path.Combine(folder.Root, "patchdata.bin"));

        Assert.Equal(PatcherState.NoPatchData, viewModel.State);
    }

    [Fact]
    public async Task GameNotFoundAsksForTheFolderUntilItHoldsTheExecutable()
    {
        using var folder = new PatchFolder();
        WriteGame(folder, ExeContent);
        var metadata = folder.Metadata(PatchFolder.Sha256(ExeContent), [.. PatchFiles.Keys]);
        // Points the lookup at a folder that doesn't exist, so the view model has to ask the user
        // where the game is.
        metadata.CustomGamePath = Path.Combine(folder.Root, "NotInstalledHere");
        var viewModel = await StartAsync(folder.WritePatchData(metadata, PatchFiles));

        Assert.Equal(PatcherState.GameLocation, viewModel.State);

        // Data holds no Game.exe, and TargetExeRelativePath is "Game.exe", so the folder is
        // rejected and the state stays GameLocation.
        await viewModel.SelectGameFolderAsync(Path.Combine(folder.GameFolder, "Data"));
        Assert.Equal(PatcherState.GameLocation, viewModel.State);

        // This folder holds a Game.exe whose hash matches, so the patch runs through to Success.
        await viewModel.SelectGameFolderAsync(folder.GameFolder);
        Assert.Equal(PatcherState.Success, viewModel.State);
        Assert.True(File.Exists(Path.Combine(folder.GameFolder, "Data/patched.pak")));
    }

    [Fact]
    public async Task CorruptZipShowsFailedAndLeavesTheGame()
    {
        using var folder = new PatchFolder();
        WriteGame(folder, ExeContent);
        var metadata = folder.Metadata(PatchFolder.Sha256(ExeContent), "Data/patched.pak");
        // Uses the raw-JSON overload so the payload can be four bytes that do not form a valid ZIP
        // archive.
        var patchData = folder.WritePatchData(System.Text.Json.JsonSerializer.Serialize(metadata), [1, 2, 3, 4]);

        var viewModel = await StartAsync(patchData);

        Assert.Equal(PatcherState.Failed, viewModel.State);
        // The test expects the failure to leave Data uncleared.
        Assert.True(File.Exists(Path.Combine(folder.GameFolder, "Data/old.pak")));
    }
}
