using System.Collections.Generic;
using System.Text.Json.Serialization;
using GameModPatcher.Models.Enums;

namespace GameModPatcher.Models;

/// <summary>
/// 실행 파일에 내장될 패치 메타데이터 (JSON)
/// </summary>
public class PatchMetadata
{
    /// <summary>
    /// 이 패치가 타겟으로 하는 게임 이름
    /// </summary>
    public string GameName { get; set; } = string.Empty;

    /// <summary>
    /// 게임 설치 위치 탐색 타입
    /// </summary>
    public GameSourceType GameType { get; set; }

    /// <summary>
    /// Steam 게임인 경우 AppId
    /// </summary>
    public int? SteamAppId { get; set; }

    /// <summary>
    /// 게임 폴더 경로 (중첩 폴더 가능)
    /// 예: "DRAGON_BALL_Z_-_KAKAROT\KakarotGame"
    /// </summary>
    public string? CustomGamePath { get; set; }

    /// <summary>
    /// 타겟 실행파일 상대 경로 (게임 폴더 루트 기준)
    /// </summary>
    public string TargetExeRelativePath { get; set; } = string.Empty;

    /// <summary>
    /// 타겟 실행파일 SHA256 해시 (소문자 16진수)
    /// </summary>
    public string TargetExeHash { get; set; } = string.Empty;

    /// <summary>
    /// 패치 대상 폴더 경로 리스트 (상대경로, 해당 폴더 내용 삭제)
    /// 예: ["KakarotGame\Binaries\Win64", "KakarotGame\Content"]
    /// </summary>
    public List<string> TargetFolders { get; set; } = [];

    /// <summary>
    /// 예외 경로 리스트 (삭제하지 않을 파일/폴더, 상대경로)
    /// </summary>
    public List<string> Exceptions { get; set; } = [];

    /// <summary>
    /// 패치에 포함된 파일 리스트
    /// </summary>
    public List<PatchFileEntry> Files { get; set; } = [];
}

/// <summary>
/// 개별 파일 엔트리 정보
/// </summary>
public class PatchFileEntry
{
    /// <summary>
    /// 게임 폴더 루트 기준 상대경로
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>
    /// ZIP 내부의 오프셋
    /// </summary>
    public long CompressedOffset { get; set; }

    /// <summary>
    /// 압축된 크기
    /// </summary>
    public long CompressedSize { get; set; }

    /// <summary>
    /// 원본 크기
    /// </summary>
    public long OriginalSize { get; set; }
}
