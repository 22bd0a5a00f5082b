using System.Text.Json;
using Elrivia.Accounts;

namespace Elrivia.Tests;

public sealed class AccountTests : IDisposable
{
    private readonly TestStore _t = new();
    private readonly string _bin, _data;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public AccountTests()
    {
        _data = _t.Dir("data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // The test plays the browser: the xdg-open first on PATH only records the address it is sent to.
        _bin = _t.Dir("bin");
        File.WriteAllText(Path.Combine(_bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/url\"\n");
        File.SetUnixFileMode(Path.Combine(_bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", _bin + ":" + _path);
    }

    private string TokenFile => Path.Combine(_data, "ElriviaOnline", "account.token");

    private AccountSession Session(string? server = null) => new(new AccountsApi((server ?? _t.Serve()) + "accounts"), new TokenStore(_ => { }), _ => { });

    private async Task<string> BrowserAddress()
    {
        var file = Path.Combine(_bin, "url");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(file) && File.ReadAllText(file).EndsWith('\n'), 10_000));
        var url = File.ReadAllText(file).Trim();
        File.Delete(file);
        return await Task.FromResult(url);
    }

    /// <summary>Signs in as a browser would: the authorize address, then its redirect to the loopback listener.</summary>
    private async Task<string> SignInAsync(AccountSession session, bool keep = true, Func<string, string>? callback = null)
    {
        var pending = session.BeginSignIn("discord", keep);
        var completing = session.CompleteSignInAsync(pending, default);
        var authorize = await BrowserAddress();
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = (await http.GetAsync(authorize)).Headers.Location!.ToString();
        await http.GetAsync(callback?.Invoke(redirect) ?? redirect);
        await completing;
        Assert.Contains("display_code=" + pending.DisplayCode, authorize);
        return authorize;
    }

    [Fact]
    public async Task Sign_in_through_the_browser_then_a_launch_code()
    {
        var session = Session();
        var changes = 0;
        session.Changed += () => changes++;
        var authorize = await SignInAsync(session);

        Assert.Contains("code_challenge_method=S256", authorize);
        Assert.Contains("provider=discord", authorize);
        Assert.True(session.IsSignedIn);
        Assert.Equal("discord player", session.DisplayName);
        Assert.Equal(1, changes);
        Assert.NotEmpty(await session.CreateLaunchCodeAsync(default));
        using var status = JsonDocument.Parse(await new HttpClient().GetStringAsync(_t.Serve() + "status.json"));
        Assert.Equal(1, status.RootElement.GetProperty("online").GetInt32());
    }

    [Fact]
    public async Task A_kept_sign_in_restores_and_a_revoked_one_does_not()
    {
        await SignInAsync(Session(), keep: false);
        Assert.False(File.Exists(TokenFile));

        await SignInAsync(Session(), keep: true);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(TokenFile));
        var restored = Session();
        await restored.RestoreAsync(default);
        Assert.True(restored.IsSignedIn);

        var revoked = File.ReadAllText(TokenFile);
        await restored.SignOutAsync(default);
        Assert.False(restored.IsSignedIn);
        Assert.False(File.Exists(TokenFile));
        File.WriteAllText(TokenFile, revoked);
        var again = Session();
        await again.RestoreAsync(default);
        Assert.False(again.IsSignedIn);
        Assert.False(File.Exists(TokenFile));
    }

    [Fact]
    public async Task Refused_grants_and_rate_limits_arrive_as_AccountsApiException()
    {
        var session = Session();
        for (var i = 0; i < 5; i++)
        {
            var refused = await Assert.ThrowsAsync<AccountsApiException>(() => SignInAsync(session, callback: u => u.Replace("code=", "code=x")));
            Assert.True(refused.IsInvalidGrant);
        }
        var limited = await Assert.ThrowsAsync<AccountsApiException>(() => SignInAsync(session));
        Assert.False(limited.IsInvalidGrant);
        Assert.Equal(TimeSpan.FromSeconds(60), limited.RetryAfter);
        Assert.False(session.IsSignedIn);
    }

    [Fact]
    public async Task No_browser_return_times_out_and_an_unreachable_service_is_an_HttpRequestException()
    {
        var session = Session();
        session.SignInTimeout = TimeSpan.FromSeconds(1);
        var pending = session.BeginSignIn(null, true);
        await BrowserAddress();
        await Assert.ThrowsAsync<TimeoutException>(() => session.CompleteSignInAsync(pending, default));

        var offline = Session("http://127.0.0.1:9/");
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CompleteSignInAsync(offline.BeginSignIn(null, true), default));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        _t.Dispose();
    }
}
