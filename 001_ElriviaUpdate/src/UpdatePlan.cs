namespace Elrivia.Update;

/// <summary>What Installer.ApplyAsync has to do to make a folder be <see cref="Target"/>.</summary>
public sealed class UpdatePlan
{
    public Manifest Target = null!;

    /// <summary>The folder's own record of what is on disk; null on a first install.</summary>
    public Manifest? Installed;

    public List<ManifestFile> FilesToWrite = [];

    public List<string> FilesToDelete = [];

    public List<ChunkRef> ChunksToDownload = [];

    /// <summary>Compressed bytes still to fetch.</summary>
    public long DownloadBytes;

    /// <summary>
    /// Also needs the record to name the target build, so a folder whose files match but whose
    /// record is missing or older still gets ApplyAsync to write it.
    /// </summary>
    public bool UpToDate => FilesToWrite.Count == 0 && FilesToDelete.Count == 0 && Installed?.Build == Target.Build;
}
