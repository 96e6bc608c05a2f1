using System.Text.Json;

namespace RenviRex.Companion;

/// <summary>
/// The GameSettings.ini that PC 2 may read through the relay, and the sharing code that signs its
/// requests. Both are kept in LocalApplicationData\JinxCompanion.
/// </summary>
internal sealed class SiegeSharing
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JinxCompanion", "siege-sharing.json");
    private string? path;

    internal SiegeSharing()
    {
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(SettingsPath));
            path = stored?.Path;
            if (stored is not null && SiegeSettingsExchange.IsValidCode(stored.Code)) Code = stored.Code;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>32 hex digits, new until a file is chosen and it is saved.</summary>
    internal string Code { get; } = Guid.NewGuid().ToString("N");

    /// <summary>The selected file's settings, or null when none is chosen or it can't be read.</summary>
    internal SiegeSensitivity? Read()
    {
        if (path is null) return null;
        try { return SiegeSensitivity.ReadFile(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    internal void Configure(IWin32Window owner)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose Siege GameSettings.ini",
            Filter = "GameSettings.ini|GameSettings.ini|INI files (*.ini)|*.ini",
            FileName = "GameSettings.ini",
            InitialDirectory = Path.GetDirectoryName(path) is { } folder && Directory.Exists(folder)
                ? folder : SiegeSensitivity.DefaultFolder
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        path = dialog.FileName;
        string message;
        try
        {
            var settings = SiegeSensitivity.ReadFile(path);
            message = FormattableString.Invariant(
                $"Sensitivity: horizontal {settings.Horizontal}, vertical {settings.Vertical}, multiplier {settings.Multiplier}");
            if (settings.Ads is { } ads)
                message += FormattableString.Invariant($"\nADS ({ads.Mode}): 1x {ads.OneX}, 2.5x {ads.TwoPointFiveX}");
            if (settings.FieldOfView is { } fov) message += FormattableString.Invariant($"\nField of view: {fov}");
            if (settings.AspectRatio is { } ratio) message += "\nAspect ratio: " + ratio.Label;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            message = "The file could not be read: " + error.Message;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Stored(path, Code)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            message += "\n\nThe choice could not be saved: " + error.Message;
        }
        MessageBox.Show(owner, message + "\n\nSharing code for Contesso on PC 2: " + Code, "Siege settings",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private sealed record Stored(string? Path, string Code);
}
