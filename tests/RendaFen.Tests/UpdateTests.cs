using System.Diagnostics;
using System.Text;
using RenviRex.Companion;

namespace RendaFen.Tests;

/// <summary>
/// Replaces an installed copy of the app assembly (RendaFen.dll, FileVersion 1.0.0.0) with real
/// PE files: a copy patched to 2.0.0.0, the original, or the test assembly (also patched to
/// 2.0.0.0, so that only its product name is wrong) as a foreign file.
/// </summary>
public class UpdateTests
{
    static readonly string Original = typeof(RenviRex.AppUpdater).Assembly.Location;
    /// <summary>
    /// Patched once per test class, so the fact methods share these bytes.
    /// </summary>
    static readonly byte[] Newer = VersionTwo(Original);
    static readonly byte[] NewerForeign = VersionTwo(typeof(UpdateTests).Assembly.Location);

    /// <summary>
    /// Mono reads FileVersion from the StringFileInfo text, not from VS_FIXEDFILEINFO, so the
    /// UTF-16 value after "FileVersion" is rewritten in place (same length). The last match is
    /// taken: the resource section follows the code, whose string literals hold the same text.
    /// </summary>
    static byte[] VersionTwo(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // Code page 28591 (Latin-1) maps each byte to one char and back, so string indices in all
        // equal byte offsets in bytes.
        Encoding bytewise = Encoding.GetEncoding(28591);
        // Turns text into its UTF-16LE bytes seen as Latin-1 chars, e.g. "F" becomes "F\0", so the
        // wide text can be found in the byte string.
        string Wide(string text) => bytewise.GetString(Encoding.Unicode.GetBytes(text));
        string all = bytewise.GetString(bytes);
        int key = all.LastIndexOf(Wide("FileVersion\0"), StringComparison.Ordinal);
        int at = all.IndexOf(Wide("1.0.0.0\0"), key, StringComparison.Ordinal);
        Encoding.Unicode.GetBytes("2.0.0.0").CopyTo(bytes, at);
        return bytes;
    }

    static string Version(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

    static (string Installed, string Source) Layout(byte[] installed, byte[] source)
    {
        // A new GUID per call keeps tests from sharing folders.
        string root = Path.Combine(TestHome.Root, "update-" + Guid.NewGuid().ToString("N"));
        string home = Path.Combine(root, "installed"), download = Path.Combine(root, "source");
        Directory.CreateDirectory(Path.Combine(home, "licenses"));
        Directory.CreateDirectory(Path.Combine(download, "licenses"));
        File.WriteAllBytes(Path.Combine(home, "RendaFen.dll"), installed);
        File.WriteAllText(Path.Combine(home, "licenses", "old.txt"), "old");
        File.WriteAllBytes(Path.Combine(download, "RendaFen.dll"), source);
        File.WriteAllText(Path.Combine(download, "licenses", "a.txt"), "a");
        // Source licenses add a.txt and change old.txt from "old" to "new", so the checks can tell
        // copied, overwritten and untouched licenses apart.
        File.WriteAllText(Path.Combine(download, "licenses", "old.txt"), "new");
        return (home, download);
    }

    /// <summary>Every file below the folder, by relative path, with its content.</summary>
    static Dictionary<string, string> Snapshot(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(
            path => path.Substring(folder.Length),
            path => Convert.ToBase64String(File.ReadAllBytes(path)));

    [Fact]
    public void Newer_build_is_installed_as_exe_with_its_licenses_and_restarted()
    {
        var (installed, source) = Layout(File.ReadAllBytes(Original), Newer);
        // Confirms the patch took effect before the update runs.
        Assert.Equal("1.0.0.0", Version(Path.Combine(installed, "RendaFen.dll")));
        Assert.Equal("2.0.0.0", Version(Path.Combine(source, "RendaFen.dll")));
        var restarted = new List<string>();

        // restarted.Add records the path the update would start.
        CompanionUpdate.ReplaceExecutable(
            Path.Combine(installed, "RendaFen.dll"), Path.Combine(source, "RendaFen.dll"), restarted.Add);

        string exe = Path.Combine(installed, "RendaFen.exe");
        // Exactly one restart, of the renamed .exe rather than the .dll.
        Assert.Equal(new[] { exe }, restarted);
        Assert.Equal(Newer, File.ReadAllBytes(exe));
        Assert.Equal("2.0.0.0", Version(exe));
        Assert.False(File.Exists(Path.Combine(installed, "RendaFen.dll")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(installed, "licenses", "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(installed, "licenses", "old.txt")));
        // No leftover working files are allowed in the installed folder.
        Assert.Empty(Directory.GetFiles(installed, "Companion-update-*"));
    }

    [Theory]
    [InlineData("equal version")]
    [InlineData("foreign file")]
    [InlineData("one capture library")]
    public void Refused_update_changes_nothing(string update)
    {
        byte[] current = File.ReadAllBytes(Original);
        var (installed, download) = update switch
        {
            "equal version" => Layout(current, current),
            "foreign file" => Layout(current, NewerForeign),
            _ => Layout(current, Newer),
        };
        // The foreign file is newer, so only its product name can cause the refusal.
        if (update == "foreign file")
            Assert.Equal("2.0.0.0", Version(Path.Combine(download, "RendaFen.dll")));
        if (update == "one capture library")
            File.WriteAllText(Path.Combine(download, "ScreenCapture.NET.dll"), "capture");
        // Taken before the call so the refusal can be checked against it.
        var before = Snapshot(installed);
        bool restarted = false;

        // Exactly IOException, not the FileNotFoundException of copying a missing capture library.
        Assert.Throws<IOException>(() => CompanionUpdate.ReplaceExecutable(
            Path.Combine(installed, "RendaFen.dll"), Path.Combine(download, "RendaFen.dll"),
            _ => restarted = true));

        Assert.False(restarted);
        Assert.Equal(before, Snapshot(installed));
    }

    [Fact]
    public void Failed_restart_rolls_back_executable_and_licenses()
    {
        var (installed, source) = Layout(File.ReadAllBytes(Original), Newer);
        var before = Snapshot(installed);
        string? restarted = null;

        // The callback records the path, then fails as a real restart could.
        var error = Assert.Throws<IOException>(() => CompanionUpdate.ReplaceExecutable(
            Path.Combine(installed, "RendaFen.dll"), Path.Combine(source, "RendaFen.dll"),
            path => { restarted = path; throw new IOException("restart failed"); }));

        // The callback's own exception reaches the caller.
        Assert.Equal("restart failed", error.Message);
        Assert.Equal(Path.Combine(installed, "RendaFen.exe"), restarted);
        Assert.Equal("1.0.0.0", Version(Path.Combine(installed, "RendaFen.dll")));
        // Licenses roll back too: old.txt is "old" again and a.txt is gone.
        Assert.Equal(before, Snapshot(installed));
    }
}
