using System.Text.Json;

using System.Text.Json.Serialization;



namespace Elrivia.Update;



/// <summary>

/// The rebrand, and what it leaves behind.

///

/// Entries named after the previous game and launcher stems are carried to the current stems, the

/// previous state folder .keystone/ is carried to .elrivia/, and a previous home folder is merged

/// into the current one.

///

/// Everything here exists so that moving between launcher generations only ever happens by carrying

/// people forward -- never by quietly deleting game files that a rename would have preserved.

/// </summary>

public static class LegacyLayout

{

    public const string HomeName          = "ElriviaOnline";

    public const string LegacyHomeName    = "KeystoneKingdoms";

    public const string LauncherName      = "DradeLio";

    public const string LegacyLauncherName = "KeystoneLauncher";



    public const string LegacyStateFolder = ".keystone";



    /// <summary>(previous stem, current stem). The first stem that matches is used.</summary>

    private static readonly (string From, string To)[] Stems =

    [

        (LegacyHomeName,    HomeName),

        (LegacyLauncherName, LauncherName),

    ];



    /// <summary>Windows paths are case-insensitive; everything else is case-sensitive.</summary>

    private static StringComparison PathCase =>

        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;



    // --------------------------------------------------------------- Names



    /// <summary>

    /// What an entry inside an install folder is called once the rename is carried: its name, with its

    /// previous stem carried to its current one. null means "nothing to carry".

    /// </summary>

    public static string? RenamedEntry(string name)

    {

        // Empty or null names carry nothing, so callers can pass any file name without checking it
        // first.
        if (string.IsNullOrEmpty(name)) return null;

        foreach (var (from, to) in Stems)

        {

            // Stems are matched case-sensitively on every platform, so "keystonekingdoms.exe" is
            // never carried even on Windows.
            if (name.StartsWith(from, StringComparison.Ordinal))

            {

                var rest = name.Substring(from.Length);

                // The stem must be the whole name or be followed by '-', '.' or '_':
                // "KeystoneKingdoms_Data" becomes "ElriviaOnline_Data", while "KeystoneLauncherX"
                // is left alone.
                if (rest.Length == 0 || rest[0] is '-' or '.' or '_')

                    return to + rest;

            }

        }

        return null;

    }



    /// <summary>

    /// The current-name version of a path INSIDE an install folder (like "KeystoneKingdoms.exe"): its

    /// first component carried to the current stem. A path whose first component carries no previous

    /// stem is returned unchanged.

    /// </summary>

    public static string MapPath(string relative)

    {

        // Empty input comes back as it is, and null comes back as null.
        if (string.IsNullOrEmpty(relative)) return relative;

        // Only '/' counts as a separator here, so manifest-style relative paths are expected; a
        // backslash path is treated as a single component.
        var slash = relative.IndexOf('/');

        var first = slash < 0 ? relative : relative.Substring(0, slash);

        var mapped = RenamedEntry(first);

        // For example "KeystoneKingdoms_Data/level0" becomes "ElriviaOnline_Data/level0", with
        // the rest after the first slash kept byte for byte.
        return mapped == null ? relative : mapped + (slash < 0 ? "" : relative.Substring(slash));

    }



    // ------------------------------------------------------------------ Inside the folder



    /// <summary>

    /// Inside the install folder itself: carry .keystone/ to .elrivia/. Only when there is no current

    /// state folder yet.

    /// </summary>

    public static bool AdoptStateFolder(string root, Action<string>? log = null)

