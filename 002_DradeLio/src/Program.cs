using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace DradeLio;

public static class Program
{
    /// <param name="args">
    /// <c>--cli</c> runs headless (and starts the game when asked via
    /// <c>--play</c>); otherwise a UI opens.
    /// </param>
    [STAThread]
    public static int Main(string[] args)
    {
        // The short-lived child of a self-update finishes the handoff and exits here.
        if (args.Length > 0 && args[0] == SelfUpdater.FinishArg)
        {
            // The child is started with the old launcher's process id in args[1]. It must return
            // before any LauncherEnv is built, so that this short-lived copy never runs the
            // clean-up or the stub refresh.
            return SelfUpdater.Finish(args);
        }

        var env = new LauncherEnv(args);
        env.Log($"launcher build {LauncherEnv.OwnBuild} started from {LauncherEnv.RunningPath} ({string.Join(' ', args)})");

        // A pre-rebrand stub hands over to the launcher installed on this machine.
        if (SelfUpdater.ForwardFromLegacyStub(env, args))
        {
            // The installed launcher was started with these same arguments and now owns the work,
            // so this shim exits without opening a UI.
            return 0;
        }

        // Whatever process finishes the handoff removes the files it had to leave
        // behind (it could not delete itself while it ran).
        SelfUpdater.CleanUp(env);

        // A stub that was not overwritten is refreshed here from the file this
        // launcher runs from.
        SelfUpdater.RefreshLegacyStub(env);

        // Both handlers only log. An unobserved task fault is marked observed so it is recorded
        // rather than left unseen.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => env.Log("UNHANDLED: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => { env.Log("unobserved: " + e.Exception); e.SetObserved(); };

        if (args.Contains("--cli"))
        {
            // Headless mode blocks on the async run here and returns its exit code. No Avalonia
            // application is built, so it works without a display.
            return Cli.RunAsync(env, args).GetAwaiter().GetResult();
        }

        // Avalonia constructs App itself, so the environment and arguments reach it through static
        // fields that must be set before the lifetime starts.
        App.Env = env;
        App.Args = args;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Builds the Avalonia application.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder
        .Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();
}

public sealed class App : Application
{
    public static LauncherEnv? Env;
    public static string[]? Args;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Env and Args are non-null here only because Main assigns them before
            // StartWithClassicDesktopLifetime.
            desktop.MainWindow = new MainWindow(Env!, Args!);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
