/*
 * Computes a file's SHA-256 as lowercase hexadecimal by streaming it in 81,920-byte chunks,
 * optionally reporting percent progress and honouring cancellation. VerifyHash wraps that
 * computation synchronously and compares the result case-insensitively with an expected value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GameModPatcher.Services;

/// <summary>
/// 파일 SHA256 해시 계산 & 검증
/// </summary>
public class HashService
{
    /// <summary>
    /// 파일의 SHA256 해시 계산 (진행률 보고 지원)
    /// </summary>
    public async Task<string> ComputeHashAsync(string filePath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        using var sha256 = SHA256.Create();
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var totalBytes = stream.Length;
        var bytesRead = 0L;
        var buffer = new byte[81920];

        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Each chunk is fed in as it is read, so memory use does not grow with file size; e.g.
            // a 200,000-byte file reports 40.96, 81.92, then 100 percent.
            sha256.TransformBlock(buffer, 0, read, null, 0);
            bytesRead += read;
            progress?.Report((double)bytesRead / totalBytes * 100);
        }

        // The Hash property is only available after a final block has been processed, so an empty
        // final block closes the computation.
        sha256.TransformFinalBlock([], 0, 0);

        return Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
    }

    /// <summary>
    /// 파일의 SHA256 해시가 expectedHash와 일치하는지 검증
    /// </summary>
    public bool VerifyHash(string filePath, string expectedHash)
    {
        try
        {
            // Blocks on the async computation, and any exception, such as a missing or locked
            // file, yields false instead of propagating.
            var actualHash = ComputeHashAsync(filePath).GetAwaiter().GetResult();
            return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
