using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameModPatcher.Models;
using GameModPatcher.Models.Enums;

namespace GameModPatcher.Tests;

/// <summary>
/// A temporary folder holding a game folder ("Game") and the patchdata.bin files a test writes.
/// </summary>
public sealed class PatchFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("GameModPatcherTests_").FullName;

    public string GameFolder => Path.Combine(Root, "Game");

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public static string Sha256(string content)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    /// <summary>
    /// Custom-type metadata for Game/Game.exe that clears Game/Data but for Game/Data/Saves and
    /// lists the given patch files.
    /// </summary>
    public PatchMetadata Metadata(string targetExeHash, params string[] files) => new()
    {
        GameName = "Test Game",
        GameType = GameSourceType.Custom,
        CustomGamePath = GameFolder,
        TargetExeRelativePath = "Game.exe",
        TargetExeHash = targetExeHash,
        TargetFolders = ["Data"],
        Exceptions = ["Data/Saves"],
        Files = files.Select(f => new PatchFileEntry { RelativePath = f }).ToList()
    };

    public static byte[] Zip(IDictionary<string, string> files)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in files)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Lays out patchdata.bin as the extractor reads it: start marker, JSON, 4 separator bytes,
    /// ZIP, end marker.
    /// </summary>
    public string WritePatchData(string json, byte[] zip, bool withEndMarker = true)
    {
        var path = Path.Combine(Root, "patchdata.bin");
        using var file = File.Create(path);
        file.Write(Encoding.UTF8.GetBytes("PATCHDATA_START!" + json));
        file.Write(new byte[] { 0, 0, 0, 0 });
        file.Write(zip);
        if (withEndMarker)
            file.Write(Encoding.UTF8.GetBytes("PATCHDATA_END!!!"));
        return path;
    }

    public string WritePatchData(PatchMetadata metadata, IDictionary<string, string> files)
        => WritePatchData(JsonSerializer.Serialize(metadata), Zip(files));

    public void Dispose() => Directory.Delete(Root, true);
}
