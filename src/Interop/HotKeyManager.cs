using System.Runtime.InteropServices;

namespace AldaLio.Interop;

/// <summary>
/// Registers the global shortcuts on a thread of its own that runs a Win32 message loop, since
/// RegisterHotKey posts WM_HOTKEY to the thread that registered it.
/// </summary>
public sealed class HotKeyManager : IDisposable
{
    /// <summary>Modifiers are Win32 MOD_* flags and KeyCode a virtual-key code, as HotkeyUtil makes them.</summary>
    public record HotKey(int Id, uint Modifiers, uint KeyCode);

    private const uint WM_HOTKEY = 0x0312;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_APP_RELOAD = 0x8001;
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly object _gate = new();
    private List<HotKey> _wanted = new();
    private readonly List<int> _registered = new();
    private uint _threadId;
    private Thread? _thread;

    public Action<string>? RegistrationFailed { get; set; }

    /// <summary>Starts the message loop; onHotKey gets the shortcut's id and the foreground window.</summary>
    public void Start(Action<int, IntPtr> onHotKey)
    {
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            // Any call that touches messages gives the thread its queue before others post to it.
            PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
            ready.Set();
            while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                if (message.message == WM_HOTKEY) onHotKey((int)message.wParam, GetForegroundWindow());
                else if (message.message == WM_APP_RELOAD) Register();
            }
            UnregisterAll();
        }) { IsBackground = true, Name = "AldaLio hotkeys" };
        _thread.Start();
        ready.Wait();
    }

    /// <summary>Replaces the registered set on the hotkey thread; each refused shortcut raises RegistrationFailed.</summary>
    public void SetHotKeys(IEnumerable<HotKey> hotkeys)
    {
        lock (_gate) _wanted = hotkeys.ToList();
        PostThreadMessage(_threadId, WM_APP_RELOAD, IntPtr.Zero, IntPtr.Zero);
    }

    private void Register()
    {
        UnregisterAll();
        List<HotKey> wanted;
        lock (_gate) wanted = _wanted;
        foreach (var hotkey in wanted)
        {
            if (RegisterHotKey(IntPtr.Zero, hotkey.Id, hotkey.Modifiers | MOD_NOREPEAT, hotkey.KeyCode)) _registered.Add(hotkey.Id);
            else RegistrationFailed?.Invoke("A shortcut couldn't be registered because another program uses it. Choose a different one in Settings → Actions.");
        }
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered) UnregisterHotKey(IntPtr.Zero, id);
        _registered.Clear();
    }

    /// <summary>Ends the message loop, which unregisters every shortcut on its way out.</summary>
    public void Dispose()
    {
        PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        _thread?.Join(TimeSpan.FromSeconds(1));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int x, y; }

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG message, IntPtr window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG message, IntPtr window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
