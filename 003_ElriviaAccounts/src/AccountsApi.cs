using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elrivia.Accounts;

/// <summary>The accounts service's endpoints: authorize (in the browser), token, launch-code and revoke.</summary>
public sealed class AccountsApi
{
    private const string ProductionBaseUrl = "https://game-site.example/accounts/";

    internal const string ClientId = "dradelio";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public string BaseUrl { get; }

    public AccountsApi(string baseUrl) => BaseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";

    /// <summary>The configured address, else the production service.</summary>
    public static string ResolveBaseUrl(string? configured) => string.IsNullOrWhiteSpace(configured) ? ProductionBaseUrl : configured;

    public string SignUpUrl => BaseUrl + "signup";

    internal string AuthorizeUrl(string redirectUri, string state, string challenge, string displayCode, string? provider) =>
        BaseUrl + "authorize?response_type=code&client_id=" + ClientId
        + "&redirect_uri=" + Uri.EscapeDataString(redirectUri) + "&state=" + Uri.EscapeDataString(state)
        + "&code_challenge=" + Uri.EscapeDataString(challenge) + "&code_challenge_method=S256"
        + "&display_code=" + Uri.EscapeDataString(displayCode)
        + (provider == null ? "" : "&provider=" + Uri.EscapeDataString(provider));

    /// <summary>
    /// The browser cannot tell the launcher that the service is down, so it is asked once directly
    /// instead of waiting out the sign-in time-out; any answer at all means it is there.
    /// </summary>
    internal async Task CheckReachableAsync(CancellationToken ct)
    {
        using var _ = await Http.GetAsync(SignUpUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }

    internal async Task<TokenResponse> RedeemCodeAsync(string code, string verifier, string redirectUri, CancellationToken ct) =>
        Read<TokenResponse>(await PostAsync("token", new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier,
            ["redirect_uri"] = redirectUri, ["client_id"] = ClientId,
        }, null, ct).ConfigureAwait(false));

    internal async Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct) =>
        Read<TokenResponse>(await PostAsync("token", new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["client_id"] = ClientId,
        }, null, ct).ConfigureAwait(false));

    internal async Task<string> LaunchCodeAsync(string accessToken, CancellationToken ct) =>
        Read<LaunchCodeResponse>(await PostAsync("launch-code", null, accessToken, ct).ConfigureAwait(false)).Code;

    internal Task RevokeAsync(string token, CancellationToken ct) =>
        PostAsync("revoke", new Dictionary<string, string> { ["token"] = token, ["client_id"] = ClientId }, null, ct);

    private async Task<string> PostAsync(string path, Dictionary<string, string>? form, string? bearer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
        if (form != null) request.Content = new FormUrlEncodedContent(form);
        if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new AccountsApiException(response, body);
        return body;
    }

    private static T Read<T>(string body) =>
        JsonSerializer.Deserialize<T>(body) ?? throw new JsonException("empty answer from the account service");
}

internal sealed class TokenResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}

internal sealed class LaunchCodeResponse
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
}

/// <summary>The service answered, with an error: its "error" field, and how long to wait after a 429.</summary>
public sealed class AccountsApiException : Exception
{
    public HttpStatusCode Status { get; }

    public string? Error { get; }

    public TimeSpan? RetryAfter { get; }

    public bool IsInvalidGrant => Error == "invalid_grant";

    internal AccountsApiException(HttpResponseMessage response, string body)
        : base($"the account service answered {(int)response.StatusCode}{(ErrorOf(body) is { } e ? " (" + e + ")" : "")}")
    {
        Status = response.StatusCode;
        Error = ErrorOf(body);
        if (response.StatusCode == HttpStatusCode.TooManyRequests && response.Headers.RetryAfter is { } retry)
            RetryAfter = retry.Delta ?? (retry.Date - DateTimeOffset.UtcNow);
    }

    private static string? ErrorOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>The browser came back with an error, or with an answer that belongs to another sign-in.</summary>
public sealed class SignInFailedException(string message) : Exception(message);
