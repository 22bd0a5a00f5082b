namespace Elrivia.Accounts;

/// <summary>The kept refresh token, in the launcher's home folder, readable by the user alone.</summary>
public sealed class TokenStore
{
    // The launcher's home (LegacyLayout.HomeName) under the user's local application data.
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "ElriviaOnline", "account.token");

    private readonly Action<string> _log;

    public TokenStore(Action<string> log) => _log = log;

    internal string? Load()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("sign-in: cannot read the kept sign-in: " + e.Message);
            return null;
        }
    }

    internal void Save(string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Deleted first: the mode below is given only to a file being created.
            File.Delete(_path);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var file = new FileStream(_path, options);
            file.Write(System.Text.Encoding.ASCII.GetBytes(refreshToken));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("sign-in: cannot keep the sign-in: " + e.Message);
        }
    }

    internal void Clear()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("sign-in: cannot forget the kept sign-in: " + e.Message);
        }
    }
}
