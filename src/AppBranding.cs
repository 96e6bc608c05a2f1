/*
 * Holds the application's display names and executable file names as constants, and builds its
 * window icon from an embedded resource, falling back to the system application icon.
 */
using System.Drawing;
using System.Reflection;

namespace RenviRex;

internal static class AppBranding
{
    internal const string Company = "Fenlalio Solutions";
    internal const string Name = "Fenlalio";
    internal const string Companion = Name + " Companion";
    internal const string Executable = Name + ".exe";
    internal const string CompanionExecutable = "RendaFen.exe";

    public static Icon CreateIcon()
    {
        Assembly assembly = typeof(AppBranding).Assembly;
        // Matches by suffix because manifest resource names carry a namespace prefix; the first
        // match wins, and no match leaves resource null.
        string? resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(value => value.EndsWith(".assets.fenlalio.ico", StringComparison.Ordinal));
        using Stream? stream = resource is null ? null : assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return (Icon)SystemIcons.Application.Clone();
        }

        using Icon source = new(stream);
        // Cloning gives the caller an icon it owns after source and stream are disposed; the
        // fallback is cloned for the same reason.
        return (Icon)source.Clone();
    }
}
