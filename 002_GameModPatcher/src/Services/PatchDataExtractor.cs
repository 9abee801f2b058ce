/*
 * Reads patchdata.bin from the executable's directory or from a given path. It locates the start
 * marker and the first end marker after it, then splits the bytes between them into JSON metadata
 * and ZIP data. The JSON's end is found by brace-depth scanning, four separator bytes are skipped,
 * and everything up to the end marker becomes the ZIP. A missing file, a missing marker or an
 * unterminated JSON object returns (null, null).
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using GameModPatcher.Models;

namespace GameModPatcher.Services;

/// <summary>
/// 실행 파일 옆의 patchdata.bin에서 패치 데이터 추출
/// 형식: [PATCHDATA_START!][JSON 메타데이터][구분 4바이트][ZIP 데이터][PATCHDATA_END!!!]
/// </summary>
public class PatchDataExtractor
{
    private const string StartMarker = "PATCHDATA_START!";
    private const string EndMarker = "PATCHDATA_END!!!";

    /// <summary>
    /// 실행 파일 옆의 patchdata.bin에서 패치 데이터를 추출합니다.
    /// </summary>
    public (PatchMetadata? Metadata, byte[]? ZipData) ExtractPatchData()
    {
        // Throws InvalidOperationException when the process path or its directory cannot be
        // determined.
        var exePath = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot determine executable path");
        var exeDir = Path.GetDirectoryName(exePath) ?? throw new InvalidOperationException("Cannot determine executable directory");
        var patchDataPath = Path.Combine(exeDir, "patchdata.bin");

        return ExtractPatchData(patchDataPath);
    }

    /// <summary>
    /// 지정된 경로의 patchdata.bin에서 패치 데이터를 추출합니다.
    /// </summary>
    public (PatchMetadata? Metadata, byte[]? ZipData) ExtractPatchData(string patchDataPath)
    {
        if (!File.Exists(patchDataPath))
            return (null, null);

        var fileData = File.ReadAllBytes(patchDataPath);
        var startMarkerBytes = Encoding.UTF8.GetBytes(StartMarker);
        var endMarkerBytes = Encoding.UTF8.GetBytes(EndMarker);

        var startIndex = FindPattern(fileData, startMarkerBytes);
        if (startIndex < 0)
            return (null, null);

        var endIndex = FindPattern(fileData, endMarkerBytes, startIndex);
        if (endIndex < 0)
            return (null, null);

        var metadataStartIndex = startIndex + startMarkerBytes.Length;
        var metadataEndIndex = endIndex;

        // JSON 끝 찾기 (중괄호 깊이로 최상위 객체의 닫는 위치 계산)
        var jsonEndBrace = metadataStartIndex;
        var depth = 0;
        var inString = false;
        var escaped = false;

        // Bytes are cast straight to char, and UTF-8 multibyte sequences use only bytes of 0x80
        // and above, so they never match the ASCII quote, backslash or braces.
        for (int i = metadataStartIndex; i < metadataEndIndex; i++)
        {
            var c = (char) fileData[i];

            if (escaped)
            {
                escaped = false;
                continue;
            }

            // A backslash inside a string marks the next byte as escaped, so an escaped quote does
            // not end the string.
            if (c == '\\' && inString)
            {
                escaped = true;
                continue;
            }

            if (c == '"')
            {
                inString = !inString;
                continue;
            }

            if (inString) continue;

            if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                // Depth returning to zero closes the top-level object, and braces inside strings
                // were already skipped above.
                if (depth == 0)
                {
                    jsonEndBrace = i + 1;
                    break;
                }
            }
        }

        if (jsonEndBrace <= metadataStartIndex)
            return (null, null);

        // JSON 뒤에 붙은 바이트는 무시
        var metadataJson = Encoding.UTF8.GetString(fileData, metadataStartIndex, jsonEndBrace - metadataStartIndex);
        var metadata = JsonSerializer.Deserialize<PatchMetadata>(metadataJson);

        // ZIP 데이터: JSON 끝 + 구분 바이트 ~ "PATCHDATA_END!!!" 시작
        var zipStartIndex = jsonEndBrace + 4; // 구분 4바이트 스킵
        var zipEndIndex = endIndex;
        // Worked example: a start marker at 0 puts metadata at 16, and a 100-byte JSON ends at
        // 116. The ZIP then starts at 120, so an end marker at 1,120 yields 1,000 ZIP bytes.
        var zipLength = zipEndIndex - zipStartIndex;

        byte[]? zipData = null;
        // A zero or negative length leaves ZipData null while the metadata is still returned.
        if (zipLength > 0)
        {
            zipData = new byte[zipLength];
            Array.Copy(fileData, zipStartIndex, zipData, 0, zipLength);
        }

        return (metadata, zipData);
    }

    private int FindPattern(byte[] data, byte[] pattern, int startFrom = 0)
    {
        // Byte-by-byte search returning the first match index at or after startFrom, or -1 when
        // there is no match.
        for (int i = startFrom; i <= data.Length - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (data[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }

            if (match) return i;
        }

        return -1;
    }
}
