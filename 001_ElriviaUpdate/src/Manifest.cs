using System.Security.Cryptography;


using System.Text.Json;

using System.Text.Json.Serialization;



namespace Elrivia.Update;



/// <summary>Everything the client needs to know about one published build of a product.</summary>

public sealed class Manifest

{

    [JsonPropertyName("format")] public int Format { get; set; } = CurrentFormat;

    [JsonPropertyName("product")] public string Product { get; set; } = null!;

    [JsonPropertyName("channel")] public string Channel { get; set; } = null!;

    [JsonPropertyName("platform")] public string Platform { get; set; } = null!;

    [JsonPropertyName("version")] public string? Version { get; set; }

    [JsonPropertyName("build")] public long Build { get; set; }

    [JsonPropertyName("published")] public DateTime Published { get; set; }

    /// <summary>Path of the file that gets started, relative to the install folder.</summary>

    [JsonPropertyName("executable")] public string Executable { get; set; } = null!;

    [JsonPropertyName("notes")] public string Notes { get; set; } = "";

    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];



    [JsonIgnore] public long TotalSize

    {

        // Sums the Size fields, which Validate ties to each file's chunk sizes; the sum is not
        // checked for overflow.
        get { long total = 0; foreach (var f in Files) total += f.Size; return total; }

    }



    /// <summary>
    /// These options are used both to write the signed bytes and to read them back, so changing
    /// them changes what a signature covers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()

    {

        WriteIndented = false,

        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,

    };



    /// <summary>Canonical bytes: these are what get signed, so publisher and client must agree exactly.</summary>

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Options);



    public static Manifest FromBytes(byte[] bytes)

    {

        var manifest = JsonSerializer.Deserialize<Manifest>(bytes, Options)

                       ?? throw new UpdateException("empty manifest");

        // Any format other than 1 is refused, older ones included, even though the message says
        // newer.
        if (manifest.Format != CurrentFormat)

            throw new UpdateException($"manifest format {manifest.Format} is newer than this launcher understands "

                                      + $"({CurrentFormat}) — update the launcher");

        manifest.Validate();

        return manifest;

    }



    public const int CurrentFormat = 1;



    /// <summary>Rejects manifests that would let a publisher (or an attacker who replaced a file) escape the install folder.</summary>

    public void Validate()

    {

        // Channel and Executable are not required here.
        if (string.IsNullOrEmpty(Product) || string.IsNullOrEmpty(Platform) || Build <= 0)

            throw new UpdateException("manifest is missing its product, platform or build");



        // Duplicates are found case-insensitively on every platform, so two paths that differ only
        // in case cannot land on one Windows file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in Files)

        {

            if (!InstallPaths.IsSafeRelativePath(f.Path))

                throw new UpdateException("manifest names an unsafe path: " + f.Path);

            if (!seen.Add(f.Path))

                throw new UpdateException("manifest lists " + f.Path + " twice");

            if (!Hashing.IsHex(f.Sha256))

                throw new UpdateException("manifest has a bad hash for " + f.Path);

            long chunkedSize = 0;

            foreach (var chunk in f.Chunks)

            {

                if (!Hashing.IsHex(chunk.Hash) || chunk.Size <= 0 || chunk.CompressedSize <= 0)

                    throw new UpdateException("manifest has a bad chunk in " + f.Path);

                chunkedSize += chunk.Size;

            }

            // A file with no chunks passes only when its Size is 0.
            if (chunkedSize != f.Size)

                throw new UpdateException($"manifest chunks of {f.Path} add up to {chunkedSize}, not {f.Size}");

        }



        // An executable path has to match a listed file ignoring case, through the same set.
        if (!string.IsNullOrEmpty(Executable) && !seen.Contains(Executable))

            throw new UpdateException("manifest's executable " + Executable + " is not one of its files");

    }

}



/// <summary>One file, and the chunks to put it back together.</summary>

public sealed class ManifestFile

{

    [JsonPropertyName("path")] public string Path { get; set; } = null!;

    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>SHA-256 of the whole file.</summary>

    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = null!;

    [JsonPropertyName("exec")]

    public bool Exec { get; set; }

    [JsonPropertyName("chunks")] public List<ChunkRef> Chunks { get; set; } = [];

}



/// <summary>One chunk of a file. <see cref="Hash"/> is the hash of the chunk's uncompressed bytes.</summary>

public sealed class ChunkRef

{

    [JsonPropertyName("h")] public string Hash { get; set; } = null!;

    /// <summary>
    /// The int sizes cap each chunk at about 2 GiB, while the file's Size is a long.
    /// </summary>
    [JsonPropertyName("s")] public int Size { get; set; }

    [JsonPropertyName("c")] public int CompressedSize { get; set; }

}



/// <summary>version.json: the small file the client checks for updates before fetching a manifest.</summary>

public sealed class VersionInfo

{

    [JsonPropertyName("version")] public string? Version { get; set; }

    [JsonPropertyName("build")] public long Build { get; set; }

}



/// <summary>Where a client remembers what it has installed.</summary>

public sealed class InstallMarker

{

    [JsonPropertyName("product")] public string Product { get; set; } = null!;

    [JsonPropertyName("channel")] public string Channel { get; set; } = null!;

    [JsonPropertyName("platform")] public string Platform { get; set; } = null!;

    [JsonPropertyName("version")] public string? Version { get; set; }

    [JsonPropertyName("build")] public long Build { get; set; }

    [JsonPropertyName("versionUrl")] public string? VersionUrl { get; set; }

    [JsonPropertyName("launcher")] public string? Launcher { get; set; }

}



public sealed class UpdateException : Exception

{

    public UpdateException(string message) : base(message) { }

    public UpdateException(string message, Exception inner) : base(message, inner) { }

}
