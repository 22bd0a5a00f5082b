using System.Net;

namespace Elrivia.Update;

/// <summary>A store served over HTTP, which is how the launcher reaches it.</summary>
public sealed class HttpContentSource : IContentSource
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly string _baseUrl;

    public HttpContentSource(string baseUrl) => _baseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";

    /// <summary>
    /// Null for 404, which callers turn into their own messages. Every other failure, an unreachable
    /// server or a time-out included, is an UpdateException, so "offline" is one case for callers;
    /// only the caller's own cancellation stays an OperationCanceledException.
    /// </summary>
    public async Task<byte[]> GetAsync(string relativePath, CancellationToken ct)
    {
        var url = PublicUrl(relativePath);
        try
        {
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound) return null!;
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new UpdateException($"could not fetch {url}: {ex.Message}", ex);
        }
    }

    public string PublicUrl(string relativePath) => _baseUrl + relativePath;
}
