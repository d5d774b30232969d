/*
 * Checks that PatchInstaller.Apply installs a staged update atomically. Each test uses a throwaway
 * install folder whose update_temp subfolder holds the payload and a JSON manifest of SHA-256
 * hashes. A test seeds existing files with Install, stages a payload with WritePayload (usually
 * built by MainProgram), runs Apply and reads files back with Installed. Bad payloads must be
 * refused before anything is copied, and a failed copy must roll the folder back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Updater;

namespace Backend.Tests;

public sealed class PatchInstallerTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder, because xUnit creates a fresh class
    /// instance for every test.
    /// </summary>
    private readonly string _install = Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The payload sits inside the install folder, so the single recursive delete in Dispose
    /// removes both.
    /// </summary>
    private string Payload => Path.Combine(_install, "update_temp");

    public void Dispose() => Directory.Delete(_install, true);

    /// <summary>
    /// Writes the payload files and a manifest naming each with its SHA-256; a hash override
    /// stands for a damaged file.
    /// </summary>
    private void WritePayload(Dictionary<string, string> files, string? damaged = null)
    {
        // Files go to disk first because the manifest hashes are computed from the written bytes,
        // not from the strings.
        foreach (var (path, content) in files)
        {
            var full = Path.Combine(Payload, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }

        // For the damaged entry, 64 zeros keep the hex length of a SHA-256 digest, so the manifest
        // stays well formed while the hash can never match.
        var entries = files.Select(f => new
        {
            path = f.Key,
            sha256 = f.Key == damaged ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Payload, f.Key)))),
        });
        // The manifest serializes as {"files":[{"path":…,"sha256":…}]} and does not list itself.
        File.WriteAllText(Path.Combine(Payload, "update-manifest.json"), JsonSerializer.Serialize(new { files = entries }));
    }

    private static Dictionary<string, string> MainProgram(params (string Path, string Content)[] more)
    {
        // Both main program files are always present unless a test builds its dictionary by hand,
        // as the "main program" check does.
        var files = new Dictionary<string, string> { ["Tiktok_WidgetTool.exe"] = "exe v2", ["Tiktok_WidgetTool.dll"] = "dll v2" };
        // An extra entry with an existing path overwrites that content instead of adding a
        // duplicate.
        foreach (var (path, content) in more)
            files[path] = content;
        return files;
    }

    private void Install(string path, string content)
    {
        // Creates parent folders so nested paths such as profiles/me.json can be seeded.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_install, path))!);
        File.WriteAllText(Path.Combine(_install, path), content);
    }

    private string Installed(string path) => File.ReadAllText(Path.Combine(_install, path));

    [Fact]
    public void Apply_ReplacesPayloadFiles_KeepsOthers_AndReportsProgress()
    {
        Install("Tiktok_WidgetTool.exe", "exe v1");
        Install("profiles/me.json", "mine");
        WritePayload(MainProgram(("plugins/new.dll", "new")));
        var progress = new List<(int, int)>();

        PatchInstaller.Apply(Payload, _install, (current, total) => progress.Add((current, total)));

        Assert.Equal("exe v2", Installed("Tiktok_WidgetTool.exe"));
        Assert.Equal("dll v2", Installed("Tiktok_WidgetTool.dll"));
        Assert.Equal("new", Installed("plugins/new.dll"));
        // profiles/me.json is not in the payload, so Apply must leave it alone.
        Assert.Equal("mine", Installed("profiles/me.json"));
        // Three payload files give one callback per file, counting up to a fixed total of 3.
        Assert.Equal([(1, 3), (2, 3), (3, 3)], progress);
    }

    [Fact]
    public void Apply_RefusesBadPayloads_BeforeTouchingTheInstallation()
    {
        Install("Tiktok_WidgetTool.exe", "exe v1");

        // The dll's zeroed hash must be caught as a verification failure, before the exe is
        // replaced.
        WritePayload(MainProgram(), damaged: "Tiktok_WidgetTool.dll");
        Assert.Contains("missing or damaged", Assert.ThrowsAny<IOException>(() => PatchInstaller.Apply(Payload, _install)).Message);

        foreach (var unsafePath in new[] { "../outside.dll", "logs/x" })
        {
            // Clears the previous payload so no earlier file or manifest carries over into the
            // next case.
            Directory.Delete(Payload, true);
            WritePayload(MainProgram((unsafePath, "bad")));
            Assert.Contains("Unsafe", Assert.ThrowsAny<IOException>(() => PatchInstaller.Apply(Payload, _install)).Message);
        }

        Directory.Delete(Payload, true);
        // A payload without the main program files must be refused even though its own hash is
        // correct.
        WritePayload(new Dictionary<string, string> { ["other.dll"] = "x" });
        Assert.Contains("main program", Assert.ThrowsAny<IOException>(() => PatchInstaller.Apply(Payload, _install)).Message);

        // After every refusal the exe still holds v1, and other.dll was never copied.
        Assert.Equal("exe v1", Installed("Tiktok_WidgetTool.exe"));
        Assert.False(File.Exists(Path.Combine(_install, "other.dll")));
    }

    [Fact]
    public void Apply_WhenAReplaceFails_RestoresEarlierFilesAndRemovesNewOnes()
    {
        Install("Tiktok_WidgetTool.exe", "exe v1");
        WritePayload(MainProgram(("added.dll", "new")));
        var replaced = 0;

        // The custom replace hook copies normally until the third replacement, which throws.
        // Whichever file that is, the earlier ones have already been changed.
        var error = Assert.Throws<IOException>(() => PatchInstaller.Apply(Payload, _install, replace: (source, target) =>
        {
            if (++replaced == 3)
                throw new IOException("disk full");
            File.Copy(source, target, true);
        }));

        Assert.Contains("restored", error.Message);
        Assert.Equal("exe v1", Installed("Tiktok_WidgetTool.exe"));
        // The dll did not exist before the update, so rollback has to delete it rather than keep
        // v2.
        Assert.False(File.Exists(Path.Combine(_install, "Tiktok_WidgetTool.dll")));
        Assert.False(File.Exists(Path.Combine(_install, "added.dll")));
    }
}
