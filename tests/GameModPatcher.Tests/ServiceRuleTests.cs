/*
 * Tests single service rules directly. GameLocatorService must find a Steam game through
 * libraryfolders.vdf under a redirected HOME, and return null when the target executable is
 * missing. PatchDataExtractor must find where the JSON ends despite braces and escaped quotes
 * inside strings, and must reject data that has no end marker. PatchApplierService must keep
 * exception folders and ignore paths that climb out of the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GameModPatcher.Models;
using GameModPatcher.Models.Enums;
using GameModPatcher.Services;
using Xunit;

namespace GameModPatcher.Tests;

public class ServiceRuleTests
{
    [Fact]
    public void SteamSearchFindsTheGameInAnotherLibrary()
    {
        using var folder = new PatchFolder();
        // The quotes in the library name force escaping in the VDF file, so the test also checks
        // that the locator reads escaped paths back correctly.
        var library = Path.Combine(folder.Root, "Library \"D\"");
        // Lists two libraries, the default one under home and the quoted one. Backslashes are
        // doubled and quotes are escaped as VDF strings require, so Windows paths survive.
        folder.Write("home/.steam/steam/steamapps/libraryfolders.vdf",
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + Path.Combine(folder.Root, "home/.steam/steam").Replace("\\", "\\\\")
            + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\n\t}\n}\n");
        // Only the second library has the manifest, and its installdir "Test Game" names the
        // folder under steamapps/common.
        folder.Write("Library \"D\"/steamapps/appmanifest_4242.acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"4242\"\n\t\"installdir\"\t\t\"Test Game\"\n}\n");
        folder.Write("Library \"D\"/steamapps/common/Test Game/Bin/Game.exe", "exe");
        var metadata = new PatchMetadata { GameType = GameSourceType.Steam, SteamAppId = 4242, TargetExeRelativePath = "Bin/Game.exe" };

        var home = Environment.GetEnvironmentVariable("HOME");
        // The locator looks under HOME/.steam/steam. The environment is shared by the whole
        // process, so the finally block restores HOME.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(folder.Root, "home"));
        try
        {
            Assert.Equal(Path.Combine(library, "steamapps", "common", "Test Game"), new GameLocatorService().FindGameFolder(metadata));

            // The manifest still matches but this executable doesn't exist, so a folder counts
            // only when the target executable is present.
            metadata.TargetExeRelativePath = "Bin/Other.exe";
            Assert.Null(new GameLocatorService().FindGameFolder(metadata));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void ExtractorFindsTheJsonEndPastBracesAndEscapedQuotesInStrings()
    {
        using var folder = new PatchFolder();
        var zip = PatchFolder.Zip(new Dictionary<string, string> { ["a.txt"] = "a" });
        // The GameName value holds "}", an escaped quote and "{", so counting braces without
        // tracking strings would end the JSON too early.
        var json = "{\"GameName\":\"Odd } \\\" { name\",\"Exceptions\":[\"x\"]}";

        var (metadata, zipData) = new PatchDataExtractor().ExtractPatchData(folder.WritePatchData(json, zip));

        Assert.Equal("Odd } \" { name", metadata!.GameName);
        Assert.Equal(["x"], metadata.Exceptions);
        // The bytes come back identical, so the four separator bytes and the end marker were cut
        // off exactly.
        Assert.Equal(zip, zipData);

        // Without the end marker, both the metadata and the ZIP are null.
        var (noEndMetadata, noEndZip) = new PatchDataExtractor().ExtractPatchData(folder.WritePatchData(json, zip, withEndMarker: false));
        Assert.Null(noEndMetadata);
        Assert.Null(noEndZip);
    }

    [Fact]
    public async Task ApplierKeepsExceptionsAndStaysInsideTheGameFolder()
    {
        using var folder = new PatchFolder();
        folder.Write("Game/Data/Saves/a.sav", "kept");
        // "Data/SavesOld" starts with the text "Data/Saves" but is not inside that folder, so
        // exceptions must match by folder and not by string prefix.
        folder.Write("Game/Data/SavesOld/b.sav", "removed");
        folder.Write("Other/c.txt", "outside");
        // The hash is left empty because the applier is called directly here. The "../patch.zip"
        // entry names a file outside the game folder.
        var metadata = folder.Metadata(string.Empty, "Data/new.pak", "../patch.zip");
        // "../Other" would clear a folder beside Game. The check on Other/c.txt expects it to be
        // left alone.
        metadata.TargetFolders = ["Data", "../Other"];
        var zip = PatchFolder.Zip(new Dictionary<string, string> { ["Data/new.pak"] = "new" });

        await new PatchApplierService().ApplyPatchAsync(folder.GameFolder, metadata, zip);

        Assert.True(File.Exists(Path.Combine(folder.GameFolder, "Data/Saves/a.sav")));
        Assert.False(Directory.Exists(Path.Combine(folder.GameFolder, "Data/SavesOld")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder.GameFolder, "Data/new.pak")));
        Assert.True(File.Exists(Path.Combine(folder.Root, "Other/c.txt")));
        Assert.False(File.Exists(Path.Combine(folder.Root, "patch.zip")));
    }
}
