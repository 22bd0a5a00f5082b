using Elrivia.Update;

namespace DradeLio;

/// <summary>
/// Keeps the launcher program itself current. The launcher is its own product, a
/// one-file manifest on the channel and platform, and on every start it makes sure the
/// launcher installed in HOME is the most recent one published.
///
/// <list type="number">
/// <item><description>
///   A copy running from elsewhere writes the published build over the copy in HOME
///   and carries on.
/// </description></item>
/// <item><description>
///   The copy in HOME cannot overwrite its own running file, so it writes the new build
///   beside itself and starts it; that child waits for this process to exit, copies
///   itself into place and starts the result.
/// </description></item>
/// </list>
/// </summary>
public static class SelfUpdater
{
    public const string Product = "launcher";
    public const string FinishArg = "--finish-self-update";

    /// <summary>
    /// Removes the files a handoff leaves behind: newer copies this launcher did not
    /// need, and the shims the finishing process could not delete while it ran. Called
    /// by whichever process the handoff ended in.
    /// </summary>
    public static void CleanUp(LauncherEnv env)
    {
        var leftovers = new List<string>
        {
            env.InstalledLauncherPath + ".new",
            env.InstalledLauncherPath + ".old",
        };
        if (env.LegacyLauncherPath != null)
        {
            leftovers.Add(env.LegacyLauncherPath + ".new");
            leftovers.Add(env.LegacyLauncherPath + ".old");
        }

        foreach (var leftover in leftovers)
        {
            // The file this process runs from may itself be one of these names, for example a
            // finishing child running as ".new", and must not be deleted.
            if (SamePath(leftover, LauncherEnv.RunningPath))
            {
                continue;
            }
            try
            {
                File.Delete(leftover);
            }
            catch (Exception)
            {
                // Still locked by a running copy; the next clean-up will get it.
            }
        }

        // The inbox under the legacy HOME is removed only when that folder differs from the
        // current HOME. Otherwise this would delete the live staging folder.
        if (env.LegacyHome != null && !SamePath(env.LegacyHome, env.Home))
        {
            try
            {
                var inbox = Path.Combine(env.LegacyHome, ".launcher-update");
                if (Directory.Exists(inbox))
                {
                    Directory.Delete(inbox, recursive: true);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    internal static bool SamePath(string? a, string? b)
        => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// Hands work over when this copy is the legacy shim: whatever it was invoked to do
    /// belongs to the installed launcher, which is started with the same arguments.
    /// <para>True when the installed launcher was started and this process must end.</para>
    /// </summary>
    public static bool ForwardFromLegacyStub(LauncherEnv env, string[] args)
    {
        var self = LauncherEnv.RunningPath;
        if (env.LegacyHome == null)
        {
            return false;
        }
        // Only a file that still carries the pre-rebrand name is a shim; the copy
        // installed into HOME, or one with nothing installed to hand over to, runs itself.
        if (string.IsNullOrEmpty(self) || env.RunningInstalledCopy
            || !File.Exists(env.InstalledLauncherPath))
        {
            return false;
        }
        // Only a file name starting with the pre-rebrand name counts as a shim; any other copy
        // runs itself.
        if (!Path.GetFileName(self).StartsWith(LegacyLayout.LegacyLauncherName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        env.Log($"rebrand: started as {self} — handing over to {env.InstalledLauncherPath}");
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(env.InstalledLauncherPath)
            {
                UseShellExecute = false,
            }.WithArgs(args));
        return true;
    }

    /// <summary>
    /// Brings the legacy path back in line with the launcher that is about to run, so a
    /// stub that was not overwritten is healed on the next start. The shim holds no state
    /// worth preserving, so whatever it is is replaced with the running file.
    /// </summary>
    public static void RefreshLegacyStub(LauncherEnv env)
    {
        var legacy = env.LegacyLauncherPath;
        var running = LauncherEnv.RunningPath;
        if (legacy == null || string.IsNullOrEmpty(running) || !File.Exists(legacy) || SamePath(legacy, running))
        {
            return;
        }
        try
        {
            // A stub the same size as the file running in this process counts as current.
            if (new FileInfo(legacy).Length == new FileInfo(running).Length)
            {
                return;
            }
            File.Copy(running, legacy, overwrite: true);
            MakeExecutable(legacy);
            env.Log($"rebrand: {legacy} now forwards to {env.InstalledLauncherPath}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            env.Log($"rebrand: could not refresh {legacy}: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes sure <see cref="LauncherEnv.InstalledLauncherPath"/> is the launcher
    /// published for this channel and platform, downloading it there when it is not.
    /// </summary>
    /// <returns>
    /// True when this process must hand over to that copy (it is the one being replaced);
    /// false when this process should carry on normally — either it is already current,
    /// or its copy in HOME has just been brought up to date and is not this process.
    /// </returns>
    public static async Task<bool> EnsureAsync(LauncherEnv env, IContentSource source, string[] args, CancellationToken ct)
    {
        var target = env.InstalledLauncherPath;
        Manifest? manifest = null;
        try
        {
            manifest = await new Installer(source, StagingRoot(env)).FetchManifestAsync(env.Settings.Channel, Product, env.Platform, ct);
        }
        catch (UpdateException ex)
        {
            // Offline should not stop anyone playing; the copy already installed is
            // what runs in that case.
            env.Log("launcher manifest: " + ex.Message);
        }

        // The launcher product must publish exactly one file. With no manifest, or an unexpected
        // shape, the current copy keeps running and no download happens.
        if (manifest == null || manifest.Files.Count != 1)
        {
            if (!env.RunningInstalledCopy && !File.Exists(target))
            {
                // Without a manifest, put this copy in place anyway so the shortcuts
                // have something to launch.
                CopySelf(env, target);
            }
            return false;
        }

        var file = manifest.Files[0];
        // Only the hash decides whether the copy in HOME is current. The build number is not
        // consulted here.
        var installedIsCurrent = File.Exists(target)
            && await Hashing.FileSha256Async(target, null, ct) == file.Sha256;
        if (installedIsCurrent)
        {
            return false;
        }

        // An unnumbered build running from HOME is left alone.
        if (env.RunningInstalledCopy && LauncherEnv.OwnBuild == 0)
        {
            return false;
        }

        // The copy in HOME never replaces itself with an older or equal build.
        if (env.RunningInstalledCopy && manifest.Build <= LauncherEnv.OwnBuild)
        {
            return false;
        }

        // Stage the one file with the ordinary installer, outside any game folder.
        env.Log($"installing launcher {manifest.Version} (build {manifest.Build}) into {target}");
        var staging = new Installer(source, StagingRoot(env));
        var plan = await staging.PlanAsync(manifest, verifyEverything: false, progress: null, ct: ct);
        await staging.ApplyAsync(plan, null, ct);

        var staged = InstallPaths.ToLocal(StagingRoot(env), file.Path);
        MakeExecutable(staged);

        // The copy in HOME cannot overwrite its own running file. It stages a ".new" beside itself
        // and passes its process id plus the original arguments to that copy.
        if (env.RunningInstalledCopy)
        {
            // A running executable cannot be overwritten; the new copy finishes the
            // replacement once this process has exited.
            var pending = target + ".new";
            File.Copy(staged, pending, overwrite: true);
            MakeExecutable(pending);

            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(pending) { UseShellExecute = false }
                    .WithArgs([FinishArg, Environment.ProcessId.ToString()])
                    .WithArgs(args));
            return true;
        }

        // Any copy not running from HOME can overwrite the installed file directly and carry on in
        // the same run.
        File.Copy(staged, target, overwrite: true);
        MakeExecutable(target);
        return false;
    }

    /// <summary>
    /// Runs as the short-lived child that finishes a self-update: waits for the old
    /// launcher to exit, puts the new file in its place, and starts it.
    /// </summary>
    public static int Finish(string[] args)
    {
        // A missing or unparsable id gives 0, and the wait on the old launcher is then skipped.
        var owner = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 0;
        var rest = args.Length > 2 ? args[2..] : [];

        try
        {
            if (owner > 0)
            {
                using var process = System.Diagnostics.Process.GetProcessById(owner);
                // The wait is bounded at 30 s, and the copy loop below still retries if the file
                // is locked.
                process.WaitForExit(30_000);
            }
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
        catch (InvalidOperationException)
        {
        }

        var env = new LauncherEnv(rest);
        var target = env.InstalledLauncherPath;

        // The owner's exit does not always mean the file is free yet, so retry briefly.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(LauncherEnv.RunningPath, target, overwrite: true);
                MakeExecutable(target);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 20)
                {
                    env.Log($"self-update: could not replace {target}: {ex.Message}");
                    return 1;
                }
                Thread.Sleep(500);
            }
        }
        // The finishing process refreshes the legacy stub right away, because the relaunched
        // copy's own refresh would compare against the finished file.
        RefreshLegacyStub(env);

        env.Log($"self-update: replaced {target}, starting it");
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = false }
                .WithArgs(rest));
        return 0;
    }

    private static void MakeExecutable(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
    }

    /// <summary>
    /// Staging for the launcher installs into a hidden folder inside <see cref="LauncherEnv.Home"/>.
    /// </summary>
    private static string StagingRoot(LauncherEnv env) => Path.Combine(env.Home, ".launcher-update");

    private static void CopySelf(LauncherEnv env, string target)
    {
        try
        {
            File.Copy(LauncherEnv.RunningPath, target, overwrite: true);
            if (!OperatingSystem.IsWindows())
            {
                // Only execute bits are added here. The existing read and write bits are kept.
                File.SetUnixFileMode(target, File.GetUnixFileMode(target)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
            env.Log($"copied this launcher into {target}");
        }
        catch (Exception ex)
        {
            env.Log("could not copy the launcher into HOME: " + ex.Message);
        }
    }

    private static System.Diagnostics.ProcessStartInfo WithArgs(this System.Diagnostics.ProcessStartInfo info, string[] args)
    {
        foreach (var a in args)
        {
            info.ArgumentList.Add(a);
        }
        return info;
    }
}
