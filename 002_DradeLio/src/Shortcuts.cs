/*
 * Puts launcher shortcuts on the desktop and in the application menu, choosing how by operating
 * system; on any other platform Ensure does nothing. On Linux it writes the icon from the app's
 * embedded asset into Home once, then writes a .desktop entry under the XDG data folder. On
 * Windows it deletes the shortcuts with the legacy name and runs PowerShell once per shortcut to
 * create it. Every failure is logged rather than thrown.
 */
namespace DradeLio;

/// <summary>
/// Adds the launcher to the user's desktop and start menu. On Linux a .desktop entry
/// and its icon do the job; on Windows start-menu and desktop shortcuts are written.
/// Shortcuts left by the pre-rebrand launcher are removed.
/// </summary>
public static class Shortcuts
{
    public const string Name = "Elrivia Online";
    private const string LegacyName = "Keystone Kingdoms";

    public static void Ensure(LauncherEnv env)
    {
        // Any exception ends up here and is only logged, so a missing shortcut never stops the
        // caller.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Windows(env);
            }
            else if (OperatingSystem.IsLinux())
            {
                Linux(env);
            }
        }
        catch (Exception ex)
        {
            env.Log("shortcuts: " + ex.Message);
        }
    }

    private static void Linux(LauncherEnv env)
    {
        var icon = Path.Combine(env.Home, "icon.png");
        // The icon is only written when absent, so an existing icon.png in Home is kept as it is.
        if (!File.Exists(icon))
        {
            using var embedded = Avalonia.Platform.AssetLoader.Open(new Uri("avares://DradeLio/Assets/icon.png"));
            using var outFile = File.Create(icon);
            embedded.CopyTo(outFile);
        }

        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // When XDG_DATA_HOME is unset or empty, the standard default of ~/.local/share is used.
        if (string.IsNullOrEmpty(data))
        {
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }
        var applications = Path.Combine(data, "applications");
        Directory.CreateDirectory(applications);

        var entry = Path.Combine(applications, "elrivia-online.desktop");
        var stale = Path.Combine(applications, "keystone-kingdoms.desktop");
        // The old entry is deleted only if its text names the legacy launcher, so an unrelated
        // file with the same name stays.
        if (File.Exists(stale) && File.ReadAllText(stale).Contains(Elrivia.Update.LegacyLayout.LegacyLauncherName))
        {
            File.Delete(stale);
        }
        // The entry is rewritten on every call so Exec follows the current install path. The path
        // is quoted so spaces in it still work.
        File.WriteAllText(entry,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            "Name=" + Name + "\n" +
            "Comment=Install, update and play Elrivia Online\n" +
            "Exec=\"" + env.InstalledLauncherPath + "\"\n" +
            "Icon=" + icon + "\n" +
            "Terminal=false\n" +
            "Categories=Game;RolePlaying;\n" +
            "StartupWMClass=DradeLio\n");
        if (!OperatingSystem.IsWindows())
        {
            // The mode gives the owner read, write and execute, and everyone else read only.
            File.SetUnixFileMode(entry,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
    }

    private static void Windows(LauncherEnv env)
    {
        var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk");
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk");

        // The old launcher named its shortcut after the old game name; retire those rather
        // than leaving a second entry behind.
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            // The legacy shortcut is removed from both the start menu and the desktop.
            var stale = Path.Combine(Environment.GetFolderPath(folder), LegacyName + ".lnk");
            if (File.Exists(stale))
            {
                File.Delete(stale);
            }
        }
        foreach (var link in new[] { startMenu, desktop })
        {
            // Each path is put inside a PowerShell single-quoted literal, where a ' is written as
            // '', so a quote in a path cannot end the string early.
            var script = "$s=(New-Object -ComObject WScript.Shell).CreateShortcut('" + link.Replace("'", "''") + "');" +
                         "$s.TargetPath='" + env.InstalledLauncherPath.Replace("'", "''") + "';" +
                         "$s.WorkingDirectory='" + env.Home.Replace("'", "''") + "';" +
                         "$s.Description='Install, update and play Elrivia Online';" +
                         "$s.Save()";
            var startInfo = new System.Diagnostics.ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", script },
            };
            using var process = System.Diagnostics.Process.Start(startInfo);
            // Start can return null. Waiting, for at most 15 s each, runs the two shortcut scripts
            // one after the other.
            process?.WaitForExit(15_000);
        }
    }
}
