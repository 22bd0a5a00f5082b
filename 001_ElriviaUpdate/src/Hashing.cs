using System.Security.Cryptography;

namespace Elrivia.Update;

/// <summary>SHA-256 as lowercase hex, the form every manifest and cache compares with ==.</summary>
public static class Hashing
{
    public static string Sha256(ReadOnlySpan<byte> data) => Hex(SHA256.HashData(data));

    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static bool IsHex(string? s) => s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static async Task<string> FileSha256Async(string path, Action<long>? bytesRead, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            bytesRead?.Invoke(read);
        }
        return Hex(sha.GetHashAndReset());
    }
}
