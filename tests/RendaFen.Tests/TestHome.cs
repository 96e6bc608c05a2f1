using System.Runtime.CompilerServices;

namespace RendaFen.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a fresh folder, so that the tests
/// never read or write the user's own Companion files.
/// </summary>
static class TestHome
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "rendafen-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}