    {

        var legacy = Path.Combine(root, LegacyStateFolder);

        var current = Path.Combine(root, ".elrivia");

        // An existing .elrivia/ always wins; the two folders are never merged, so the legacy one
        // stays where it is.
        if (!Directory.Exists(legacy) || Directory.Exists(current)) return false;

        try

        {

            // A single move keeps the state folder all-or-nothing instead of copying it part by
            // part.
            Directory.Move(legacy, current);

            log?.Invoke($"rebrand: {legacy} → {current}");

            return true;

        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

        {

            log?.Invoke($"rebrand: could not move {legacy}: {ex.Message}");

            return false;

        }

    }



    /// <summary>

    /// Inside the install folder: carry every entry whose name starts with a previous stem to its new

    /// name, but only when the new name is the first component of one of <paramref name="targetPaths"/>

    /// and nothing of that name exists yet. Patching is additive, so without this a rebranded install

    /// keeps KeystoneKingdoms.exe and grows a second copy of the game beside it.

    ///

    /// An entry the target paths do not name is never renamed, and an existing new-named entry is treated

    /// as settled and left alone.

    ///

    /// It is given NAMES, never an <c>InstallMarker</c>.
    /// </summary>

    public static List<(string From, string To)> AdoptRenamedEntries(

        string root, IEnumerable<string> targetPaths, Action<string>? log = null)

    {

        var adopted = new List<(string, string)>();

        if (!Directory.Exists(root)) return adopted;

        // Only the first component of each target path counts, compared the way the platform
        // compares file names.
        var wanted = new HashSet<string>(targetPaths.Select(p => p.Split('/')[0]),

            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);



        // The listing is copied first because entries are renamed inside the loop.
        foreach (var entry in Directory.EnumerateFileSystemEntries(root).ToList())

        {

            var name = Path.GetFileName(entry);

            var target = RenamedEntry(name);

            // An entry no target path names is never touched, so a stray previous-stem file is
            // never renamed away.
            if (target == null || !wanted.Contains(target)) continue;

            var targetPath = Path.Combine(root, target);

            // This check and the move that follows are not atomic; something created in between
            // makes the move throw, and that lands in the catch below.
            if (File.Exists(targetPath) || Directory.Exists(targetPath)) continue; // already settled: leave it alone

            try

            {

                if (Directory.Exists(entry)) Directory.Move(entry, targetPath);

                else File.Move(entry, targetPath);

                adopted.Add((name, target));

                log?.Invoke($"rebrand: {name} → {target}");

            }

            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

            {

                // Renaming is only ever optimisation; every one of these is also rebuilt from its own

                // chunks by the next pass.

                log?.Invoke($"rebrand: could not rename {name}: {ex.Message} (it is rebuilt from its own chunks instead)");

            }

        }

        return adopted;

    }



    // ---------------------------------------------------- Outside the folder entirely



    /// <summary>

    /// What MigrateHome did: the entries it moved, the entries it could not move, and what it logged.

    /// <see cref="Any"/> is true when at least one entry was moved.

    /// </summary>

    public sealed class HomeMigration

    {

        public readonly List<string> Moved  = [];

        public readonly List<string> Failed = [];

        public readonly List<string> Log    = [];

        /// <summary>
        /// Failed entries do not count, so Any can be false even when Failed has entries.
        /// </summary>
        public bool Any => Moved.Count > 0;

    }



    /// <summary>

    /// Moves everything an old home folder holds into the current home folder. It needs no marker: an

    /// entry that is already in the current home is left alone, so running it twice cannot move anything.

    ///

    /// Merging never overwrites. Other folders are never removed or emptied here: Moved says what was

    /// carried over.

    /// </summary>

    public static HomeMigration MigrateHome(string? legacyHome, string home, string? runningPath)

    {

        var result = new HomeMigration();

        // A missing old home is not an error; the empty result has no log lines.
        if (string.IsNullOrEmpty(legacyHome) || !Directory.Exists(legacyHome)) return result;

        // Both paths are resolved and stripped of a trailing separator, so "X/" and "X" count as
        // the same folder and nothing is merged into itself.
        if (string.Equals(Path.GetFullPath(legacyHome).TrimEnd(Path.DirectorySeparatorChar),

                          Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar), PathCase))

            return result;

        // An empty keep never equals a full path, so with no running path no entry is skipped for
        // that reason.
        var keep = string.IsNullOrEmpty(runningPath) ? "" : Path.GetFullPath(runningPath);

        List<string> entries;

        try { entries = Directory.EnumerateFileSystemEntries(legacyHome).ToList(); }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

        {

            result.Log.Add($"rebrand: cannot read {legacyHome}: {ex.Message}");

            return result;

        }

        foreach (var entry in entries)

        {

            var name = Path.GetFileName(entry);

            // The old launcher's own files are left in place: the launcher that is still running may be

            // one of them.

            if (name.StartsWith(LegacyLauncherName, StringComparison.OrdinalIgnoreCase)) continue;

            // This exact name is skipped, and the comparison is case-sensitive on every platform.
            if (name == ".launcher-update") continue;

            // The running executable's own path is never moved, even when its name does not start
            // with the old launcher stem.
            if (string.Equals(Path.GetFullPath(entry), keep, PathCase)) continue;

            var target = Path.Combine(home, name);

            // Existing entries in the current home win, so the merge never overwrites, and a
            // second run moves nothing it moved before.
            if (File.Exists(target) || Directory.Exists(target)) continue; // already there: leave it alone

            try

            {

                // The home folder is created only just before the first move, so a run that moves
                // nothing leaves no empty home behind.
                Directory.CreateDirectory(home);

                if (Directory.Exists(entry)) Directory.Move(entry, target);

                else File.Move(entry, target);

                result.Moved.Add(name);

            }

            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)

            {

                // A failed entry stays in the old home, and the other entries are still tried.
                result.Failed.Add(name);

                result.Log.Add($"rebrand: could not move {entry} → {target}: {ex.Message}");

            }

        }

        if (result.Moved.Count > 0)

            result.Log.Add($"rebrand: moved {string.Join(", ", result.Moved)} from {legacyHome} to {home}");

        return result;

    }



    /// <summary>

    /// <paramref name="path"/> re-aimed into the current home when it points inside the old one, otherwise

    /// unchanged. A remembered good version or a staged download is found here without ever being listed,

    /// so they are re-aimed rather than left dangling.

    /// </summary>

    public static string Rebase(string path, string legacyHome, string home)

    {

        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(legacyHome)) return path;

        // Both sides are normalised the same way, so the prefix comparison below sees consistent
        // separators.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

        var from = Path.GetFullPath(legacyHome).TrimEnd(Path.DirectorySeparatorChar);

        // The separator appended to the prefix stops "…/KeystoneKingdoms2" from matching the old
        // home "…/KeystoneKingdoms".
        if (!full.Equals(from, PathCase)

            && !full.StartsWith(from + Path.DirectorySeparatorChar, PathCase)) return path;

        // For example, old home /h/KeystoneKingdoms with path /h/KeystoneKingdoms/builds/7 maps to
        // /h/ElriviaOnline/builds/7.
        var mapped = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar)

                     + full.Substring(from.Length);

        // A build or a staged download that was never moved is still perfectly usable from where it is.

        if (!Path.Exists(mapped) && Path.Exists(full)) return path;

        return mapped;

    }

}
