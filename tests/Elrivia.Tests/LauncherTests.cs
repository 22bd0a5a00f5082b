using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using DradeLio;
using Elrivia.Update;

namespace Elrivia.Tests;

public class LauncherTests
{
    [Fact]
    public void Cli_installs_the_game_into_the_settings_folder_then_is_up_to_date()
    {
        using var s = new LauncherScratch();
        var (code, output) = s.Run("--cli");
        Assert.True(code == 0, output);
        Assert.Contains("installed", output);
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestStore.RepoRoot, "stubs", "game", "ElriviaOnline.x86_64")),
            File.ReadAllBytes(Path.Combine(s.Game, "ElriviaOnline.x86_64")));
        Assert.Contains("\"product\": \"game\"", File.ReadAllText(Path.Combine(s.Game, ".elrivia", "install.json")));

        Assert.Contains("up to date", s.Run("--cli").Output);
    }

    [Fact]
    public void Cli_install_server_goes_to_home_and_an_unknown_product_exits_2()
    {
        using var s = new LauncherScratch();
        s.Store.Publish(Path.Combine(TestStore.RepoRoot, "stubs", "game"), 1, product: "server", platform: RuntimeInformation.RuntimeIdentifier);
        Assert.Equal(0, s.Run("--cli", "--install", "server").Code);
        Assert.True(File.Exists(Path.Combine(s.Home, "server", "ElriviaOnline_Data", "level0.txt")));

        var (code, output) = s.Run("--cli", "--install", "nonsense");
        Assert.Equal(2, code);
        Assert.Contains("error: --install takes game or server", output);
    }

    [Fact]
    public void Cli_verify_repairs_a_damaged_file_and_play_starts_the_game()
    {
        using var s = new LauncherScratch();
        s.Run("--cli");
        var data = Path.Combine(s.Game, "ElriviaOnline_Data", "level0.txt");
        var good = File.ReadAllBytes(data);
        var stamp = File.GetLastWriteTimeUtc(data);
        File.WriteAllBytes(data, good.Select(b => (byte)(b ^ 1)).ToArray());
        File.SetLastWriteTimeUtc(data, stamp);

        Assert.Contains("up to date", s.Run("--cli").Output);
        Assert.Contains("1 files to write", s.Run("--cli", "--verify", "--play").Output);
        Assert.Equal(good, File.ReadAllBytes(data));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(s.Game, "played.log")), 5000));
    }

    [Fact]
    public void Cli_against_an_unreachable_server_fails_with_a_message()
    {
        using var s = new LauncherScratch(serve: false);
        var (code, output) = s.Run("--cli");
        Assert.Equal(1, code);
        Assert.Contains("error: could not fetch", output);
    }

    [Fact]
    public async Task A_copy_run_from_elsewhere_installs_the_published_launcher_into_home()
    {
        using var s = new LauncherScratch();
        var build = s.Store.Dir("launcher");
        File.WriteAllBytes(Path.Combine(build, "DradeLio"), TestStore.Random(5000));
        s.Store.Publish(build, 7, product: "launcher", platform: RuntimeInformation.RuntimeIdentifier, exe: "DradeLio");
        var env = new LauncherEnv([]);

        Assert.False(await SelfUpdater.EnsureAsync(env, env.CreateSource(), [], default));
        Assert.Equal(File.ReadAllBytes(Path.Combine(build, "DradeLio")), File.ReadAllBytes(env.InstalledLauncherPath));
        Assert.True(File.GetUnixFileMode(env.InstalledLauncherPath).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void A_keystone_home_is_merged_and_the_game_folder_follows()
    {
        using var s = new LauncherScratch();
        File.Delete(Path.Combine(s.Home, "settings.json"));
        var legacy = Path.Combine(s.Data, "KeystoneKingdoms");
        TestStore.Write(Path.Combine(legacy, "games", "main", "KeystoneKingdoms.x86_64"), [1]);
        File.WriteAllText(Path.Combine(legacy, "settings.json"), $"{{\"GameFolder\": \"{legacy}/games/main\", \"CloseOnPlay\": true}}");
        File.WriteAllBytes(Path.Combine(legacy, "KeystoneLauncher"), [2]);

        var env = new LauncherEnv([]);

        Assert.Equal(Path.Combine(s.Home, "games", "main"), env.Settings.GameFolder);
        Assert.True(env.Settings.CloseOnPlay);
        Assert.True(File.Exists(Path.Combine(s.Home, "games", "main", "KeystoneKingdoms.x86_64")));
        Assert.True(File.Exists(Path.Combine(legacy, "KeystoneLauncher")));
        Assert.Equal(Path.Combine(legacy, "KeystoneLauncher"), env.LegacyLauncherPath);
        // A file that stayed in the old home is found where it is, like a build that was not moved.
        Assert.Equal(env.LegacyLauncherPath, LegacyLayout.Rebase(env.LegacyLauncherPath, legacy, env.Home));
        Assert.Contains("games/main", File.ReadAllText(Path.Combine(s.Home, "settings.json")).Replace('\\', '/'));
    }

    [AvaloniaFact]
    public void Shortcuts_write_a_desktop_entry_for_the_installed_launcher()
    {
        using var s = new LauncherScratch(serve: false);
        var env = new LauncherEnv([]);
        Shortcuts.Ensure(env);
        var entry = File.ReadAllText(Path.Combine(s.Data, "applications", "elrivia-online.desktop"));
        Assert.Contains($"Exec=\"{env.InstalledLauncherPath}\"", entry);
        Assert.True(File.Exists(Path.Combine(s.Home, "icon.png")));
    }
}
