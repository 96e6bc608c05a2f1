using System.Reflection;

namespace RenviRex;

sealed partial class AppUpdater {
    /// <summary>
    /// Re-points the desktop shortcut at the updated executable through the Windows shell. Without
    /// a shell (no WScript.Shell) or without a shortcut there is nothing to update.
    /// </summary>
    static void UpdateCitadelShortcut(string? executable) {
        var shellType = executable == null || Environment.OSVersion.Platform != PlatformID.Win32NT ? null : Type.GetTypeFromProgID("WScript.Shell");
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppBranding.Name + ".lnk");
        if (shellType == null || !File.Exists(link)) return;
        var shell = Activator.CreateInstance(shellType)!;
        var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [link])!;
        var type = shortcut.GetType();
        type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [executable]);
        type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [Path.GetDirectoryName(executable)]);
        type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }
}
