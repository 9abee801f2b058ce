/*
 * Finds the install folder of a patch's target game. The metadata's GameType chooses among a Steam
 * lookup, a path under AppData or the user profile, and a custom path. The result is accepted only
 * if the target executable exists beneath it. The Steam lookup gets the Steam root from the
 * registry on Windows, or uses ~/.steam/steam elsewhere, and then searches each library for the
 * app's manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameModPatcher.Models;
using GameModPatcher.Models.Enums;
using Microsoft.Win32;

namespace GameModPatcher.Services;

/// <summary>
/// 게임 설치 폴더 탐색 (GameType 기준)
/// </summary>
public class GameLocatorService
{
    /// <summary>
    /// 타겟 실행파일이 있는 게임 폴더를 찾습니다. 찾지 못하면 null.
    /// </summary>
    public string? FindGameFolder(PatchMetadata metadata)
    {
        // For AppData and UserProfile, CustomGamePath is taken relative to that folder. An empty
        // CustomGamePath gives null rather than the base folder itself.
        var folder = metadata.GameType switch
        {
            GameSourceType.Steam => metadata.SteamAppId is int appId ? FindSteamGameFolder(appId) : null,
            GameSourceType.AppData => CombineOrNull(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), metadata.CustomGamePath),
            GameSourceType.UserProfile => CombineOrNull(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), metadata.CustomGamePath),
            GameSourceType.Custom => metadata.CustomGamePath,
            _ => null
        };

        // 타겟 실행파일이 있는 폴더만 게임 폴더로 인정
        if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, metadata.TargetExeRelativePath)))
            return null;

        return folder;
    }

    /// <summary>
    /// Path.Combine returns relativePath unchanged when it is rooted, so an absolute CustomGamePath
    /// ignores the base folder.
    /// </summary>
    private static string? CombineOrNull(string basePath, string? relativePath)
        => string.IsNullOrEmpty(relativePath) ? null : Path.Combine(basePath, relativePath);

    /// <summary>
    /// Steam 라이브러리 중 appmanifest_{appId}.acf가 있는 곳의 steamapps/common/{installdir}
    /// </summary>
    private static string? FindSteamGameFolder(int appId)
    {
        var steamPath = GetSteamPath();
        if (steamPath == null || !Directory.Exists(steamPath))
            return null;

        // Libraries are checked in the order GetSteamLibraries yields them, and the first manifest
        // with a non-empty installdir wins.
        foreach (var library in GetSteamLibraries(steamPath))
        {
            var manifestPath = Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf");
            if (!File.Exists(manifestPath))
                continue;

            // A manifest without an installdir value is skipped, and the next library is tried.
            var installDir = ReadVdfValues(File.ReadAllText(manifestPath), "installdir").FirstOrDefault();
            if (!string.IsNullOrEmpty(installDir))
                return Path.Combine(library, "steamapps", "common", installDir);
        }

        return null;
    }

    private static string? GetSteamPath()
    {
        // Only the current user's registry value is read; a missing key or value gives null.
        if (OperatingSystem.IsWindows())
            return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam");
    }

    /// <summary>
    /// Steam 폴더 자체와 libraryfolders.vdf의 각 "path"
    /// </summary>
    private static IEnumerable<string> GetSteamLibraries(string steamPath)
    {
        // The Steam root is yielded first even when libraryfolders.vdf also lists it, so it may be
        // searched twice.
        yield return steamPath;

        var libraryFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(libraryFile))
            yield break;

        // Every "path" entry in the file is returned, whatever its nesting depth, with backslash
        // escapes removed; for example, "D:\\Lib" becomes D:\Lib.
        foreach (var path in ReadVdfValues(File.ReadAllText(libraryFile), "path"))
            yield return path;
    }

    /// <summary>
    /// VDF 텍스트에서 "key" "value" 쌍의 값을 모두 읽습니다 (\\ 이스케이프 해제).
    /// </summary>
    private static IEnumerable<string> ReadVdfValues(string vdf, string key)
        => Regex.Matches(vdf, $"\"{key}\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)
            .Select(match => Regex.Unescape(match.Groups[1].Value));
}
