/*
 * Installs or updates the game or the server from the command line and prints progress to the
 * console. RunAsync first lets the launcher update itself, then chooses the product and its
 * folder, fetches the manifest, plans the work, applies it and writes an install marker, and can
 * start the game at the end. Exit codes are 0 on success or handover, 2 for a bad --install value,
 * 130 on Ctrl+C and 1 on an update error. Format turns byte counts and durations into short
 * readable text.
 */
namespace DradeLio;

/// <summary>
/// Headless mode: <c>--cli [--install [game|server]] [--play] [--verify]</c>. Lets the
/// launcher run on a machine with no display (e.g. for installing a server).
/// </summary>
public static class Cli
{
    public const string GameProduct = "game";
    public const string ServerProduct = "server";

    /// <summary>
    /// Returns null when <c>--install</c> names something that is not a known product.
    /// </summary>
    public static string? ProductArg(string[] args)
    {
        // Without --install the product is the game. Otherwise the word right after it decides:
        // "--install server" gives "server", while a bare trailing "--install" or "--install
        // --play" gives null.
        var i = Array.IndexOf(args, "--install");
        if (i < 0)
        {
            return GameProduct;
        }
        var value = i + 1 < args.Length ? args[i + 1] : "";
        return value is GameProduct or ServerProduct ? value : null;
    }

    public static async Task<int> RunAsync(LauncherEnv env, string[] args)
    {
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from killing the process. The token is cancelled instead,
        // so pending work throws OperationCanceledException, which is reported as exit code 130.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        var source = env.CreateSource();

        try
        {
            // True means a newer launcher was started to replace this one, so this process stops
            // with 0 before touching any product.
            if (await SelfUpdater.EnsureAsync(env, source, args, cts.Token))
            {
                return 0;
            }

            var product = ProductArg(args);
            if (product == null)
            {
                Console.Error.WriteLine("error: --install takes game or server");
                return 2;
            }
            // The game goes into the configured game folder, and the server goes into a "server"
            // folder under Home.
            var root = product == GameProduct
                ? env.Settings.GameFolder
                : Path.Combine(env.Home, product);
            var installer = new Elrivia.Update.Installer(source, root) { Log = env.Log };

            Console.WriteLine($"Elrivia Online {(product == GameProduct ? "" : product + " ")}→ {installer.Root} ({env.Platform}, {env.Settings.Channel})");

            var manifest = await installer.FetchManifestAsync(env.Settings.Channel, product, env.Platform, cts.Token);
            Console.WriteLine($"published: {manifest.Version} (build {manifest.Build}), {Format.Bytes(manifest.TotalSize)}");

            // Starting at MinValue makes the first progress report always print.
            var last = DateTime.MinValue;
            var progress = new Progress<Elrivia.Update.UpdateProgress>(p =>
            {
                // Progress is printed at most once a second so the console is not flooded, but the
                // Done stage, the last report, always prints.
                if ((DateTime.UtcNow - last).TotalSeconds < 1 && p.Stage != Elrivia.Update.UpdateStage.Done)
                {
                    return;
                }
                last = DateTime.UtcNow;
                Console.WriteLine($"  {p.Stage}: {Format.Bytes(p.Done)} / {Format.Bytes(p.Total)} ({p.Fraction:P0})");
            });

            var plan = await installer.PlanAsync(manifest, verifyEverything: args.Contains("--verify"), progress: progress, ct: cts.Token);
            if (plan.UpToDate)
            {
                Console.WriteLine("up to date");
            }
            else
            {
                Console.WriteLine($"update: {plan.FilesToWrite.Count} files to write, {plan.FilesToDelete.Count} to delete, {plan.ChunksToDownload.Count} chunks ({Format.Bytes(plan.DownloadBytes)}) to download");
                await installer.ApplyAsync(plan, progress, cts.Token);
                Console.WriteLine("installed");
            }

            // The marker is written even when nothing changed. It records the launcher path, which
            // is the installed launcher if it exists and otherwise the running file.
            installer.WriteMarker(
                manifest,
                source.PublicUrl(Elrivia.Update.InstallPaths.VersionPath(env.Settings.Channel, product, env.Platform)),
                File.Exists(env.InstalledLauncherPath) ? env.InstalledLauncherPath : LauncherEnv.RunningPath);

            // --play is ignored when the product is the server.
            if (args.Contains("--play") && product == GameProduct)
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(
                    Elrivia.Update.InstallPaths.ToLocal(installer.Root, manifest.Executable))
                {
                    WorkingDirectory = installer.Root,
                    UseShellExecute = false,
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            return 0;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("cancelled");
            return 130;
        }
        catch (Elrivia.Update.UpdateException ex)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            env.Log("cli error: " + ex);
            return 1;
        }
    }
}

public static class Format
{
    public static string Bytes(long b)
    {
        // Thresholds are binary: 1L << 30 is 1,073,741,824. For example, 1,572,864 gives "1.5 MB",
        // 512 gives "512 B", and any negative count also lands in the bytes case.
        if (b >= 1L << 30)
        {
            return $"{b / (1024.0 * 1024 * 1024):F2} GB";
        }
        if (b >= 1L << 20)
        {
            return $"{b / (1024.0 * 1024):F1} MB";
        }
        return b >= 1L << 10 ? $"{b / 1024.0:F0} KB" : $"{b} B";
    }

    public static string Duration(double seconds)
    {
        if (seconds >= 3600)
        {
            return $"{seconds / 3600:F1} h";
        }
        // For 100 s, ceil(100 / 60) = 2 gives "2 min", and 7200 s gives "2.0 h". Below 90 s the
        // value is rounded up with a floor of 1, so 0.2 s gives "1 s".
        return seconds >= 90 ? $"{Math.Ceiling(seconds / 60):F0} min" : $"{Math.Max(1, Math.Ceiling(seconds)):F0} s";
    }
}
