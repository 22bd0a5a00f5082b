using System.Runtime.InteropServices;
using System.Text.Json;
using DradeLio;

namespace Elrivia.Tests;

/// <summary>A launcher HOME in a scratch folder, its settings pointing at a stand-in server with the stand-in game published.</summary>
public sealed class LauncherScratch : IDisposable
{
    public readonly TestStore Store = new();
    public readonly string Data;
    public string Home => Path.Combine(Data, "ElriviaOnline");
    public string Game => Path.Combine(Home, "game");

    public LauncherScratch(bool serve = true)
    {
        Data = Store.Dir("data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Store.Publish(Path.Combine(TestStore.RepoRoot, "stubs", "game"), 1, platform: RuntimeInformation.RuntimeIdentifier, exe: "ElriviaOnline.x86_64");
        // Port 9 (discard) has nothing listening on this machine: an unreachable server.
        PointAt(serve ? Store.Serve() : "http://127.0.0.1:9/");
    }

    public void PointAt(string server)
    {
        Directory.CreateDirectory(Home);
        File.WriteAllText(Path.Combine(Home, "settings.json"), JsonSerializer.Serialize(new
        {
            UpdateUrl = server + "updates/", AccountsUrl = server + "accounts/", StatusUrl = server + "status.json",
        }));
    }

    /// <summary>Program.Main with the console captured.</summary>
    public (int Code, string Output) Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var captured = new StringWriter();
        // --cli prints progress from the thread pool (Progress<T>), so a last line can still be
        // written while the output is read: the synchronized writer's lock keeps the two apart.
        var synced = TextWriter.Synchronized(captured);
        Console.SetOut(synced);
        Console.SetError(synced);
        try { var code = DradeLio.Program.Main(args); lock (synced) return (code, captured.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Store.Dispose();
    }
}
