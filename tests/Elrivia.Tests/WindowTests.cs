/*
 * Drives the launcher's MainWindow in a headless Avalonia session and checks it through the text
 * it shows and the label on its main button. Each test creates a LauncherScratch that supplies the
 * game folder, opens a window and polls with Until, because installs and update checks finish
 * asynchronously. One test walks install, a cancelled verify, retry and play. The other installs
 * through the CLI first, then points the launcher at a down server and expects Play to stay on
 * offer.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DradeLio;

namespace Elrivia.Tests;

public class WindowTests
{
    /// <summary>
    /// Polls every 20 ms for up to 30 seconds and returns false on timeout, so the caller's
    /// assertion can print the window's text.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); !condition(); await Task.Delay(20))
            if (DateTime.UtcNow > end) return false;
        return true;
    }

    /// <summary>
    /// Collects the text of every TextBlock in the window's logical tree, for waiting on and for
    /// failure messages.
    /// </summary>
    private static List<string?> Texts(Window w) => w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    /// <summary>
    /// The main action button is the one carrying the "main" class; the tests read its label as it
    /// moves between states such as Retry and Play.
    /// </summary>
    private static Button MainButton(Window w) => w.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("main"));

    [AvaloniaFact]
    public async Task The_window_installs_the_game_then_plays_it()
    {
        using var s = new LauncherScratch();
        var window = new MainWindow(new LauncherEnv([]), []);
        window.Show();

        Assert.True(await Until(() => Texts(window).Contains("Install Elrivia Online")), string.Join(" | ", Texts(window)));
        Assert.True(await Until(() => Texts(window).Contains("Realm online · 0 Novocastrians")));
        Assert.Contains("What's new · 1.1", Texts(window));
        // Clicking the main button while it offers the install starts the download; the wait then
        // expects "Ready to play" and a file from the build.
        MainButton(window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await Until(() => Texts(window).Contains("Ready to play")), string.Join(" | ", Texts(window)));
        Assert.True(File.Exists(Path.Combine(s.Game, "ElriviaOnline_Data", "level0.txt")));

        // Cancel while the check is fetching the manifest: the button offers Retry, which checks again.
        window.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == "Verify files").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        MainButton(window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await Until(() => (string?)MainButton(window).Content == "Retry"), string.Join(" | ", Texts(window)));
        MainButton(window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await Until(() => (string?)MainButton(window).Content == "Play"), string.Join(" | ", Texts(window)));

        MainButton(window).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await Until(() => File.Exists(Path.Combine(s.Game, "played.log"))));
        window.Close();
    }

    [AvaloniaFact]
    public async Task With_the_game_installed_and_the_server_down_the_window_still_offers_play()
    {
        using var s = new LauncherScratch();
        // Off the UI thread: the CLI blocks on its own work.
        Assert.Equal(0, (await Task.Run(() => s.Run("--cli"))).Code);
        // Points the launcher at an address this test treats as a server that is down.
        s.PointAt("http://127.0.0.1:9/");
        var window = new MainWindow(new LauncherEnv([]), []);
        window.Show();

        Assert.True(await Until(() => Texts(window).Contains("Ready to play") && (string?)MainButton(window).Content == "Play"),
            string.Join(" | ", Texts(window)));
        // The failed check shows as a message while the existing install still offers Play.
        Assert.Contains(Texts(window), t => t?.StartsWith("Couldn't check for updates") == true);
        window.Close();
    }
}
