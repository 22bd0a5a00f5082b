/*
 * Exercises the update pipeline end to end against a throwaway store. Builds are published into
 * signed manifests and hash-named chunks, then a game folder is installed or updated from a folder
 * or HTTP source. Each test builds its own TestStore and publishes one or more builds, then drives
 * Installer through plan and apply, or calls Publisher, ManifestSigner and P256 directly.
 * Assertions compare installed bytes and file modes with the build folder, and count ChunksFetched
 * on a fresh source to prove what was reused rather than downloaded.
 */
using System.Text;
using Elrivia.Update;

namespace Elrivia.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Publish_then_install_over_http_reproduces_the_folder()
    {
        // Disposing TestStore at the end keeps each test's store, build and game folders apart
        // from every other test.
        using var t = new TestStore();
        var build = t.Dir("build");
        TestStore.Write(Path.Combine(build, "ElriviaOnline.x86_64"), Encoding.ASCII.GetBytes("#!/bin/sh\n"));
        // Marks the binary executable so the later assertions can check that the bit carries over
        // for it and not for data files.
        File.SetUnixFileMode(Path.Combine(build, "ElriviaOnline.x86_64"), (UnixFileMode)0b111_101_101);
        TestStore.Write(Path.Combine(build, "ElriviaOnline_Data", "level0"), TestStore.Random(700_000));
        // The assertions below expect this DoNotShip folder to be left out of the installed game.
        TestStore.Write(Path.Combine(build, "ElriviaOnline_BurstDebugInformation_DoNotShip", "x.pdb"), [1]);
        t.Publish(build, 1, exe: "ElriviaOnline.x86_64");

        var game = Path.Combine(t.Root, "game");
        // The store is served over a local HTTP endpoint and the source is rooted at its updates/
        // path, covering the same install through HttpContentSource instead of FolderSource.
        var source = new HttpContentSource(t.Serve() + "updates/");
        var manifest = await t.InstallAsync(source, game);
        // The assertions below expect the marker to hold the build number and to be written with
        // identical text under both .elrivia and .keystone.
        new Installer(source, game).WriteMarker(manifest, source.PublicUrl(InstallPaths.VersionPath("alpha", "game", TestStore.Platform)), "/launcher");

        Assert.Equal(File.ReadAllBytes(Path.Combine(build, "ElriviaOnline_Data", "level0")), File.ReadAllBytes(Path.Combine(game, "ElriviaOnline_Data", "level0")));
        Assert.True(File.GetUnixFileMode(Path.Combine(game, "ElriviaOnline.x86_64")).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.GetUnixFileMode(Path.Combine(game, "ElriviaOnline_Data", "level0")).HasFlag(UnixFileMode.UserExecute));
        Assert.False(Directory.Exists(Path.Combine(game, "ElriviaOnline_BurstDebugInformation_DoNotShip")));
        Assert.Contains("\"build\": 1", File.ReadAllText(Path.Combine(game, ".elrivia", "install.json")));
        Assert.Equal(File.ReadAllText(Path.Combine(game, ".elrivia", "install.json")), File.ReadAllText(Path.Combine(game, ".keystone", "install.json")));

        // The fast path trusts an unchanged stat; only a full verify finds a same-size edit.
        var installer = new Installer(source, game);
        var level0 = Path.Combine(game, "ElriviaOnline_Data", "level0");
        var stamp = File.GetLastWriteTimeUtc(level0);
        // Overwrites the first byte in place without changing the length, then restores the old
        // timestamp, so size and modification time both still match.
        using (var f = File.OpenWrite(level0)) f.WriteByte(0);
        File.SetLastWriteTimeUtc(level0, stamp);
        // With full verify off, the plan reports UpToDate despite the edit, because only the stat
        // is compared.
        Assert.True((await installer.PlanAsync(manifest, false, null, default)).UpToDate);
        // With full verify on, every file is hashed, so exactly the edited file is planned for
        // writing.
        var repair = await installer.PlanAsync(manifest, true, null, default);
        Assert.Equal(["ElriviaOnline_Data/level0"], repair.FilesToWrite.Select(f => f.Path));
    }

    [Fact]
    public async Task A_new_build_downloads_only_the_changed_chunks_and_deletes_dropped_files()
    {
        using var t = new TestStore();
        var build = t.Dir("build");
        // 12 MiB of random data, which the test later expects to be split into at least six
        // chunks.
        var big = TestStore.Random(12 << 20);
        TestStore.Write(Path.Combine(build, "big.bin"), big);
        TestStore.Write(Path.Combine(build, "old.txt"), [1, 2, 3]);
        t.Publish(build, 1);
        var game = Path.Combine(t.Root, "game");
        await t.InstallAsync(new FolderSource(t.Store), game);

        // Inserts 100 random bytes after the first 1000, shifting every later byte. Fetching only
        // one or two chunks afterwards holds only if chunk boundaries follow content rather than
        // fixed offsets.
        TestStore.Write(Path.Combine(build, "big.bin"), [.. big[..1000], .. TestStore.Random(100), .. big[1000..]]);
        File.Delete(Path.Combine(build, "old.txt"));
        var second = t.Publish(build, 2);
        // A fresh source, so ChunksFetched counts only this second update.
        var source = new FolderSource(t.Store);
        await t.InstallAsync(source, game);

        Assert.True(second.Files[0].Chunks.Count >= 6);
        Assert.InRange(source.ChunksFetched, 1, 2);
        Assert.Equal(File.ReadAllBytes(Path.Combine(build, "big.bin")), File.ReadAllBytes(Path.Combine(game, "big.bin")));
        // old.txt was dropped from build 2, so the update must delete it from the game folder.
        Assert.False(File.Exists(Path.Combine(game, "old.txt")));
    }

    [Fact]
    public async Task Tampered_foreign_or_damaged_updates_are_refused_and_leave_the_install_alone()
    {
        using var t = new TestStore();
        var build = t.Dir("build");
        TestStore.Write(Path.Combine(build, "a.bin"), TestStore.Random(1000));
        t.Publish(build, 1);
        var game = Path.Combine(t.Root, "game");
        await t.InstallAsync(new FolderSource(t.Store), game);
        var installed = File.ReadAllBytes(Path.Combine(game, "a.bin"));
        TestStore.Write(Path.Combine(build, "a.bin"), TestStore.Random(1000));
        var manifest = t.Publish(build, 2);
        // Maps a file name into the live channel folder for alpha/game on the test platform.
        string Current(string file) => Path.Combine(t.Store, "alpha", "game", TestStore.Platform, file);

        // Damaged chunk: the apply fails before anything live is touched.
        var chunk = InstallPaths.ToLocal(t.Store, InstallPaths.ChunkPath(manifest.Files[0].Chunks[0].Hash));
        var packed = File.ReadAllBytes(chunk);
        // Overwrites the chunk with build 1's first chunk, so the data is a real chunk whose
        // content no longer matches the hash in its name.
        File.WriteAllBytes(chunk, File.ReadAllBytes(InstallPaths.ToLocal(t.Store, InstallPaths.ChunkPath(
            Manifest.FromBytes(File.ReadAllBytes(Current("history/1.json"))).Files[0].Chunks[0].Hash))));
        await Assert.ThrowsAsync<UpdateException>(() => t.InstallAsync(new FolderSource(t.Store), game));
        Assert.Equal(installed, File.ReadAllBytes(Path.Combine(game, "a.bin")));
        // Restores the chunk so the later cases fail only for their own reason.
        File.WriteAllBytes(chunk, packed);

        // Another flavour's manifest, correctly signed, served under this flavour's address.
        Directory.CreateDirectory(Path.Combine(t.Store, "alpha", "game", "win-x64"));
        foreach (var f in new[] { "manifest.json", "manifest.json.sig" })
            File.Copy(Current(f), Path.Combine(t.Store, "alpha", "game", "win-x64", f));
        // Asking for win-x64 must fail because the manifest names the test platform, even though
        // its signature checks out.
        await Assert.ThrowsAsync<UpdateException>(() => t.InstallAsync(new FolderSource(t.Store), game, "win-x64"));

        // Signed by a key the launcher does not trust.
        var json = File.ReadAllBytes(Current("manifest.json"));
        // A fresh key signs the genuine bytes, so refusal shows the signature is checked against
        // the trusted key and not merely for validity.
        File.WriteAllText(Current("manifest.json.sig"), ManifestSigner.Sign(json, ManifestSigner.CreateKey().privatePem));
        await Assert.ThrowsAsync<UpdateException>(() => t.InstallAsync(new FolderSource(t.Store), game));

        // Tampered after signing.
        File.WriteAllText(Current("manifest.json.sig"), ManifestSigner.Sign(json, TestStore.DevKey));
        // The edit relies on compact JSON containing "build":2. If Replace matched nothing, the
        // bytes would still match the signature and the install would not throw.
        File.WriteAllBytes(Current("manifest.json"), Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(json).Replace("\"build\":2", "\"build\":3")));
        await Assert.ThrowsAsync<UpdateException>(() => t.InstallAsync(new FolderSource(t.Store), game));
        // After every refusal, the installed file still holds build 1's bytes.
        Assert.Equal(installed, File.ReadAllBytes(Path.Combine(game, "a.bin")));
    }

    [Fact]
    public void A_new_key_signs_and_the_portable_P256_check_agrees()
    {
        // CreateKey yields the private PEM and a Base64 public key, and PublicKeyOf must derive
        // the same public key from the PEM.
        var (pem, key) = ManifestSigner.CreateKey();
        Assert.Equal(key, ManifestSigner.PublicKeyOf(pem));
        var data = Encoding.UTF8.GetBytes("{\"build\":1}");
        var sig = Convert.FromBase64String(ManifestSigner.Sign(data, pem));
        // P256.Verify must accept ManifestSigner's signature on the signed bytes and reject it on
        // a changed payload.
        Assert.True(P256.Verify(data, sig, Convert.FromBase64String(key)));
        Assert.False(P256.Verify(Encoding.UTF8.GetBytes("{\"build\":2}"), sig, Convert.FromBase64String(key)));
    }

    [Fact]
    public async Task An_interrupted_apply_resumes_from_the_chunk_cache()
    {
        using var t = new TestStore();
        var build = t.Dir("build");
        TestStore.Write(Path.Combine(build, "big.bin"), TestStore.Random(10 << 20));
        var manifest = t.Publish(build, 1);
        var game = Path.Combine(t.Root, "game");
        var total = manifest.Files[0].Chunks.Count;

        // With one download at a time and the source failing after three chunks, exactly three
        // chunks reach the cache before the apply throws.
        var failing = new Installer(new FolderSource(t.Store, failAfterChunks: 3), game) { DownloadParallelism = 1 };
        await Assert.ThrowsAsync<UpdateException>(async () =>
            await failing.ApplyAsync(await failing.PlanAsync(manifest, false, null, default), null, default));
        // The failed apply leaves no partial file in the game folder.
        Assert.False(File.Exists(Path.Combine(game, "big.bin")));

        var source = new FolderSource(t.Store);
        await t.InstallAsync(source, game);
        // Only the chunks the failed run did not cache are fetched; a ten-chunk file, for example,
        // would fetch seven.
        Assert.Equal(total - 3, source.ChunksFetched);
        Assert.Equal(File.ReadAllBytes(Path.Combine(build, "big.bin")), File.ReadAllBytes(Path.Combine(game, "big.bin")));
    }

    [Fact]
    public void Rollback_repoints_the_channel_and_prune_frees_only_unreferenced_chunks()
    {
        using var t = new TestStore();
        var build = t.Dir("build");
        TestStore.Write(Path.Combine(build, "a.bin"), TestStore.Random(1000));
        // Two builds with different random content give two distinct chunks in the store.
        var first = t.Publish(build, 9);
        TestStore.Write(Path.Combine(build, "a.bin"), TestStore.Random(1000));
        t.Publish(build, 10);

        // Rollback points the channel back at build 9, and the fetched manifest must report 9.
        Publisher.Rollback(t.Store, "alpha", "game", TestStore.Platform, 9);
        var source = new FolderSource(t.Store);
        Assert.Equal(9, new Installer(source, t.Dir("x")).FetchManifestAsync("alpha", "game", TestStore.Platform, default).Result.Build);

        // The newest build in history is 10, not "9.json", the last name in text order.
        Assert.Equal(0, Publisher.Prune(t.Store, 1, dryRun: false, null));
        var chunks = () => Directory.GetFiles(Path.Combine(t.Store, "chunks"), "*", SearchOption.AllDirectories).Length;
        // A dry run reports chunks it would free but deletes none, so two remain.
        Assert.True(Publisher.Prune(t.Store, 0, dryRun: true, null) > 0);
        Assert.Equal(2, chunks());
        Publisher.Prune(t.Store, 0, dryRun: false, null);
        // The real prune keeps only build 9's chunk, the one the channel now points at.
        Assert.Equal(1, chunks());
        Assert.True(File.Exists(InstallPaths.ToLocal(t.Store, InstallPaths.ChunkPath(first.Files[0].Chunks[0].Hash))));
    }

    [Fact]
    public async Task A_keystone_folder_is_carried_to_the_new_names_without_downloading()
    {
        using var t = new TestStore();
        var old = t.Dir("old");
        var data = TestStore.Random(300_000);
        TestStore.Write(Path.Combine(old, "KeystoneKingdoms_Data", "level0"), data);
        TestStore.Write(Path.Combine(old, "KeystoneKingdoms.x86_64"), [7]);
        t.Publish(old, 1);
        var game = Path.Combine(t.Root, "game");
        await t.InstallAsync(new FolderSource(t.Store), game);
        // Moves the marker folder to .keystone, so the install looks like one made under the old
        // names.
        Directory.Move(Path.Combine(game, ".elrivia"), Path.Combine(game, ".keystone"));

        var build = t.Dir("build");
        // The same bytes now live under new names, so they can be found locally by hash instead of
        // downloaded.
        TestStore.Write(Path.Combine(build, "ElriviaOnline_Data", "level0"), data);
        TestStore.Write(Path.Combine(build, "ElriviaOnline.x86_64"), [7]);
        t.Publish(build, 2);
        var source = new FolderSource(t.Store);
        await t.InstallAsync(source, game);

        // Nothing is fetched, the data lands at the new path, the old folder is gone and the
        // marker is back under .elrivia.
        Assert.Equal(0, source.ChunksFetched);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(game, "ElriviaOnline_Data", "level0")));
        Assert.False(Directory.Exists(Path.Combine(game, "KeystoneKingdoms_Data")));
        Assert.True(File.Exists(Path.Combine(game, ".elrivia", "installed-manifest.json")));
    }

    [Fact]
    public void Manifests_with_unsafe_or_duplicate_paths_are_refused()
    {
        // Builds a minimal manifest around the given paths with a placeholder hash of 64
        // characters.
        static Manifest With(params string[] paths) => new()
        {
            Product = "game", Platform = "p", Build = 1,
            Files = paths.Select(p => new ManifestFile { Path = p, Sha256 = new string('a', 64) }).ToList(),
        };
        With("a/b", "c").Validate();
        // Each path that climbs out of the folder, is absolute, is not normalised, uses a
        // backslash, names a drive or is empty must be refused.
        foreach (var bad in new[] { "../x", "/etc/passwd", "a/../../x", "a//b", "a/./b", "a\\b", "C:x", "" })
            Assert.Throws<UpdateException>(() => With(bad).Validate());
        // Paths that differ only in letter case count as duplicates.
        Assert.Throws<UpdateException>(() => With("Data/x", "data/X").Validate());
    }
}
