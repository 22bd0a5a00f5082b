/*
 * Turns a build folder into a signed release in a chunk store, and can repoint or clean that
 * store. Publish lists the build's files, splits each one into chunks in parallel, and stores each
 * chunk not already present as a Brotli-compressed file under its SHA-256 path. It then builds a
 * manifest, checks it, signs it, and writes a history copy before writing the signature, manifest
 * and version pointer. Rollback copies a stored history pair back over those pointer files. Prune
 * keeps any chunk named by a current manifest or a recent history row and deletes the rest.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Elrivia.Update;

/// <summary>Builds a content-addressed release from a build folder and signs it.</summary>
public static class Publisher
{
    public static PublishResult Publish(PublishOptions o)
    {
        if (!Directory.Exists(o.BuildFolder)) throw new UpdateException("no build folder at " + o.BuildFolder);
        if (string.IsNullOrEmpty(o.Platform)) throw new UpdateException("--platform is required");
        if (string.IsNullOrEmpty(o.PrivateKeyPem)) throw new UpdateException("a signing key is required");

        var build = Path.GetFullPath(o.BuildFolder);
        // Paths are made relative with '/' separators, and an exclude entry matches the exact path
        // or a folder prefix: "logs" drops "logs/a.txt" but keeps "logs2/a.txt". The ordinal sort
        // fixes the manifest's file order.
        var files = Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(build, p).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(r => !o.Exclude.Any(x => r == x || r.StartsWith(x + "/", StringComparison.Ordinal)))
            .OrderBy(r => r, StringComparer.Ordinal).ToList();
        if (files.Count == 0) throw new UpdateException("the build folder is empty");

        // Content-addressed store: existing chunks are reused as is.
        int newChunks = 0;
        long newBytes = 0;
        int totalChunks = 0;
        var entries = new ConcurrentDictionary<string, ManifestFile>();
        var started = DateTime.UtcNow;
        long doneBytes = 0;
        // The total is used only in progress log lines.
        long allBytes = files.Sum(f => new FileInfo(InstallPaths.ToLocal(build, f)).Length);
        // Files are handed out largest first, so the biggest files start at the beginning of the
        // run.
        Parallel.ForEach(files.OrderByDescending(f => new FileInfo(InstallPaths.ToLocal(build, f)).Length).ToList(),
            new ParallelOptions { MaxDegreeOfParallelism = o.Parallelism }, rel =>
        {
            // An exception thrown here leaves Parallel.ForEach wrapped in an AggregateException.
            if (!InstallPaths.IsSafeRelativePath(rel)) throw new UpdateException("cannot publish " + rel + ": unsafe path");
            var full = InstallPaths.ToLocal(build, rel);
            var entry = new ManifestFile { Path = rel, Exec = IsExecutable(full, rel) };
            // The whole-file hash is built from the chunk spans in the same pass as chunking, so
            // each file is read only once.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var src = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            Chunker.Split(src, chunk =>
            {
                var span = chunk.Span;
                sha.AppendData(span);
                var hash = Hashing.Sha256(span);
                var storePath = InstallPaths.ToLocal(o.StoreFolder, InstallPaths.ChunkPath(hash));
                int compressedSize;
                // A chunk already in the store is not rewritten; its compressed size is taken from
                // the stored file's length.
                if (File.Exists(storePath)) compressedSize = (int)new FileInfo(storePath).Length;
                else
                {
                    var compressed = Compress(span);
                    Installer.WriteAtomic(storePath, compressed);
                    compressedSize = compressed.Length;
                    // Only chunks written by this run count toward the new-chunk and new-byte
                    // totals.
                    Interlocked.Increment(ref newChunks);
                    Interlocked.Add(ref newBytes, compressed.Length);
                }
                entry.Chunks.Add(new ChunkRef { Hash = hash, Size = span.Length, CompressedSize = compressedSize });
                entry.Size += span.Length;
                Interlocked.Increment(ref totalChunks);
                var now = Interlocked.Add(ref doneBytes, span.Length);
                // This logs when the running total crosses a 256 MiB boundary. With 1 MiB chunks,
                // a total of 256 MiB leaves remainder 0 < 1 MiB and logs, while 257 MiB leaves 1
                // MiB and does not.
                if (now % (256L << 20) < span.Length)
                    o.Log?.Invoke($"  {now >> 20} / {allBytes >> 20} MB chunked ({(DateTime.UtcNow - started).TotalSeconds:F0} s)");
            });
            entry.Sha256 = Hashing.Hex(sha.GetHashAndReset());
            // Entries are keyed by path so the manifest can list them in sorted order whatever
            // order the threads finish in.
            entries[rel] = entry;
        });

        var manifest = new Manifest
        {
            Product = o.Product, Channel = o.Channel, Platform = o.Platform,
            Version = o.Version,
            Build = o.Build > 0 ? o.Build : long.Parse(DateTime.UtcNow.ToString("yyyyMMddHHmm")),
            Published = DateTime.UtcNow,
            Executable = o.Executable, Notes = o.Notes ?? "",
            Files = files.Select(f => entries[f]).ToList()
        };
        // Validation runs before anything is signed or pointed at, though new chunks are already
        // in the store by this point.
        manifest.Validate();

        var json = manifest.ToBytes();
        var sig = ManifestSigner.Sign(json, o.PrivateKeyPem);
        var historyDir = InstallPaths.ToLocal(o.StoreFolder,
            InstallPaths.ProductFolder(o.Channel, o.Product, o.Platform));
        Directory.CreateDirectory(Path.Combine(historyDir, "history"));

        // History rows keep every build so a rollback is just a repointing.
        Installer.WriteAtomic(Path.Combine(historyDir, "history", $"{manifest.Build}.json"), json);
        Installer.WriteAtomic(Path.Combine(historyDir, "history", $"{manifest.Build}.json.sig"), Encoding.ASCII.GetBytes(sig));

        // Pointer written last: clients see the new build only once everything it names exists.
        Installer.WriteAtomic(InstallPaths.ToLocal(o.StoreFolder, InstallPaths.SignaturePath(o.Channel, o.Product, o.Platform)), Encoding.ASCII.GetBytes(sig));
        Installer.WriteAtomic(InstallPaths.ToLocal(o.StoreFolder, InstallPaths.ManifestPath(o.Channel, o.Product, o.Platform)), json);
        // The version file holds only version and build, and it is written after the manifest and
        // signature it describes.
        Installer.WriteAtomic(InstallPaths.ToLocal(o.StoreFolder, InstallPaths.VersionPath(o.Channel, o.Product, o.Platform)),
            JsonSerializer.SerializeToUtf8Bytes(new VersionInfo { Version = manifest.Version, Build = manifest.Build }));

        return new PublishResult { Manifest = manifest, ChunksTotal = totalChunks, ChunksNew = newChunks, BytesNewCompressed = newBytes };
    }

    /// <summary>Repoints the channel/platform at an earlier build that is still in history.</summary>
    public static Manifest Rollback(string storeFolder, string channel, string product, string platform, long build)
    {
        var historyDir = InstallPaths.ToLocal(storeFolder, InstallPaths.ProductFolder(channel, product, platform));
        // A build missing from history makes this read throw before any pointer file is touched.
        var json = File.ReadAllBytes(Path.Combine(historyDir, "history", $"{build}.json"));
        var sig = File.ReadAllBytes(Path.Combine(historyDir, "history", $"{build}.json.sig"));
        // The manifest is parsed only to fill in the version file.
        var manifest = Manifest.FromBytes(json);
        // The stored signature is copied unchanged, so it still matches the copied manifest bytes.
        Installer.WriteAtomic(InstallPaths.ToLocal(storeFolder, InstallPaths.SignaturePath(channel, product, platform)), sig);
        Installer.WriteAtomic(InstallPaths.ToLocal(storeFolder, InstallPaths.ManifestPath(channel, product, platform)), json);
        Installer.WriteAtomic(InstallPaths.ToLocal(storeFolder, InstallPaths.VersionPath(channel, product, platform)),
            JsonSerializer.SerializeToUtf8Bytes(new VersionInfo { Version = manifest.Version, Build = manifest.Build }));
        return manifest;
    }

    /// <summary>
    /// Deletes every chunk no channel still names: nothing in the current manifest and
    /// nothing in the newest <paramref name="keepHistory"/> builds of any history.
    /// </summary>
    public static long Prune(string storeFolder, int keepHistory, bool dryRun, Action<string>? log)
    {
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        void Reference(string manifestPath)
        {
            foreach (var entry in Manifest.FromBytes(File.ReadAllBytes(manifestPath)).Files)
                foreach (var c in entry.Chunks) referenced.Add(c.Hash);
        }
        foreach (var current in Directory.EnumerateFiles(storeFolder, "manifest.json", SearchOption.AllDirectories))
        {
            Reference(current);
            // History rows sit in a "history" folder next to each current manifest.
            var history = Path.Combine(Path.GetDirectoryName(current)!, "history");
            if (Directory.Exists(history))
                foreach (var old in Directory.EnumerateFiles(history, "*.json").OrderByDescending(p => long.TryParse(Path.GetFileNameWithoutExtension(p), out var b) ? b : 0).Take(keepHistory))
                    Reference(old);
        }

        long freed = 0;
        var chunks = Path.Combine(storeFolder, "chunks");
        // A store with no chunks folder frees nothing and logs nothing.
        if (!Directory.Exists(chunks)) return 0;
        foreach (var file in Directory.EnumerateFiles(chunks, "*", SearchOption.AllDirectories))
        {
            // A chunk file is kept when its file name equals a referenced hash.
            if (referenced.Contains(Path.GetFileName(file))) continue;
            freed += new FileInfo(file).Length;
            if (!dryRun) File.Delete(file);
        }
        // The size is shown in whole MiB, rounded down.
        log?.Invoke($"{(dryRun ? "would free" : "freed")} {freed >> 20} MB ({referenced.Count} chunks still referenced)");
        return freed;
    }

    private static byte[] Compress(ReadOnlySpan<byte> raw)
    {
        // The starting capacity assumes the output is about half the input size.
        using var ms = new MemoryStream(raw.Length / 2 + 64);
        // The Brotli stream is disposed before ToArray so its final block is written into ms, and
        // leaveOpen keeps ms usable after that.
        using (var brotli = new System.IO.Compression.BrotliStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            brotli.Write(raw);
        return ms.ToArray();
    }

    /// <summary>
    /// Whether the executable bit belongs on this file. Off Windows it mirrors the file's
    /// own user-execute bit; on Windows it goes by the file's extension.
    /// </summary>
    private static bool IsExecutable(string path, string rel)
    {
        if (!OperatingSystem.IsWindows()) return (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;
        // On Windows only the ".x86_64" and ".so" endings count, and the match is case-sensitive.
        return rel.EndsWith(".x86_64", StringComparison.Ordinal) || rel.EndsWith(".so", StringComparison.Ordinal);
    }
}
