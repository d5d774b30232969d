/*
 * Installs a verified set of files from an update folder into the install folder, or puts the
 * previous files back if any step fails. Apply first reads update-manifest.json and checks every
 * listed file before touching anything: its path through SafePath and its content against its
 * SHA-256 hash. It then copies each existing target into a per-run rollback folder, replaces the
 * files in manifest order and hashes each one again. On failure it restores the replaced files in
 * reverse order and throws, naming the rollback folder only when restoring also failed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Updater;

public static class PatchInstaller
{
    /// <summary>
    /// The replace parameter lets callers substitute the copy step, though rollback still restores
    /// with ReplaceFile. progress receives (files done, total files) after each verified file.
    /// </summary>
    public static void Apply(string source, string destination, Action<int, int>? progress = null, Action<string, string>? replace = null)
    {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        if (!string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), Path.Combine(destination, "update_temp"), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Update must run from the installation's update_temp folder.");
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(source, "update-manifest.json")));
        var entries = new List<Entry>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.RootElement.GetProperty("files").EnumerateArray())
        {
            var relative = item.GetProperty("path").GetString() ?? "";
            var hash = item.GetProperty("sha256").GetString() ?? "";
            // Duplicates are found after turning backslashes into slashes and ignoring case, so
            // a\b.dll and A/B.dll collide.
            if (!paths.Add(relative.Replace('\\', '/'))) throw new IOException("Duplicate update path.");
            var sourcePath = SafePath(source, relative);
            var targetPath = SafePath(destination, relative);
            // Hash returns upper-case hex, so the manifest value is compared ignoring case. A
            // missing source file makes File.OpenRead throw, which also aborts before anything is
            // installed.
            if (!string.Equals(Hash(sourcePath), hash, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Update file is missing or damaged: {relative}");
            entries.Add(new Entry(sourcePath, targetPath, relative, hash));
        }
        // Both names must appear as top-level paths written exactly this way; a path inside a
        // subfolder does not count.
        if (!paths.Contains("Tiktok_WidgetTool.dll") || !paths.Contains("Tiktok_WidgetTool.exe"))
            throw new IOException("Update payload does not contain the main program.");
        // The backup lives inside the update folder under a fresh GUID name, so separate runs
        // never mix their backups.
        var rollback = Path.Combine(source, ".rollback-" + Guid.NewGuid().ToString("N"));
        var previousByTarget = new Dictionary<string, string?>();
        foreach (var entry in entries)
        {
            var previousPath = Path.Combine(rollback, entry.Relative);
            if (File.Exists(entry.Target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(previousPath)!);
                File.Copy(entry.Target, previousPath);
                previousByTarget[entry.Target] = previousPath;
            }
            else
            {
                // null marks a file that did not exist before, so rollback deletes it instead of
                // restoring it.
                previousByTarget[entry.Target] = null;
            }
        }
        replace ??= ReplaceFile;
        var installed = new List<Entry>();
        try
        {
            foreach (var entry in entries)
            {
                // Added before the copy, so a file that failed part-way through replacement or
                // failed verification is also rolled back.
                installed.Add(entry);
                replace(entry.Source, entry.Target);
                if (!string.Equals(Hash(entry.Target), entry.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"Installed file verification failed: {entry.Relative}");
                progress?.Invoke(installed.Count, entries.Count);
            }
        }
        catch (Exception failure)
        {
            var rollbackFailures = new List<Exception> { failure };
            // Reverse order undoes the most recent change first; if the third of five files fails,
            // the third, second and first are restored in that order. Each restore failure is
            // collected so the remaining restores still run.
            foreach (var entry in installed.AsEnumerable().Reverse())
            {
                try
                {
                    var previous = previousByTarget[entry.Target];
                    if (previous != null) ReplaceFile(previous, entry.Target);
                    else if (File.Exists(entry.Target)) File.Delete(entry.Target);
                }
                catch (Exception rollbackFailure) { rollbackFailures.Add(rollbackFailure); }
            }
            // A count above one means at least one restore also failed, so the message names the
            // backup folder that must be kept.
            if (rollbackFailures.Count > 1)
                throw new AggregateException($"Update failed; keep rollback files at {rollback}", rollbackFailures);
            throw new IOException("Update failed; previous program files were restored.", failure);
        }
    }
    private static string SafePath(string root, string relative)
    {
        var parts = relative.Replace('\\', '/').Split('/');
        // Names of user data and settings, plus anything ending in .WebView2, may not appear as
        // any path segment, so an update cannot overwrite them.
        var protectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "profiles","profilecache","giftcache","log","logs","tts_cache","minecraftaudiocache","data","update_temp","appsettings.json","ui-language.json","studio-reload.json"
        };
        // Empty, dot and dot-dot segments, colons, and trailing dots or spaces are also rejected,
        // since they could change where the path resolves.
        if (parts.Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." || p.Contains(':') || p.EndsWith('.') || p.EndsWith(' ') || protectedNames.Contains(p) || p.EndsWith(".WebView2", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Unsafe or user-data update path: " + relative);
        var combined = Path.GetFullPath(Path.Combine(root, relative));
        // Appending a separator to the root stops a sibling such as C:\AppX from passing as if it
        // were inside C:\App.
        if (!combined.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Update path escapes installation.");
        // Walks from the resolved path up to and including the root and checks each part that
        // exists, so a link anywhere along the way is refused; parts not yet created are skipped.
        for (string? current = combined; current != null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Update path contains a symbolic link or junction.");
        }
        return combined;
    }
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    private static void ReplaceFile(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temp file sits next to the target, so the final move stays within one directory and
        // replaces the target in one step. The finally removes the temp copy if the move failed.
        var temp = target + ".update-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(source, temp);
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Hash holds the expected value from the manifest, which is checked again against the
    /// installed file.
    /// </summary>
    private sealed record Entry(string Source, string Target, string Relative, string Hash);
}
