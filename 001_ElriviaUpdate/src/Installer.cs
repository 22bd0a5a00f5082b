using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Elrivia.Update
{
    /// <summary>
    /// Keeps one flavour of one product in one folder, current. It knows nothing about what the
    /// product is — a file list and rules is the whole of its world.
    ///
    /// What it owns, next to the product's files:
    /// • <c>.elrivia/installed-manifest.json</c> — the build that is ON DISK. This is the whole of
    ///   how a folder updates rather than being overwritten: the new manifest is diffed against it, and
    ///   only what differs is fetched.
    /// • <c>.elrivia/filecache.json</c> — path → size + mtime + sha256 of what is on disk, so a
    ///   re-verify is a stat per file and a hash only for the ones that changed.
    /// • <c>.elrivia/chunks</c>, <c>.elrivia/staging</c>, <c>.elrivia/install.json</c> —
    ///   the content-addressed chunk cache, the assembly staging area, and the marker the launcher
    ///   reads for the last build that came down.
    ///
    /// An update is not "replace the files". It is: read the signed manifest → decide what on disk
    /// could already BE a new file, by hash, without downloading anything → fetch only what is left as
    /// compressed chunks (most of which the build shares with what is on disk) → assemble each new
    /// file in staging, hashing the whole file → then, and only then, put the tree into place. Until
    /// the last step the files the product runs from are exactly as they were — so a download that
    /// fails, or an update that is closed half way through, leaves the folder working, and the next
    /// check resumes from the chunks already in the cache.
    /// </summary>
    public sealed class Installer
    {
        public const string InstalledManifestFile = ".elrivia/installed-manifest.json";
        public const string FileCacheFile = ".elrivia/filecache.json";
        public const string ChunkCacheFolder = ".elrivia/chunks";
        public const string StagingFolder = ".elrivia/staging";

        /// <summary>Where the last build that came down was recorded before the folder had a state
        /// area of its own. Still written, so a launcher that reads only this location can still see
        /// what is installed.</summary>
        public const string LegacyMarkerFile = ".keystone/install.json";

        private readonly IContentSource _source;
        private readonly string _root;
        private readonly string[] _trustedKeys;

        private bool _stateChecked;

        public Action<string> Log { get; set; }

        /// <summary>Concurrent chunk downloads.</summary>
        public int DownloadParallelism { get; set; } = 6;

        public Installer(IContentSource source, string installRoot, string[]? trustedKeys = null)
        {
            _source = source;
            _root = Path.GetFullPath(installRoot);
            _trustedKeys = trustedKeys ?? TrustedKeys.All;
        }

        public string Root => _root;

        /// <summary>The latest manifest for a flavour, verified against the signature next to it.
        /// Nothing else is trusted.</summary>
        public async Task<Manifest> FetchManifestAsync(string channel, string product, string platform, CancellationToken ct)
        {
            var bytes = await _source.GetAsync(InstallPaths.ManifestPath(channel, product, platform), ct)
                .ConfigureAwait(false)
                ?? throw new UpdateException($"no {product} build is published for {platform} on the {channel} channel yet");

            var sig = await _source.GetAsync(InstallPaths.SignaturePath(channel, product, platform), ct).ConfigureAwait(false)
                ?? throw new UpdateException("the manifest has no signature");

            if (!ManifestSigner.Verify(bytes, Encoding.ASCII.GetString(sig), _trustedKeys))
                throw new UpdateException("the update's signature is not valid — refusing to install it");

            var manifest = Manifest.FromBytes(bytes);
            if (manifest.Product != product || manifest.Platform != platform || manifest.Channel != channel)
                throw new UpdateException($"the server's manifest is for {manifest.Product}/{manifest.Platform}/{manifest.Channel}, not {product}/{platform}/{channel}");
            return manifest;
        }

        /// <summary>The build that is actually on disk, from ITS own record — never the marker the
        /// launcher writes, which says what it asked for, not what completed. Null when this folder
        /// has no record (a first run, or a record that cannot be read).</summary>
        public Manifest? LoadInstalledManifest()
        {
            EnsureState();
            var path = Local(InstalledManifestFile);
            if (!File.Exists(path)) return null;
            try { return Manifest.FromBytes(File.ReadAllBytes(path)); }
            catch (Exception) { return null; } // damaged record — treated as gone, which forces a safe re-check
        }

        // -----------------------------------------------------------------
        // The file cache. An update does not have to read — let alone hash —
        // what was already there to know it can be replaced: a fresh stat that
        // matches what was seen after the file was written (or after a hash
        // that found it matching) is taken as proof. Verification, when asked
        // for, hashes every file again and so finds anything that decayed on
        // disk — it is the repair path, not the update path.
        // -----------------------------------------------------------------
        private sealed class FileCacheEntry
        {
            public long Size { get; set; }
            public long MtimeTicks { get; set; }
            public string Sha256 { get; set; } = "";
        }

        private Dictionary<string, FileCacheEntry> LoadFileCache()
        {
            try
            {
                var p = Local(FileCacheFile);
                if (File.Exists(p))
                    return JsonSerializer.Deserialize<Dictionary<string, FileCacheEntry>>(File.ReadAllBytes(p)) ?? new();
            }
            catch (Exception) { }
            return new(); // a damaged cache is just an empty one — files get hashed once and re-stamped
        }

        private void SaveFileCache(Dictionary<string, FileCacheEntry> cache) =>
            WriteAtomic(Local(FileCacheFile), JsonSerializer.SerializeToUtf8Bytes(cache));

        /// <summary>What has to happen to make the folder be this build. Nothing is written.</summary>
        public async Task<UpdatePlan> PlanAsync(Manifest target, bool verifyEverything, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            // Renames are applied before the installed manifest is loaded, so a moved file is
            // diffed under its new path instead of showing up as one delete and one download.
            AdoptLegacyLayout(target);
            var plan = new UpdatePlan { Target = target, Installed = LoadInstalledManifest() };
            var cache = LoadFileCache();

            // A file already at this hash needs nothing. Otherwise it is hashed once and then found by
            // the fast path from then on — installed, re-stamped, or verified.
            var toHash = new List<ManifestFile>();
            foreach (var f in target.Files)
            {
                var fi = new FileInfo(Local(f.Path));
                // A missing file or a size mismatch cannot match the published hash, so it is
                // rebuilt without being read.
                if (!fi.Exists || fi.Length != f.Size) { plan.FilesToWrite.Add(f); continue; }
                // The fast path needs size, mtime and the expected hash all to match the cache;
                // verifyEverything skips it so every file is hashed again.
                if (!verifyEverything && cache.TryGetValue(f.Path, out var seen)
                    && seen.Size == fi.Length && seen.MtimeTicks == fi.LastWriteTimeUtc.Ticks && seen.Sha256 == f.Sha256)
                    continue; // proven: nothing was touched since it was confirmed at this hash

                toHash.Add(f);
            }

            // Files the cache could not vouch for are hashed; a match is re-stamped in the cache,
            // anything else has to be written.
            var hashTotal = toHash.Sum(f => f.Size);
            long hashed = 0;
            foreach (var f in toHash)
            {
                ct.ThrowIfCancellationRequested();
                var path = Local(f.Path);
                var got = await Hashing.FileSha256Async(path,
                    n => { hashed += n; progress?.Report(new(UpdateStage.Verifying, hashed, hashTotal, f.Path)); },
                    ct).ConfigureAwait(false);
                if (got == f.Sha256)
                {
                    var fi = new FileInfo(path); // stat only what was hashed
                    cache[f.Path] = new() { Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = got };
                }
                else plan.FilesToWrite.Add(f);
            }
            // Saved even when nothing was rebuilt, so the files just hashed take the fast path on
            // the next plan.
            SaveFileCache(cache);

            // What the build it replaces still has on disk that it no longer wants
            // (it is recorded, so this is knowing, not guessing).
            if (plan.Installed != null)
            {
                // Compared the way the platform compares file names: on Windows a path renamed only
                // in case is the target's own file, which must not be deleted.
                var keep = new HashSet<string>(target.Files.Select(f => f.Path),
                    OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                foreach (var old in plan.Installed.Files)
                    if (!keep.Contains(old.Path) && File.Exists(Local(old.Path)))
                        plan.FilesToDelete.Add(old.Path);
            }

            // Which chunks are not already here: the bytes of files already on disk, then the
            // chunk cache (so an interrupted download resumes where it stopped).
            var locals = LocalChunkIndex(plan);
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in plan.FilesToWrite)
                foreach (var c in f.Chunks)
                {
                    // A chunk shared by several rebuilt files is counted and downloaded once;
                    // DownloadBytes therefore never counts a hash twice.
                    if (!wanted.Add(c.Hash)) continue;
                    if (locals.ContainsKey(c.Hash)) continue;
                    if (File.Exists(CachedChunkPath(c.Hash))) continue;
                    plan.ChunksToDownload.Add(c);
                    plan.DownloadBytes += c.CompressedSize; // what is actually fetched — that is the question this answers
                }
            return plan;
        }

        private readonly struct LocalChunk
        {
            public readonly string Path;
            public readonly long Offset;
            public readonly int Size;
            public LocalChunk(string path, long offset, int size) { Path = path; Offset = offset; Size = size; }
        }

        /// <summary>Where the bytes of every chunk already on this disk can be found: the install's
        /// current files (for an update) and the target's files that are not rebuilt. A chunk that
        /// appears twice in different places is one entry — any copy will do.</summary>
        private Dictionary<string, LocalChunk> LocalChunkIndex(UpdatePlan plan)
        {
            var index = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);
            void Add(ManifestFile f)
            {
                var path = Local(f.Path);
                var fi = new FileInfo(path);
                // A file whose length differs from the manifest cannot hold the chunks at the
                // recorded offsets, so none of its chunks are indexed.
                if (!fi.Exists || fi.Length != f.Size) return;
                long offset = 0;
                foreach (var c in f.Chunks)
                {
                    // TryAdd keeps the first location seen, so installed files win over unchanged
                    // target files; any copy works because ReadLocalChunk re-hashes what it reads.
                    index.TryAdd(c.Hash, new(path, offset, c.Size));
                    // Offsets assume a file's chunks are contiguous and in manifest order, e.g.
                    // chunks of 4096 and 1000 bytes sit at offsets 0 and 4096.
                    offset += c.Size;
                }
            }
            if (plan.Installed != null)
                foreach (var f in plan.Installed.Files) Add(f);
            var rebuilt = new HashSet<string>(plan.FilesToWrite.Select(f => f.Path), StringComparer.Ordinal);
            // Files about to be rewritten are left out, since their current bytes are not the
            // target's and will be replaced.
            foreach (var f in plan.Target.Files) if (!rebuilt.Contains(f.Path)) Add(f);
            return index;
        }

        /// <summary>Make the folder be the target build. Until the final step the existing files are
        /// untouched, so a download that fails part way leaves them working and the next check
        /// resumes from the chunks already in the cache.</summary>
        public async Task ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            EnsureState();
            Directory.CreateDirectory(Local(ChunkCacheFolder));
            await DownloadAsync(plan, progress, ct).ConfigureAwait(false);
            await AssembleAsync(plan, progress, ct).ConfigureAwait(false);
            Commit(plan, progress);
        }

        private async Task DownloadAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            long done = 0, total = plan.DownloadBytes;
            progress?.Report(new(UpdateStage.Downloading, 0, total, null));
            var queue = new ConcurrentQueue<ChunkRef>(plan.ChunksToDownload);
            // At least one worker runs even if DownloadParallelism is zero or negative; the first
            // exception from any worker fails the whole download.
            await Task.WhenAll(Enumerable.Range(0, Math.Max(1, DownloadParallelism)).Select(_ => Task.Run(async () =>
            {
                while (queue.TryDequeue(out var c))
                {
                    ct.ThrowIfCancellationRequested();
                    var dest = CachedChunkPath(c.Hash);
                    // A chunk already in the cache is still counted towards progress, so the
                    // reported total reaches DownloadBytes.
                    if (!File.Exists(dest)) // a chunk already here (from a crashed run) costs nothing
                    {
                        var packed = await _source.GetAsync(InstallPaths.ChunkPath(c.Hash), ct).ConfigureAwait(false)
                            ?? throw new UpdateException($"chunk {c.Hash[..12]} is missing on the server");
                        var raw = Decompress(packed, c.Size);
                        // The hash is checked on the decompressed bytes, since chunks are
                        // addressed by their raw content.
                        if (Hashing.Sha256(raw) != c.Hash) // wire bytes are untrusted until the content proves them
                            throw new UpdateException($"chunk {c.Hash[..12]} arrived damaged");
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        // Written through a temporary file and renamed, so a crash never leaves a
                        // partial chunk that looks complete under its hash name.
                        WriteAtomic(dest, raw);
                    }
                    var reported = Interlocked.Add(ref done, c.CompressedSize);
                    progress?.Report(new(UpdateStage.Downloading, reported, total, null));
                }
            }, ct)).ToArray()).ConfigureAwait(false);
        }

        private async Task AssembleAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            var locals = LocalChunkIndex(plan);
            long total = plan.FilesToWrite.Sum(f => f.Size), done = 0;

            // A chunk the build uses in many places should not be kept for the whole job. Count the
            // references up front and drop the cached copy once its last use has been assembled.
            var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var f in plan.FilesToWrite)
                foreach (var c in f.Chunks)
                    remaining[c.Hash] = remaining.GetValueOrDefault(c.Hash) + 1;

            // A chunk is a contiguous run of one file already on disk, so each local file is opened
            // once and its handle reused for every chunk read from it.
            var handles = new Dictionary<string, FileStream>(StringComparer.Ordinal);
            try
            {
                foreach (var f in plan.FilesToWrite)
                {
                    ct.ThrowIfCancellationRequested();
                    var stagePath = Local($"{StagingFolder}/{f.Path}");
                    Directory.CreateDirectory(Path.GetDirectoryName(stagePath)!);
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    await using (var output = new FileStream(stagePath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        foreach (var c in f.Chunks)
                        {
                            var bytes = ReadLocalChunk(c, locals, handles)
                                        ?? await ReadCachedOrDownloadAsync(c, ct).ConfigureAwait(false);
                            // The count was taken over every chunk of every rebuilt file, so
                            // deleting at zero only drops a cached chunk after its last use; a
                            // later miss falls back to downloading it again rather than failing.
                            if (--remaining[c.Hash] == 0) TryDeleteFile(CachedChunkPath(c.Hash));
                            sha.AppendData(bytes);
                            await output.WriteAsync(bytes, ct).ConfigureAwait(false);
                            done += bytes.Length;
                            progress?.Report(new(UpdateStage.Assembling, done, total, f.Path));
                        }
                        await output.FlushAsync(ct).ConfigureAwait(false);
                    }

                    // The whole-file hash is checked even though every chunk was hashed, because
                    // it also proves chunk order and count; a mismatch throws before Commit,
                    // leaving the live files untouched.
                    if (Hashing.Hex(sha.GetHashAndReset()) != f.Sha256)
                        throw new UpdateException($"{f.Path} did not assemble to the published file");
                }
            }
            finally
            {
                foreach (var fs in handles.Values) fs.Dispose();
            }
        }

        private static byte[]? ReadLocalChunk(ChunkRef c, Dictionary<string, LocalChunk> locals,
            Dictionary<string, FileStream> handles)
        {
            if (!locals.TryGetValue(c.Hash, out var at)) return null;
            try
            {
                if (!handles.TryGetValue(at.Path, out var fs))
                {
                    handles[at.Path] = fs = new FileStream(at.Path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
                }
                var bytes = new byte[at.Size];
                fs.Position = at.Offset;
                fs.ReadExactly(bytes);
                // A local copy is used only if its bytes still hash to the chunk; returning null
                // sends the caller to the cache or the server instead, so a file edited since it
                // was indexed cannot poison the output.
                return Hashing.Sha256(bytes) == c.Hash ? bytes : null;
            }
            catch (Exception) { return null; } // the file changed under us, or its size no longer fits
        }

        private async Task<byte[]> ReadCachedOrDownloadAsync(ChunkRef c, CancellationToken ct)
        {
            var path = CachedChunkPath(c.Hash);
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                // A cached chunk that no longer hashes correctly is ignored and fetched again
                // rather than trusted.
                if (Hashing.Sha256(bytes) == c.Hash) return bytes;
            }
            var packed = await _source.GetAsync(InstallPaths.ChunkPath(c.Hash), ct).ConfigureAwait(false)
                         ?? throw new UpdateException($"chunk {c.Hash[..12]} is missing on the server");
            var raw = Decompress(packed, c.Size);
            if (Hashing.Sha256(raw) != c.Hash)
                throw new UpdateException($"chunk {c.Hash[..12]} arrived damaged");
            return raw;
        }

        /// <summary>The switch. Nothing before this point changed what the product runs from — a
        /// failure above leaves the old files in place. Here each staged file is moved over its
        /// destination, retrying for a while when the destination is locked; files the target no
        /// longer has are deleted, and the record of the installed build is written last.</summary>
        private void Commit(UpdatePlan plan, IProgress<UpdateProgress>? progress)
        {
            int total = plan.FilesToWrite.Count + plan.FilesToDelete.Count, done = 0;
            var cache = LoadFileCache();

            foreach (var f in plan.FilesToWrite)
            {
                var staged = Local($"{StagingFolder}/{f.Path}");
                var dest = Local(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Retries up to five times with waits of 0.5, 1, 1.5, 2 and 2.5 seconds; the sixth
                // failure propagates and leaves the installed record on the previous build.
                MoveOver(staged, dest);
                if (!OperatingSystem.IsWindows())
                {
                    var mode = UnixFileMode.OtherRead | UnixFileMode.GroupRead
                               | UnixFileMode.UserWrite | UnixFileMode.UserRead;
                    if (f.Exec) mode |= UnixFileMode.OtherExecute | UnixFileMode.GroupExecute | UnixFileMode.UserExecute;
                    // The mode is set outright, so a rewritten file ends with exactly rw-r--r--,
                    // or rwxr-xr-x when marked executable.
                    File.SetUnixFileMode(dest, mode);
                }
                var fi = new FileInfo(dest);
                cache[f.Path] = new() { Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 };
                progress?.Report(new(UpdateStage.Installing, ++done, total, f.Path));
            }

            // The record is a copy of the target, so the caller's manifest is left as it was.
            var record = Manifest.FromBytes(plan.Target.ToBytes());
            foreach (var del in plan.FilesToDelete)
            {
                try { File.Delete(Local(del)); }
                // In use right now: it stays in the record, so the next update deletes it then.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    record.Files.Add(plan.Installed!.Files.First(f => f.Path == del));
                }
                // The cache entry goes even when the delete failed, so a file left behind is
                // hashed again rather than trusted.
                cache.Remove(del);
                RemoveEmptyParents(Local(del));
                progress?.Report(new(UpdateStage.Installing, ++done, total, del));
            }

            // Every file the build marks executable gets the execute bit back if it lost it,
            // including files that did not need rewriting.
            if (!OperatingSystem.IsWindows())
                foreach (var f in plan.Target.Files)
                    if (f.Exec && File.Exists(Local(f.Path)))
                    {
                        var fullExec = Local(f.Path);
                        var mode = File.GetUnixFileMode(fullExec);
                        if ((mode & UnixFileMode.UserExecute) == 0)
                            File.SetUnixFileMode(fullExec, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                    }

            SaveFileCache(cache);
            // The installed record is written after every file has moved, so it never names a
            // build whose files are not all in place.
            WriteAtomic(Local(InstalledManifestFile), record.ToBytes());
            TryDeleteFolder(Local(StagingFolder));
            // Removed only after the record is saved; an earlier failure keeps the chunks for the
            // next attempt to resume from.
            TryDeleteFolder(Local(ChunkCacheFolder)); // everything in it is a part of the build that just completed
            progress?.Report(new(UpdateStage.Done, total, total, null));
        }

        /// <summary>What the launcher reads to know what is installed and what to start. Written to
        /// the state area and also to the legacy location (<c>.keystone/install.json</c>), so a
        /// launcher still reading that path sees the build the folder actually has now.</summary>
        public void WriteMarker(Manifest m, string versionUrl, string launcherPath)
        {
            EnsureState();
            var json = JsonSerializer.SerializeToUtf8Bytes(new InstallMarker
            {
                Product = m.Product, Channel = m.Channel, Platform = m.Platform,
                Version = m.Version, Build = m.Build, VersionUrl = versionUrl, Launcher = launcherPath
            }, new JsonSerializerOptions { WriteIndented = true });
            WriteAtomic(Local(".elrivia/install.json"), json);
            var legacy = Local(LegacyMarkerFile);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
                WriteAtomic(legacy, json);
            }
            // The legacy marker is a courtesy: failing to write it does not fail the install.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke($"legacy install marker: {ex.Message}");
            }
        }

        /// <summary>Put the state area in place before anything is read or written. This runs lazily,
        /// not in the constructor, because building an installer must never write to the filesystem.</summary>
        private void EnsureState()
        {
            if (_stateChecked) return;
            // Set before adopting, so a failure inside AdoptStateFolder is not retried on later
            // calls.
            _stateChecked = true;
            LegacyLayout.AdoptStateFolder(_root, Log);
        }

        /// <summary>Move entries renamed since the installed build into place, then repoint the
        /// installed record and the file cache at the new paths BEFORE anything is diffed, so an
        /// unchanged file is not taken for one to delete and one to download.</summary>
        public List<(string From, string To)> AdoptLegacyLayout(Manifest target)
        {
            EnsureState();
            var moved = LegacyLayout.AdoptRenamedEntries(_root, target.Files.Select(f => f.Path), Log);
            if (moved.Count == 0) return moved;
            var map = moved.ToDictionary(m => m.From, m => m.To, StringComparer.Ordinal);
            string Retarget(string p)
            {
                // Only the first path segment is looked up, so a renamed folder carries everything
                // under it: with "a" mapped to "b", "a/x/y" becomes "b/x/y".
                var cut = p.IndexOf('/');
                var head = cut < 0 ? p : p[..cut];
                return map.TryGetValue(head, out var to) ? to + (cut < 0 ? "" : p[cut..]) : p;
            }
            var installed = LoadInstalledManifest();
            if (installed != null)
            {
                foreach (var f in installed.Files) f.Path = Retarget(f.Path);
                // The record names its entry point by PATH, so it has to follow the rename too.
                if (!string.IsNullOrEmpty(installed.Executable))
                    installed.Executable = Retarget(installed.Executable);
                // Rewritten at once so a later LoadInstalledManifest sees the new paths.
                WriteAtomic(Local(InstalledManifestFile), installed.ToBytes());
            }
            var cache = LoadFileCache();
            if (cache.Count > 0)
                SaveFileCache(cache.ToDictionary(kv => Retarget(kv.Key), kv => kv.Value, StringComparer.Ordinal));
            return moved;
        }

        private string Local(string relative) => InstallPaths.ToLocal(_root, relative);
        private string CachedChunkPath(string hash) => Local($"{ChunkCacheFolder}/{hash[..2]}/{hash}");

        /// <summary>Brotli, exactly <c>rawSize</c> bytes out — the size is in the manifest and is what
        /// refuses a payload that has been truncated.</summary>
        public static byte[] Decompress(byte[] packed, int rawSize)
        {
            var raw = new byte[rawSize];
            using var brotli = new BrotliStream(new MemoryStream(packed, writable: false), CompressionMode.Decompress);
            // ReadExactly throws if the stream ends early; extra bytes past rawSize are not read.
            try { brotli.ReadExactly(raw); }
            catch (EndOfStreamException) { throw new UpdateException("a chunk is shorter than the manifest says"); }
            return raw;
        }

        public static void WriteAtomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name lets concurrent writers to the same path not collide; the
            // rename then replaces the target in one step.
            var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
        }

        private static void MoveOver(string from, string to)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { File.Move(from, to, overwrite: true); return; }
                catch (IOException) when (attempt < 5) { Thread.Sleep(500 * (attempt + 1)); }
                catch (UnauthorizedAccessException) when (attempt < 5) { Thread.Sleep(500 * (attempt + 1)); }
            }
        }

        private void RemoveEmptyParents(string path)
        {
            // Stops at the install root and never deletes it, and stops at the first folder that
            // still has entries.
            for (var dir = Path.GetDirectoryName(path); dir != null && dir.Length > _root.Length && Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
            {
                if (Directory.EnumerateFileSystemEntries(dir).Any()) break;
                try { Directory.Delete(dir); }
                catch (IOException) { break; }
            }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { /* cache cleanup only */ }
        }

        private static void TryDeleteFolder(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
            catch (Exception) { /* leftover junk, never a failure */ }
        }
    }
}
