/*
 * Tracks physical mouse buttons and turns configured keys, side buttons and wheel steps into
 * preset choices. PhysicalMouseMonitor starts a background thread that installs a mouse hook and a
 * keyboard hook, runs a message loop so their callbacks fire, and feeds each event to
 * PhysicalMouseState; the constructor returns once both hooks are installed, or rethrows the setup
 * error. The state is written from the hook callbacks and read from other threads, so the button
 * mask uses interlocked operations, shortcut codes use volatile access and preset data uses a
 * lock. Callers poll Buttons and Preset and compare Sequence to spot new selections.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenviRex.Receiver;

public sealed class PhysicalMouseState
{
    private readonly object presetLock = new();
    private readonly HashSet<int> keysDown = [];
    private int mask;
    private int primaryShortcut;
    private int secondaryShortcut;
    private int bothShortcut;
    /// <summary>
    /// Grows on every preset request, even one that repeats the same id, so readers can tell a
    /// fresh press from an unchanged id.
    /// </summary>
    private long presetSequence;
    private int preset;
    private long cyclePresses;
    private int wheelRemainder;

    public int Mask => Volatile.Read(ref mask);
    /// <summary>
    /// Id and Sequence are read under one lock, so they always form a matching pair.
    /// </summary>
    public (int Id, long Sequence) Preset { get { lock (presetLock) return (preset, presetSequence); } }
    public long CyclePresses { get { lock (presetLock) return cyclePresses; } }
    public void ConfigureShortcuts(int primary, int secondary, int both = 0)
    {
        Volatile.Write(ref primaryShortcut, primary);
        Volatile.Write(ref secondaryShortcut, secondary);
        Volatile.Write(ref bothShortcut, both);
        lock (presetLock) cyclePresses = 0;
    }

    public void Observe(uint message, uint flags, uint mouseData = 0)
    {
        if ((flags & 1) != 0) return;
        switch (message)
        {
            // Mask bits: messages 513/514 set and clear bit 1, 516/517 bit 2, and the side-button
            // messages bits 8 and 16.
            case 513: Interlocked.Or(ref mask, 1); break;
            case 514: Interlocked.And(ref mask, ~1); break;
            case 516: Interlocked.Or(ref mask, 2); break;
            case 517: Interlocked.And(ref mask, ~2); break;
            case 523: // WM_XBUTTONDOWN: the HIWORD is XBUTTON1 (1) or XBUTTON2 (2).
                // Side-button presses also request shortcut codes -4 and -5, so those can be
                // configured as primary or secondary just like key codes.
                if (mouseData >> 16 == 1) { Interlocked.Or(ref mask, 8); RequestShortcut(-4); }
                if (mouseData >> 16 == 2) { Interlocked.Or(ref mask, 16); RequestShortcut(-5); }
                break;
            case 524:
                if (mouseData >> 16 == 1) Interlocked.And(ref mask, ~8);
                if (mouseData >> 16 == 2) Interlocked.And(ref mask, ~16);
                break;
            case 522: // WM_MOUSEWHEEL: signed 120-unit deltas accumulate over sub-detents.
                // The high word is cast to short so downward turns are negative. Two +60 events
                // leave 60, then 120, giving one step and remainder 0; -180 gives steps -1 and
                // keeps -60, because C# division and remainder truncate toward zero.
                wheelRemainder += (short)(mouseData >> 16);
                int steps = wheelRemainder / 120;
                wheelRemainder %= 120;
                for (int step = 0; step < Math.Abs(steps); step++)
                    RequestShortcut(steps > 0 ? MouseInputProtocol.WheelUp : MouseInputProtocol.WheelDown);
                break;
        }
    }

    public void ObserveKey(uint message, int key, uint flags)
    {
        if ((flags & 0x10) != 0) return; // Ignore injected input.
        bool up = message is 0x0101 or 0x0105; // WM_KEYUP/WM_SYSKEYUP
        // The pressed set is keyed by the raw key, so left and right variants are tracked apart.
        if (up) { keysDown.Remove(key); return; }
        int primary = Volatile.Read(ref primaryShortcut);
        int secondary = Volatile.Read(ref secondaryShortcut);
        int both = Volatile.Read(ref bothShortcut);
        // Folds the pairs 160/161, 162/163 and 164/165 into 16, 17 and 18, so a shortcut
        // configured as 16 matches either side.
        int normalized = key is 160 or 161 ? 16 : key is 162 or 163 ? 17 : key is 164 or 165 ? 18 : key;
        // An exact match on the raw key wins, so a shortcut set to 160 fires only for that key.
        int code = key == primary || key == secondary || key == both ? key : normalized;
        if (code == 0 || code != primary && code != secondary && code != both) return;
        bool down = message is 0x0100 or 0x0104; // WM_KEYDOWN/WM_SYSKEYDOWN
        // Add returns false while the key is still held, so repeated downs request the shortcut
        // once per press.
        if (down && keysDown.Add(key)) RequestShortcut(code);
    }

    private void RequestShortcut(int code)
    {
        if (code == 0) return;
        // Checked first, so if this code equals the primary or secondary one it only counts
        // presses and never changes the preset.
        if (code == Volatile.Read(ref bothShortcut))
        {
            lock (presetLock) cyclePresses++;
            return;
        }

        int id = code == Volatile.Read(ref primaryShortcut) ? 0
            : code == Volatile.Read(ref secondaryShortcut) ? 1
            : -1;
        if (id < 0) return;
        lock (presetLock)
        {
            preset = id;
            presetSequence++;
        }
    }
}

public sealed class PhysicalMouseMonitor : IDisposable
{
    private delegate nint HookProcedure(int code, nint message, nint data);
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData { public int X, Y; public uint MouseData, Flags, Time; public nuint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData { public uint Key, ScanCode, Flags, Time; public nuint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public nint Window; public uint Id; public nuint WParam; public nint LParam; public uint Time; public int X, Y; public uint Private; }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProcedure callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll", EntryPoint = "GetMessageW", SetLastError = true)] private static extern int GetMessage(out Message message, nint window, uint minimum, uint maximum);
    [DllImport("user32.dll", EntryPoint = "PeekMessageW")] private static extern bool PeekMessage(out Message message, nint window, uint minimum, uint maximum, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref Message message);
    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")] private static extern nint DispatchMessage(ref Message message);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW", SetLastError = true)] private static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);

    private readonly PhysicalMouseState state = new();
    private readonly Thread thread;
    private readonly HookProcedure callback;
    private readonly HookProcedure keyboardCallback;
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private uint threadId;
    private nint hook, keyboardHook;

    public int Buttons => state.Mask;
    public (int Id, long Sequence) Preset => state.Preset;
    public void ConfigureShortcuts(int primary, int secondary) => state.ConfigureShortcuts(primary, secondary, 0);

    public PhysicalMouseMonitor()
    {
        // Retain the delegate for the operating system's callback.
        callback = OnMouse;
        keyboardCallback = OnKeyboard;
        thread = new(MessageLoop) { IsBackground = true, Name = "Physical mouse button monitor" };
        thread.Start();
        // Blocks until the loop thread has installed both hooks or failed; a failure surfaces here
        // as the exception given to TrySetException.
        ready.Task.GetAwaiter().GetResult();
    }

    private void MessageLoop()
    {
        try
        {
            threadId = GetCurrentThreadId();
            // Peeking once creates this thread's message queue, so the message Dispose posts has
            // somewhere to go.
            PeekMessage(out _, 0, 0, 0, 0);
            // Module handle of the process and thread id 0 make the hooks apply to all threads on
            // the desktop, until the finally block removes them.
            hook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0);
            if (hook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            keyboardHook = SetWindowsHookEx(13, keyboardCallback, GetModuleHandle(null), 0);
            if (keyboardHook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            ready.TrySetResult();
            int result;
            // The hook callbacks run on this thread while it waits in GetMessage; a negative
            // result is an error and is rethrown below.
            while ((result = GetMessage(out Message message, 0, 0, 0)) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            if (result < 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        catch (Exception ex)
        {
            // Setup failures go to the waiting constructor; once ready is set, later failures can
            // only be logged.
            if (!ready.TrySetException(ex)) Console.Error.WriteLine("Mouse monitor stopped: " + ex.Message);
        }
        finally
        {
            if (hook != 0) UnhookWindowsHookEx(hook);
            if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
        }
    }
    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var mouse = Marshal.PtrToStructure<MouseHookData>(data);
            state.Observe((uint)message, mouse.Flags, mouse.MouseData);
        }
        // Each event is passed on whatever the code, so this hook only observes input.
        return CallNextHookEx(hook, code, message, data);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KeyboardHookData>(data);
            state.ObserveKey((uint)message, (int)key.Key, key.Flags);
        }
        return CallNextHookEx(keyboardHook, code, message, data);
    }
    /// <summary>
    /// Joining waits until the loop has exited and the finally block has unhooked; a thread that
    /// already stopped is skipped.
    /// </summary>
    public void Dispose() { if (!thread.IsAlive) return; PostThreadMessage(threadId, 0x12, 0, 0); thread.Join(); }
}
