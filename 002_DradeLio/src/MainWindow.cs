/*
 * Runs the launcher window: it checks for and applies game updates, signs the player in, and
 * starts the game with an optional launch code. The window opens with StartupAsync, which may hand
 * over to a newer launcher, starts a sign-in restore in the background and then calls RefreshAsync
 * to fetch the manifest and build an update plan. The plan and the outcome set a Mode, and that
 * Mode alone decides what the single main button does in OnMainAsync. One cancellation source,
 * _cts, is shared by checking and downloading; it is replaced only after it has been cancelled.
 * Progress reports come back on the UI thread and are throttled before they are painted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Elrivia.Accounts;
using Elrivia.Update;

namespace DradeLio;

/// <summary>The launcher window: one screen with one button that does the right thing.</summary>
public sealed partial class MainWindow : Window
{
    const string Product = "game";

    // Brand
    static readonly Color Gold = Color.Parse("#E8C46A");
    static readonly Color GoldDeep = Color.Parse("#B8862E");
    static readonly Color Parchment = Color.Parse("#F3E7CF");
    static readonly Color Dim = Color.Parse("#B9AE98");
    static readonly FontFamily Cinzel = new("avares://DradeLio/Assets/Fonts#Cinzel");
    static readonly FontFamily Alegreya = new("avares://DradeLio/Assets/Fonts#Alegreya Sans");

    /// <summary>
    /// Each mode maps to one main-button label in SetMode and one action in OnMainAsync; Busy makes
    /// the button cancel the running work.
    /// </summary>
    enum Mode { Busy, Install, Update, Play, Retry }

    readonly LauncherEnv _env;
    readonly string[] _args;
    readonly IContentSource _source;
    /// <summary>
    /// Shared by the check and download steps; closing the window cancels it, and ResetCts swaps in
    /// a fresh one only after a cancel.
    /// </summary>
    CancellationTokenSource _cts = new();

    Installer _installer;
    Manifest _manifest;
    UpdatePlan _plan;
    Mode _mode;
    bool _autoPlay;
    bool _closed;

    readonly TextBlock _status = new();
    readonly TextBlock _detail = new();
    readonly ProgressBar _progress = new();
    readonly Button _main = new();
    readonly TextBlock _notes = new();
    readonly TextBlock _notesTitle = new();
    readonly TextBlock _realm = new();
    readonly Border _realmDot = new();
    readonly TextBlock _versions = new();
    readonly Button _changeFolder = new();
    readonly Button _verify = new();
    readonly Button _openFolder = new();
    /// <summary>
    /// Holds the background sign-in restore so that LaunchCodeAsync can wait for it before asking
    /// for a code; it starts out completed, so waiting before startup returns at once.
    /// </summary>
    Task _restore = Task.CompletedTask;

    readonly TextBlock _acctText = new();
    readonly TextBlock _acctNote = new();
    readonly StackPanel _acctButtons = new();
    readonly CheckBox _dontKeep = new();

    readonly AccountSession _account;
    bool _restoring;
    /// <summary>
    /// Non-null only while a browser sign-in is in progress; ShowAccount shows this state ahead of
    /// every other one, and SignInAsync uses it to refuse a second sign-in.
    /// </summary>
    PendingSignIn _pending;
    CancellationTokenSource _signInCts;
    const string LaunchCodeEnv = "ELRIVIA_LAUNCH_CODE";

    /// <summary>
    /// Set while a launch code is being fetched, so that a second Play click does nothing until the
    /// first one finishes.
    /// </summary>
    bool _starting;
    /// <summary>
    /// Byte count and time of the last speed sample; OnProgress compares the next report against
    /// them.
    /// </summary>
    long _lastBytes;
    DateTime _lastBytesAt;
    /// <summary>
    /// Smoothed download speed in bytes per second; 0 means no sample has been taken yet.
    /// </summary>
    double _rate;
    /// <summary>
    /// Time of the last painted progress report, used to limit repaints to about ten per second.
    /// </summary>
    DateTime _lastPaint;

    public MainWindow(LauncherEnv env, string[] args)
    {
        _env = env;
        _args = args ?? Array.Empty<string>();
        _autoPlay = env.AutoPlay;
        _source = env.CreateSource();
        _installer = new Installer(_source, env.Settings.GameFolder) { Log = env.Log };

        _account = new AccountSession(
            new AccountsApi(AccountsApi.ResolveBaseUrl(env.Settings.AccountsUrl)),
            new TokenStore(env.Log),
            env.Log);
        // Posting to the UI thread lets the account session raise Changed from any thread without
        // touching controls off that thread.
        _account.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(ShowAccount);

        Title = "Elrivia Online";
        Width = 1000;
        Height = 620;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#0d0b09"));
        FontFamily = Alegreya;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://DradeLio/Assets/icon.png")));

        AddStyles();
        Content = Build();

        // Startup waits for the window to open, so any failure can be shown in the window itself
        // as a Retry state.
        Opened += async (_, _) =>
        {
            try { await StartupAsync(); }
            catch (Exception e)
            {
                _env.Log($"startup: {e}");
                SetMode(Mode.Retry, "Something went wrong", Short(e) + " — details in launcher.log.");
            }
        };
        // Setting _closed ends the realm status loop after its current delay; cancelling stops any
        // check, download or browser sign-in in progress.
        Closing += (_, _) => { _closed = true; _cts.Cancel(); _signInCts?.Cancel(); };
    }

    Button AccountButton(string text, Func<Task> onClick, bool link = false)
    {
        var b = new Button { Classes = { link ? "link" : "acct" }, Content = text, FontSize = 13, Padding = link ? new Thickness(6, 4) : new Thickness(12, 6) };
        // Exceptions from the async handler are logged here, because nothing else awaits a click
        // handler and they would otherwise go unobserved.
        b.Click += async (_, _) => { try { await onClick(); } catch (Exception e) { _env.Log($"{text}: {AccountSession.Describe(e)}"); } };
        return b;
    }

    /// The bottom line of the account section, in whatever state the account is in.
    void ShowAccount()
    {
        // The button row is rebuilt from scratch on every call, so each state only adds the
        // buttons it needs.
        _acctButtons.Children.Clear();
        _dontKeep.IsVisible = false;

        if (_pending != null)
        {
            _acctText.Text = "Finish in your browser — code " + _pending.DisplayCode;
            _acctNote.Text = "The sign-in page shows the same code. If it shows another one, don't allow it.";
            _acctNote.IsVisible = true;
            _acctButtons.Children.Add(AccountButton("Cancel", () => { _signInCts?.Cancel(); return Task.CompletedTask; }));
            return;
        }

        // While a restore runs, the row stays empty and the note keeps whatever text it had
        // before.
        if (_restoring) { _acctText.Text = "Checking your sign-in…"; return; }

        if (_account.IsSignedIn)
        {
            _acctText.Text = "Signed in as " + _account.DisplayName;
            _acctNote.IsVisible = false;
            _acctButtons.Children.Add(AccountButton("Sign out", SignOutAsync, link: true));
            return;
        }

        _acctText.Text = "Sign in once — the game opens with your characters ready.";
        _acctButtons.Children.Add(AccountButton("Sign in with Discord", () => SignInAsync("discord")));
        _acctButtons.Children.Add(AccountButton("Sign in with Google", () => SignInAsync("google")));
        _acctButtons.Children.Add(AccountButton("Sign in with email", () => SignInAsync(null)));
        _acctButtons.Children.Add(AccountButton("Create an account", () => { Launcher.LaunchUriAsync(new Uri(_account.Api.SignUpUrl)); return Task.CompletedTask; }, link: true));
        _dontKeep.IsVisible = true;
    }

    /// <summary>
    /// Empty or null text hides the note, so AccountNote(null) after a sign-in that needs no
    /// message clears it.
    /// </summary>
    void AccountNote(string text) { _acctNote.Text = text; _acctNote.IsVisible = !string.IsNullOrEmpty(text); }

    async Task RestoreAccountAsync()
    {
        // The flag has to be set before the first ShowAccount so the row shows the checking text
        // at once; the finally block clears it even when the restore fails.
        _restoring = true;
        ShowAccount();
        try { await _account.RestoreAsync(CancellationToken.None); }
        catch (Exception e) { _env.Log("sign-in restore: " + AccountSession.Describe(e)); }
        finally { _restoring = false; ShowAccount(); }
    }

    async Task SignInAsync(string provider)
    {
        // A second click while a browser sign-in is waiting is ignored, so only one pending
        // sign-in exists at a time.
        if (_pending != null) return;
        AccountNote("");
        PendingSignIn pending;
        // BeginSignIn fails before anything is pending, so the catch only reports the error and
        // leaves _pending unset.
        try { pending = _account.BeginSignIn(provider, _env.Settings.KeepSignedIn); }
        catch (Exception e) { _env.Log("sign-in: " + AccountSession.Describe(e)); AccountNote("Couldn't start the sign-in: " + e.GetBaseException().Message); return; }

        // _pending and _signInCts are set before ShowAccount so the row shows the confirmation
        // code and a working Cancel button.
        _pending = pending;
        _signInCts = new CancellationTokenSource();
        ShowAccount();

        string problem = null;
        try { await _account.CompleteSignInAsync(pending, _signInCts.Token); }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { problem = "The sign-in timed out. Try again when you're ready."; }
        catch (SignInFailedException e) { problem = e.Message; }
        catch (AccountsApiException e)
        {
            _env.Log("sign-in: " + AccountSession.Describe(e));
            // The checks run in order: a rate-limit wait wins, then an expired grant, then the
            // service's own message; for example, a RetryAfter of 90 seconds gives "try again in"
            // followed by Format.Duration(90).
            problem = e.RetryAfter is { } wait ? "Too many sign-in attempts — try again in " + Format.Duration(wait.TotalSeconds) + "."
                    : e.IsInvalidGrant ? "The sign-in expired before it finished. Try again."
                    : "Couldn't sign in: " + e.Message;
        }
        catch (HttpRequestException e) { _env.Log("sign-in: " + AccountSession.Describe(e)); problem = "Couldn't reach the account service. Check your connection and try again."; }
        catch (Exception e) { _env.Log("sign-in: " + AccountSession.Describe(e)); problem = "Couldn't sign in: " + e.GetBaseException().Message; }
        finally
        {
            // The finally block clears the pending state on every path, including cancel, so a new
            // sign-in can start afterwards.
            _pending = null;
            _signInCts.Dispose();
            _signInCts = null;
        }

        ShowAccount();
        // The note is set after ShowAccount because a null problem, as after a cancel, has to hide
        // it rather than keep the earlier text.
        AccountNote(problem);
    }

    async Task SignOutAsync() { await _account.SignOutAsync(CancellationToken.None); ShowAccount(); }

    /// <summary>Dock a control (no DockPanel wrapper anywhere in the tree).</summary>
    static Control Dock(Control c, Avalonia.Controls.Dock d) { DockPanel.SetDock(c, d); return c; }

    void Link(Button b, string text, Action onClick)
    {
        b.Classes.Add("link");
        b.Content = text;
        b.FontSize = 13;
        b.Padding = new Thickness(8, 4);
        // Errors from the handler are logged instead of thrown, so a failing link does not take
        // the window down.
        b.Click += (_, _) => { try { onClick(); } catch (Exception e) { _env.Log($"{text}: {e}"); } };
    }

    /// <summary>
    /// Every stop uses the same fixed color and changes only its alpha; for example, stops (0, 255)
    /// and (1, 0) fade from solid to transparent.
    /// </summary>
    static LinearGradientBrush Gradient(RelativePoint start, RelativePoint end, params (double at, byte alpha)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var (at, alpha) in stops)
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, 11, 8, 6), at));
        return brush;
    }

    /// <summary>
    /// A two-stop gradient from a at offset 0 to b at offset 1.
    /// </summary>
    static LinearGradientBrush Gradient(RelativePoint start, RelativePoint end, Color a, Color b)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        brush.GradientStops.Add(new GradientStop(a, 0));
        brush.GradientStops.Add(new GradientStop(b, 1));
        return brush;
    }

    // ----------------------------------------------------------------
    // Check and update
    // ----------------------------------------------------------------

    async Task StartupAsync()
    {
        // The realm status loop is started and not awaited; it keeps polling on its own until the
        // window closes.
        _ = RealmStatusLoopAsync();
        SetMode(Mode.Busy, "Checking for updates…", "");

        // A newer launcher takes over before anything else happens.
        try
        {
            // When EnsureAsync returns true, a newer launcher has taken over, so this window
            // closes without checking the game.
            if (await SelfUpdater.EnsureAsync(_env, _source, _args, _cts.Token)) { Close(); return; }
            // Shortcuts are only ensured for a launcher copy that exists at the installed path.
            if (File.Exists(_env.InstalledLauncherPath)) Shortcuts.Ensure(_env);
        }
        catch (Exception e) when (e is not OperationCanceledException) { _env.Log("self-update: " + e); }

        // The restore runs alongside the game check, and the task is stored so that playing can
        // wait for it.
        _restore = RestoreAccountAsync();
        await RefreshAsync(fullVerify: false);
    }

    async Task RefreshAsync(bool fullVerify)
    {
        // A full verify asked for while work is running is ignored; an ordinary refresh always
        // goes ahead.
        if (_mode == Mode.Busy && fullVerify) return;
        ResetCts();
        SetMode(Mode.Busy, "Checking for updates…", "");

        // The installed manifest is read before the fetch, so it is available as a fallback if the
        // network step fails.
        var installed = _installer.LoadInstalledManifest();
        try
        {
            _manifest = await _installer.FetchManifestAsync(_env.Settings.Channel, Product, _env.Platform, _cts.Token);
            ShowNotes(_manifest);
            SetMode(Mode.Busy, fullVerify ? "Verifying game files…" : "Checking game files…", "");
            _plan = await _installer.PlanAsync(_manifest, fullVerify, Reporter(), _cts.Token);
        }
        // A cancelled check changed nothing on disk; Retry runs it again.
        catch (OperationCanceledException) { SetMode(Mode.Retry, "Check cancelled", ""); return; }
        catch (Exception e)
        {
            _env.Log($"check: {e}");
            // On failure the installed manifest stands in for the fetched one and the plan is
            // cleared, so Play can still start the installed build while Install and Update have
            // nothing to apply.
            _manifest = installed;
            _plan = null;
            if (installed != null)
            {
                ShowNotes(installed);
                SetMode(Mode.Play, "Ready to play", "Couldn't check for updates (" + Short(e) + ") — the installed version will start; the realm may ask for an update.");
            }
            else
            {
                // UpdateException means the server answered but the install cannot go ahead; any
                // other error is treated as the server being unreachable.
                SetMode(Mode.Retry, e is UpdateException ? "The game can't be installed right now" : "Couldn't reach the update server", Short(e));
            }
            return;
        }

        if (_plan.UpToDate)
        {
            // The marker is written only once the plan shows the install matches the manifest.
            WriteMarker();
            SetMode(Mode.Play, "Ready to play", "Elrivia Online " + _manifest.Version);
            if (_autoPlay) await PlayAsync();
        }
        else
        {
            // A first install means no installed manifest and every manifest file still to write;
            // an install with any file already in place counts as an update.
            var first = _plan.Installed == null && _plan.FilesToWrite.Count == _manifest.Files.Count;
            var download = _plan.DownloadBytes;
            if (first)
                SetMode(Mode.Install, "Install Elrivia Online",
                    $"{Format.Bytes(download)} to download · {Format.Bytes(_manifest.TotalSize)} on disk · {_installer.Root}");
            else
                SetMode(Mode.Update, "Update " + _manifest.Version + " is ready",
                    download > 0 ? $"{Format.Bytes(download)} to download · {_plan.FilesToWrite.Count} file(s) change"
                                 : $"{_plan.FilesToWrite.Count + _plan.FilesToDelete.Count} file(s) to repair from what is already here");
            // Auto-play applies updates but never starts a first install on its own. After
            // ApplyAsync, RefreshAsync runs again and then plays once the install is up to date.
            if (_autoPlay && !first) await ApplyAsync();
        }
    }

    async Task OnMainAsync()
    {
        switch (_mode)
        {
            // In Busy mode the main button cancels; the running step sees the cancelled token and
            // leaves Busy itself.
            case Mode.Busy: _cts.Cancel(); break;
            case Mode.Install:
            case Mode.Update: await ApplyAsync(); break;
            case Mode.Play: await PlayAsync(); break;
            case Mode.Retry: await RefreshAsync(fullVerify: false); break;
        }
    }

    async Task ApplyAsync()
    {
        if (_plan == null || _manifest == null) return;

        // Room first: having to find out by running out of space in the middle is no use to anyone.
        var needed = _plan.DownloadBytes + _plan.FilesToWrite.Sum(f => f.Size);
        try
        {
            Directory.CreateDirectory(_installer.Root);
            var free = new DriveInfo(Path.GetPathRoot(_installer.Root)).AvailableFreeSpace;
            if (free < needed)
            {
                // The current mode is kept, so the Install or Update button stays and can be
                // pressed again after space is freed.
                SetMode(_mode, "Not enough disk space",
                    $"The update needs {Format.Bytes(needed)} free on {Path.GetPathRoot(_installer.Root)}; {Format.Bytes(free)} is free.");
                return;
            }
        }
        catch (Exception e) { _env.Log("disk check: " + e.Message); }

        ResetCts();
        SetMode(Mode.Busy, "Downloading…", "");
        // The speed state is reset so the first speed sample measures only this download.
        _lastBytes = 0;
        _lastBytesAt = DateTime.UtcNow;
        _rate = 0;

        var started = DateTime.UtcNow;
        try
        {
            // The reporter is created here on the UI thread, so Progress<T> delivers OnProgress
            // calls back on that thread even though the work runs in Task.Run.
            var reporter = Reporter();
            var plan = _plan;
            var token = _cts.Token;
            await Task.Run(() => _installer.ApplyAsync(plan, reporter, token));
            _env.Log($"updated to {_manifest.Version} (build {_manifest.Build}) in {(DateTime.UtcNow - started).TotalSeconds:F0} s");
        }
        catch (OperationCanceledException)
        {
            _env.Log("update cancelled");
            // After a cancel, a fresh check builds a new plan from whatever has already been
            // written.
            await RefreshAsync(false);
            return;
        }
        catch (Exception e)
        {
            _env.Log($"update failed: {e}");
            SetMode(Mode.Retry, "The update did not finish", Short(e) + " — what was downloaded is kept; Retry carries on.");
            return;
        }
        // A successful apply is followed by a new check, which confirms the install is up to date
        // and moves the window to Play.
        await RefreshAsync(false);
    }

    async Task PlayAsync()
    {
        if (_starting) return;
        // Falls back to the installed manifest when no manifest is loaded.
        var manifest = _manifest ?? _installer.LoadInstalledManifest();
        if (manifest == null || string.IsNullOrEmpty(manifest.Executable)) return;

        var exe = InstallPaths.ToLocal(_installer.Root, manifest.Executable);

        // The launch code takes a moment (and a network round trip). Nothing is checked or
        // downloaded meanwhile, so the real status line is free to borrow.
        _starting = true;
        // The main button is disabled while the code is fetched and enabled again in the finally
        // block, even when fetching fails.
        _main.IsEnabled = false;
        string code = null;
        try { code = await LaunchCodeAsync(); }
        finally { _starting = false; _main.IsEnabled = true; }

        try
        {
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = _installer.Root, UseShellExecute = false };
            // The variable is removed first so that a value in the launcher's own environment is
            // not passed on; UseShellExecute = false is needed for the Environment changes to
            // apply to the child process.
            psi.Environment.Remove(LaunchCodeEnv);
            if (code != null) psi.Environment[LaunchCodeEnv] = code;

            // Disposing releases only the Process handle; the started game keeps running.
            Process.Start(psi)?.Dispose();
            _env.Log($"started {exe}" + (code != null ? " (signed in: with a launch code)" : " (not signed in: the game shows its sign-in)"));
        }
        catch (Exception e)
        {
            _env.Log($"play: {e}");
            SetMode(Mode.Play, "The game did not start", Short(e) + " — try Verify files.");
            return;
        }

        // Auto-play runs at most once; later refreshes do not start the game again.
        _autoPlay = false;
        if (_env.Settings.CloseOnPlay) Close();
        else SetMode(Mode.Play, "Have a good journey", "The game is starting…");
    }

    /// The account's launch code, or null when there is no live sign-in or it cannot be issued.
    async Task<string> LaunchCodeAsync()
    {
        // A sign-in restore may still be running: let it finish first, and bound the wait.
        try { await _restore.WaitAsync(TimeSpan.FromSeconds(10)); } catch (Exception) { }

        if (!_account.IsSignedIn) return null;

        // The current status line is saved and restored in finally, so the temporary "Starting the
        // game…" text disappears whatever the outcome.
        var status = _status.Text;
        _status.Text = "Starting the game…";
        try
        {
            // The code request gets its own 10-second limit, separate from _cts, so cancelling a
            // check cannot cancel it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await _account.CreateLaunchCodeAsync(timeout.Token);
        }
        catch (Exception e)
        {
            _env.Log("launch code: " + AccountSession.Describe(e) + " — starting the game without one");
            return null;
        }
        finally
        {
            _status.Text = status;
            // ShowAccount runs because creating a launch code may have changed the account state.
            ShowAccount();
        }
    }

    void WriteMarker()
    {
        try
        {
            // Prefers the installed launcher copy and falls back to the running executable when
            // none is installed.
            var self = File.Exists(_env.InstalledLauncherPath) ? _env.InstalledLauncherPath : LauncherEnv.RunningPath;
            _installer.WriteMarker(_manifest, _source.PublicUrl(InstallPaths.VersionPath(_env.Settings.Channel, Product, _env.Platform)), self);
        }
        catch (Exception e) { _env.Log("marker: " + e.Message); }
    }

    // ----------------------------------------------------------------
    // Where it goes
    // ----------------------------------------------------------------

    async Task ChangeFolderAsync()
    {
        // The folder can only be changed before the first install, which is the only mode where
        // the link is shown.
        if (_mode != Mode.Install) return;
        string picked;
        try
        {
            var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Where should Elrivia Online be installed?", AllowMultiple = false });
            picked = result.Count > 0 ? result[0].TryGetLocalPath() : null;
        }
        catch (Exception e) { _env.Log("folder picker: " + e); return; }
        if (string.IsNullOrEmpty(picked)) return;

        // A folder that already holds other things, and is not a game install, gets a
        // folder of the game's own inside it.
        if (Directory.EnumerateFileSystemEntries(picked).Any()
            && !Directory.Exists(Path.Combine(picked, ".elrivia")))
            picked = Path.Combine(picked, "Elrivia Online");

        _env.Settings.GameFolder = picked;
        _env.Save();
        // The installer is rebuilt for the new root and a fresh check runs, so the plan and size
        // figures describe the new folder.
        _installer = new Installer(_source, picked) { Log = _env.Log };
        await RefreshAsync(false);
    }

    void OpenGameFolder()
    {
        if (Directory.Exists(_installer.Root)) Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(_installer.Root));
    }

    // ----------------------------------------------------------------
    // Presentation
    // ----------------------------------------------------------------

    void SetMode(Mode mode, string status, string detail)
    {
        _mode = mode;
        _status.Text = status;
        _detail.Text = detail;
        _main.IsEnabled = true;
        _main.Content = mode switch
        {
            Mode.Busy => "Cancel",
            Mode.Install => "Install",
            Mode.Update => "Update",
            Mode.Play => "Play",
            _ => "Retry",
        };
        // Busy shows an indeterminate bar until the first progress report arrives. The bar runs
        // from 0 to 1000, so Play shows it full and the other modes show it empty.
        _progress.IsIndeterminate = mode == Mode.Busy;
        if (mode != Mode.Busy) _progress.Value = mode == Mode.Play ? 1000 : 0;
        _verify.IsVisible = mode is Mode.Update or Mode.Play;
        // The open-folder link is shown only when the folder holds a .elrivia entry.
        _openFolder.IsVisible = Directory.Exists(Path.Combine(_installer.Root, ".elrivia"));
        // Only Install mode offers a folder change, which matches the guard in ChangeFolderAsync.
        _changeFolder.IsVisible = mode == Mode.Install;

        var installed = _installer.LoadInstalledManifest();
        // A launcher build of 0 or less is shown as "dev".
        _versions.Text = $"{(installed != null ? "Game " + installed.Version : "Not installed")} · Launcher {(LauncherEnv.OwnBuild > 0 ? LauncherEnv.OwnBuild.ToString() : "dev")} · {_env.Settings.Channel}";
    }

    IProgress<UpdateProgress> Reporter() => new Progress<UpdateProgress>(OnProgress);

    void OnProgress(UpdateProgress p)
    {
        // Reports that arrive after the window has left Busy are dropped, so they cannot overwrite
        // a final status.
        if (_mode != Mode.Busy) return;
        var now = DateTime.UtcNow;
        // Repaints are limited to one every 100 ms, but the Done report is always painted so the
        // bar ends where the work ended.
        if ((now - _lastPaint).TotalMilliseconds < 100 && p.Stage != UpdateStage.Done) return;
        _lastPaint = now;

        _progress.IsIndeterminate = false;
        _progress.Value = p.Fraction * 1000;
        switch (p.Stage)
        {
            case UpdateStage.Verifying:
                _status.Text = "Checking game files…";
                _detail.Text = Format.Bytes(p.Done) + " of " + Format.Bytes(p.Total);
                break;
            case UpdateStage.Downloading:
            {
                var elapsed = (now - _lastBytesAt).TotalSeconds;
                // Speed is sampled at most every half second. Each new sample counts 30% against
                // 70% for the previous value; for example, 10 MB/s smoothed and a 20 MB/s sample
                // give 13 MB/s.
                if (elapsed >= 0.5)
                {
                    var rate = (p.Done - _lastBytes) / elapsed;
                    _rate = _rate <= 0 ? rate : _rate * 0.7 + rate * 0.3;
                    _lastBytes = p.Done;
                    _lastBytesAt = now;
                }
                // The time left is the remaining bytes divided by the smoothed speed; for example,
                // 300 MB left at 10 MB/s gives 30 seconds. It is only shown once the speed is
                // above one byte per second.
                var eta = _rate > 1 ? " · " + Format.Duration((p.Total - p.Done) / _rate) + " left" : "";
                _status.Text = "Downloading…";
                _detail.Text = $"{Format.Bytes(p.Done)} of {Format.Bytes(p.Total)}{(_rate > 1 ? " · " + Format.Bytes((long)_rate) + "/s" : "")}{eta}";
                break;
            }
            case UpdateStage.Assembling:
                _status.Text = "Putting the files together…";
                _detail.Text = Format.Bytes(p.Done) + " of " + Format.Bytes(p.Total);
                break;
            case UpdateStage.Installing:
                _status.Text = "Installing…";
                _detail.Text = p.Detail ?? "";
                break;
        }
    }

    // ----------------------------------------------------------------
    // What's new, and the realm's heartbeat
    // ----------------------------------------------------------------

    void ShowNotes(Manifest m)
    {
        // A null manifest or blank notes both show the placeholder text.
        var text = string.IsNullOrWhiteSpace(m?.Notes) ? "No notes for this build." : m.Notes.Trim();
        _notesTitle.Text = m != null ? "What's new · " + m.Version : "What's new";
        _notes.Text = text;
    }

    async Task RealmStatusLoopAsync()
    {
        // One client serves the whole loop, and its 8-second timeout bounds each poll.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        while (!_closed)
        {
            try
            {
                var json = await http.GetStringAsync(_env.Settings.StatusUrl);
                using var doc = JsonDocument.Parse(json);
                // A missing "ok" counts as offline, and a missing "online" counts as zero players.
                var ok = doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
                var online = doc.RootElement.TryGetProperty("online", out var onlineProp) ? onlineProp.GetInt32() : 0;
                _realmDot.Background = new SolidColorBrush(ok ? Color.Parse("#6FD06F") : Color.Parse("#D05A4A"));
                _realm.Text = ok ? $"Realm online · {online} {(online == 1 ? "Novocastrian" : "Novocastrians")}" : "Realm offline";
            }
            catch (Exception)
            {
                _realmDot.Background = new SolidColorBrush(Dim);
                _realm.Text = "Realm status unknown";
            }
            // The loop checks _closed only after this delay, so it ends up to 30 seconds after the
            // window closes.
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
    }

    // ----------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------

    void ResetCts()
    {
        // An uncancelled source is kept and reused; only a cancelled one is disposed and replaced,
        // so new work does not start already cancelled.
        if (!_cts.IsCancellationRequested) return;
        _cts.Dispose();
        _cts = new CancellationTokenSource();
    }

    static string Short(Exception e)
    {
        // For UpdateException the message is used as it is; for other errors the innermost
        // exception's message is used. Text over 180 characters is cut to 180 and followed by an
        // ellipsis.
        var message = e is UpdateException ? e.Message : e.GetBaseException().Message;
        return message.Length <= 180 ? message : message.Substring(0, 180) + "…";
    }

    internal static Style MakeStyle(Func<Selector, Selector> selector, params (AvaloniaProperty property, object value)[] setters)
    {
        // Builds a style for the given selector with one setter for each property and value pair,
        // in the order given.
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }
}
