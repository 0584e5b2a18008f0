/*
 * Declares user32 imports for async key state, the foreground window and the thread and process
 * that own a window.
 */
using System;
using System.Runtime.InteropServices;

namespace Markers;

/// <summary>Win32 keyboard and window queries.</summary>
internal static partial class NativeWindowMethods
{
    /// <summary>
    /// A negative result (high bit set) means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int VirtualKey);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr Window, out uint ProcessId);
}
