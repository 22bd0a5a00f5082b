namespace Elrivia.Update;

/// <summary>
/// Where things live. Store-relative paths always use '/', so a store published on one platform
/// serves every other one unchanged.
/// </summary>
public static class InstallPaths
{
    public static string ProductFolder(string channel, string product, string platform) => $"{channel}/{product}/{platform}";

    // Prune finds current manifests by this file name, with their history/ folder beside them.
    public static string ManifestPath(string channel, string product, string platform) => ProductFolder(channel, product, platform) + "/manifest.json";

    public static string SignaturePath(string channel, string product, string platform) => ProductFolder(channel, product, platform) + "/manifest.json.sig";

    public static string VersionPath(string channel, string product, string platform) => ProductFolder(channel, product, platform) + "/version.json";

    // Prune takes a chunk file's name as its hash, so the name must be the hash alone; the two-digit
    // folder keeps any one folder from holding every chunk of the store.
    public static string ChunkPath(string hash) => $"chunks/{hash[..2]}/{hash}";

    public static string ToLocal(string root, string relative) =>
        Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>A path that stays inside whatever folder it is joined to, on every platform.</summary>
    public static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Contains(':') || Path.IsPathRooted(path)) return false;
        return path.Split('/').All(segment => segment is not ("" or "." or ".."));
    }
}
