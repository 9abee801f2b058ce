/*
 * Drives the patcher through PatcherState. InitializeAsync checks the patch data and looks for the
 * game folder, stopping in NoPatchData or GameLocation if either is missing. A found or chosen
 * folder then goes to hash verification, which either stops in HashWarning or applies the patch
 * and ends in Success or Failed. The metadata, zip bytes and folder stay in fields between these
 * calls, so SelectGameFolderAsync and ContinuePatchAsync depend on InitializeAsync and
 * verification having stored them first.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GameModPatcher.Models;
using GameModPatcher.Services;

namespace GameModPatcher.ViewModels;

/// <summary>
/// 패치 진행 상태 (PatcherState)를 관리하는 메인 창 뷰모델
/// </summary>
public class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly GameLocatorService _gameLocatorService = new();
    private readonly HashService _hashService = new();
    private readonly PatchApplierService _patchApplierService = new();

    private PatchMetadata? _metadata;
    private byte[]? _zipData;
    private PatcherState _state;
    private string _gameName = string.Empty;
    private string? _gameFolderPath;
    private string _statusText = "패치 데이터를 불러오는 중...";
    private double _progress;

    public event PropertyChangedEventHandler? PropertyChanged;

    public PatcherState State
    {
        get => _state;
        private set
        {
            SetField(ref _state, value);
            // CanClose is computed from State, so its change is announced with every State change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanClose)));
        }
    }

    /// <summary>
    /// 더 진행할 단계가 없어 닫기만 남은 상태
    /// </summary>
    public bool CanClose => State is PatcherState.NoPatchData or PatcherState.Success or PatcherState.Failed;

    public string GameName
    {
        get => _gameName;
        private set => SetField(ref _gameName, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetField(ref _progress, value);
    }

    /// <summary>
    /// 패치 데이터를 받아 게임 폴더를 찾고, 찾으면 해시 검증으로 넘어갑니다.
    /// </summary>
    public async Task InitializeAsync((PatchMetadata? Metadata, byte[]? ZipData) patchData)
    {
        State = PatcherState.Loading;

        // Both parts must be present. Metadata without zip bytes, or zip bytes without metadata,
        // counts as no patch data at all.
        if (patchData.Metadata == null || patchData.ZipData == null)
        {
            StatusText = "patchdata.bin을 찾을 수 없거나 패치 데이터가 올바르지 않습니다.";
            State = PatcherState.NoPatchData;
            return;
        }

        _metadata = patchData.Metadata;
        _zipData = patchData.ZipData;
        GameName = _metadata.GameName;

        StatusText = "게임 설치 위치 탐색 중...";
        // The search runs synchronously on the calling thread, including its registry and file
        // reads.
        var gameFolder = _gameLocatorService.FindGameFolder(_metadata);
        if (gameFolder == null)
        {
            StatusText = "게임 폴더를 찾을 수 없습니다. 게임 폴더를 직접 선택해 주세요.";
            State = PatcherState.GameLocation;
            return;
        }

        await VerifyAndPatchAsync(gameFolder);
    }

    /// <summary>
    /// 사용자가 고른 폴더에 타겟 실행파일이 있으면 해시 검증으로, 없으면 GameLocation에 머뭅니다.
    /// </summary>
    public async Task SelectGameFolderAsync(string folderPath)
    {
        // Uses the metadata stored by InitializeAsync. When the folder is wrong, only the status
        // text changes, so the user can pick again.
        if (!File.Exists(Path.Combine(folderPath, _metadata!.TargetExeRelativePath)))
        {
            StatusText = $"선택한 폴더에 {_metadata.TargetExeRelativePath} 파일이 없습니다. 다시 선택해 주세요.";
            return;
        }

        await VerifyAndPatchAsync(folderPath);
    }

    /// <summary>
    /// 해시 불일치 경고를 무시하고 패치를 계속합니다.
    /// </summary>
    public Task ContinuePatchAsync() => ApplyPatchAsync();

    private async Task VerifyAndPatchAsync(string gameFolder)
    {
        // Stored before hashing because ApplyPatchAsync, which may run later through
        // ContinuePatchAsync, reads the folder from this field.
        _gameFolderPath = gameFolder;
        State = PatcherState.Loading;
        StatusText = "실행 파일 검증 중...";
        Progress = 0;

        var exePath = Path.Combine(gameFolder, _metadata!.TargetExeRelativePath);
        // Progress<T> posts its reports to the synchronization context captured here, so Progress
        // is updated on the UI thread when this runs from it.
        var hash = await _hashService.ComputeHashAsync(exePath, new Progress<double>(percent => Progress = percent));

        // The comparison ignores case, so a hex hash written as "AB12" matches "ab12".
        if (!string.Equals(hash, _metadata.TargetExeHash, StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "실행 파일 버전이 패치 대상과 다릅니다. 계속하면 게임이 정상 동작하지 않을 수 있습니다.";
            State = PatcherState.HashWarning;
            return;
        }

        await ApplyPatchAsync();
    }

    private async Task ApplyPatchAsync()
    {
        // Progress is reset so the patch step's percentages start from zero rather than from where
        // the hash step left off.
        State = PatcherState.Patching;
        Progress = 0;

        try
        {
            // Each report carries a status text and a percentage together, and both are shown
            // exactly as reported.
            await _patchApplierService.ApplyPatchAsync(
                _gameFolderPath!,
                _metadata!,
                _zipData!,
                new Progress<(string status, double percent)>(report =>
                {
                    StatusText = report.status;
                    Progress = report.percent;
                }));

            State = PatcherState.Success;
        }
        catch (Exception ex)
        {
            // Any exception from the patch step ends in Failed, with its message shown to the
            // user.
            StatusText = $"패치 적용 실패: {ex.Message}";
            State = PatcherState.Failed;
        }
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The value is stored and the event is raised even when the new value equals the old one.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
