namespace Elrivia.Update;

/// <summary>Where a check or an update currently is, for UI that wants to show it.</summary>
public enum UpdateStage { Checking, Verifying, Downloading, Assembling, Installing, Done }

/// <summary>Where an installed build's files come from.</summary>
public interface IContentSource
{
    /// <summary>The bytes at a request path (manifest, version, signature, or chunk).</summary>
    Task<byte[]> GetAsync(string relativePath, CancellationToken ct);

    /// <summary>The address a log line may echo for a request path.</summary>
    string PublicUrl(string relativePath);
}

public readonly record struct UpdateProgress(UpdateStage Stage, long Done, long Total, string? Detail)
{
    /// <summary>Done over Total in 0..1; 0 while the total is still unknown.</summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}
