/*
 * Applies a patch to a game folder in a fixed order. The embedded ZIP bytes are written to a
 * unique temporary folder and unpacked there. Each listed target folder is then emptied except for
 * excepted paths, and each listed file is copied from the unpacked tree into the game folder.
 * Clearing must come before copying, or freshly copied files would be deleted. Targets and file
 * paths that resolve outside their root are skipped through IsPathInside, and the temporary folder
 * is removed whether or not the run succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameModPatcher.Models;

namespace GameModPatcher.Services;

public class PatchApplierService
{
    /// <summary>
    /// 패치를 적용합니다. targetFolders 경로를 직접 삭제 후 패치 파일을 복사합니다.
    /// </summary>
    public async Task ApplyPatchAsync(
        string gameFolderPath,
        PatchMetadata metadata,
        byte[] zipData,
        IProgress<(string status, double percent)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The GUID in N format gives each run its own temporary folder, so separate runs never
        // share extraction paths.
        var tempFolder = Path.Combine(Path.GetTempPath(), $"GameModPatch_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempFolder);

        try
        {
            // 1. ZIP 풀기
            progress?.Report(("패치 파일 추출 중...", 5));
            var zipPath = Path.Combine(tempFolder, "patch.zip");
            await File.WriteAllBytesAsync(zipPath, zipData, cancellationToken);

            var extractPath = Path.Combine(tempFolder, "extracted");
            // ExtractToDirectory creates the extracted folder itself, and because the temp folder
            // is new, that path does not exist yet.
            ZipFile.ExtractToDirectory(zipPath, extractPath);

            // 2. targetFolders 직접 삭제 (예외 파일 제외)
            progress?.Report(("대상 폴더 준비 중...", 20));

            var exceptionsSet = metadata.Exceptions.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var totalFiles = metadata.Files.Count;
            var processedFiles = 0;

            foreach (var targetFolder in metadata.TargetFolders)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var fullPath = Path.Combine(gameFolderPath, targetFolder);
                // Targets resolving outside the game folder (for example ..\Other) or not present
                // on disk are skipped silently.
                if (!IsPathInside(gameFolderPath, fullPath) || !Directory.Exists(fullPath))
                    continue;

                await DeleteFolderContentsAsync(fullPath, gameFolderPath, exceptionsSet, cancellationToken);
            }

            // 3. 패치 파일 복사
            progress?.Report(("패치 파일 복사 중...", 40));

            foreach (var fileEntry in metadata.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var sourcePath = Path.Combine(extractPath, fileEntry.RelativePath);
                var destPath = Path.Combine(gameFolderPath, fileEntry.RelativePath);

                // Entries that fail either containment check or are missing from the archive are
                // skipped but still counted, so progress still reaches 95.
                if (IsPathInside(extractPath, sourcePath) && IsPathInside(gameFolderPath, destPath) && File.Exists(sourcePath))
                {
                    var destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir))
                        Directory.CreateDirectory(destDir);

                    await CopyFileAsync(sourcePath, destPath, cancellationToken);
                }

                processedFiles++;
                // Copying spans 40 to 95 percent; e.g. with 4 files, after the second one the
                // value is 40 + 2 × 55 / 4 = 67.5.
                var percent = 40 + (processedFiles * 55.0 / Math.Max(totalFiles, 1));
                progress?.Report(($"복사 중: {Path.GetFileName(fileEntry.RelativePath)}", percent));
            }

            progress?.Report(("패치 적용 완료!", 100));
        }
        finally
        {
            try
            {
                // Cleanup failures are swallowed so they do not replace the outcome or exception
                // of the patch itself.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }
            catch
            {
                /* 임시폴더 삭제 실패는 무시 */
            }
        }
    }

    /// <summary>
    /// 폴더 내 파일/폴더 삭제 (예외 파일 제외). 폴더 자체는 삭제하지 않음.
    /// </summary>
    private async Task DeleteFolderContentsAsync(string folderPath, string gameFolderRoot, HashSet<string> exceptions, CancellationToken cancellationToken)
    {
        // 먼저 모든 파일 삭제
        foreach (var file in Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relativePath = Path.GetRelativePath(gameFolderRoot, file);
            if (IsException(relativePath, exceptions))
                continue;

            try
            {
                File.Delete(file);
            }
            catch (UnauthorizedAccessException)
            {
                // A read-only file throws UnauthorizedAccessException, so attributes are reset to
                // Normal for one retry, and a second failure propagates and aborts the patch.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
        }

        // 예외가 아닌 빈 폴더 삭제 (깊은 순서로)
        await Task.Run(() =>
        {
            // Sorting by descending path length puts every subdirectory before its parent, so a
            // parent emptied by removing its children is itself deleted later in the same pass.
            var dirs = Directory.GetDirectories(folderPath, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length);

            foreach (var dir in dirs)
            {
                var relativePath = Path.GetRelativePath(gameFolderRoot, dir);
                if (IsException(relativePath, exceptions))
                    continue;

                // Directories still holding excepted files are not empty and therefore stay.
                if (IsDirectoryEmpty(dir))
                {
                    try
                    {
                        Directory.Delete(dir);
                    }
                    catch
                    {
                        /* 잠겨있을 수 있음 */
                    }
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Matches an exact path or any path under an excepted folder, ignoring case; e.g. exception
    /// Content\Saves matches Content\Saves\a.sav but not Content\SavesOld.
    /// </summary>
    private bool IsException(string relativePath, HashSet<string> exceptions)
    {
        if (exceptions.Contains(relativePath))
            return true;

        // 해당 폴더가 예외 폴더의 하위인지 확인
        foreach (var exception in exceptions)
        {
            if (relativePath.StartsWith(exception + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                relativePath.StartsWith(exception + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool IsPathInside(string basePath, string path)
    {
        // Both paths are made absolute first, and a relative result of "..", one starting with
        // ".." plus a separator, or a rooted one such as a path on another drive means the path
        // lies outside the base.
        var relative = Path.GetRelativePath(Path.GetFullPath(basePath), Path.GetFullPath(path));
        return relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) &&
               !Path.IsPathRooted(relative);
    }

    private bool IsDirectoryEmpty(string path)
    {
        return !Directory.EnumerateFileSystemEntries(path).Any();
    }

    private async Task CopyFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // FileMode.Create overwrites any existing file at the destination.
        using var destStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await sourceStream.CopyToAsync(destStream, cancellationToken);
    }
}
