using Elrivia.StandIn;
using Elrivia.Update;
using Microsoft.AspNetCore.Builder;

// Tests share HOME, PATH and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elrivia.Tests;

/// <summary>A scratch folder with a store in it, published to with the development key and served by the stand-in server.</summary>
public sealed class TestStore : IDisposable
{
    public static readonly string RepoRoot = FindRoot(AppContext.BaseDirectory);
    public static readonly string DevKey = File.ReadAllText(Path.Combine(RepoRoot, "stubs", "dev-signing-key.pem"));
    public const string Platform = "linux-x64";

    public readonly string Root = Directory.CreateTempSubdirectory("elrivia-test-").FullName;
    public string Store => Path.Combine(Root, "store");
    private WebApplication? _server;

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public Manifest Publish(string from, long build, string product = "game", string platform = Platform, string? exe = null) =>
        Publisher.Publish(new PublishOptions
        {
            BuildFolder = from, StoreFolder = Store, Platform = platform, Product = product, Build = build,
            Version = "1." + build, Executable = exe!, PrivateKeyPem = DevKey, Log = _ => { },
        }).Manifest;

    /// <summary>The stand-in server's base address for the store.</summary>
    public string Serve()
    {
        // Started off the calling thread, which may be a UI thread that its continuations would wait for.
        _server ??= Task.Run(() => StandInServer.Start(Store)).Result;
        return _server.Urls.First() + "/";
    }

    public async Task<Manifest> InstallAsync(IContentSource source, string folder, string platform = Platform)
    {
        var installer = new Installer(source, folder);
        var manifest = await installer.FetchManifestAsync("alpha", "game", platform, default);
        await installer.ApplyAsync(await installer.PlanAsync(manifest, false, null, default), null, default);
        return manifest;
    }

    public static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    // Seeded afresh by each test's store, so a test chunks the same bytes on every run.
    private static Random _bytes = new(1);
    public TestStore() => _bytes = new(1);

    public static byte[] Random(int size)
    {
        var bytes = new byte[size];
        _bytes.NextBytes(bytes);
        return bytes;
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "Elrivia.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public void Dispose()
    {
        if (_server != null) Task.Run(() => _server.StopAsync()).Wait();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>The store folder read straight from disk, counting requests and failing after a given number of chunks.</summary>
public sealed class FolderSource(string store, int failAfterChunks = int.MaxValue) : IContentSource
{
    public int ChunksFetched;

    public Task<byte[]> GetAsync(string relativePath, CancellationToken ct)
    {
        if (relativePath.StartsWith("chunks/") && Interlocked.Increment(ref ChunksFetched) > failAfterChunks)
            throw new UpdateException("connection lost");
        var path = InstallPaths.ToLocal(store, relativePath);
        return Task.FromResult(File.Exists(path) ? File.ReadAllBytes(path) : null!);
    }

    public string PublicUrl(string relativePath) => "file://" + relativePath;
}
