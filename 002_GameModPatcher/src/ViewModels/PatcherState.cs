namespace GameModPatcher.ViewModels;

/// <summary>
/// Loading is the first member, so it is the default value of this state. NoPatchData means
/// patchdata.bin was not found. HashWarning waits for the user's confirmation.
/// </summary>
public enum PatcherState
{
    /// <summary>
    /// 초기화 중 (데이터 추출, 게임 탐색)
    /// </summary>
    Loading,

    /// <summary>
    /// patchdata.bin이 없어 패치 데이터를 불러올 수 없는 상태
    /// </summary>
    NoPatchData,

    /// <summary>
    /// 게임 경로를 찾을 수 없어 사용자가 직접 선택해야 하는 상태
    /// </summary>
    GameLocation,

    /// <summary>
    /// 파일 해시가 불일치하여 사용자 확인이 필요한 상태
    /// </summary>
    HashWarning,

    /// <summary>
    /// 패치 적용 중
    /// </summary>
    Patching,

    /// <summary>
    /// 패치 적용 완료
    /// </summary>
    Success,

    /// <summary>
    /// 패치 적용 실패
    /// </summary>
    Failed
}
