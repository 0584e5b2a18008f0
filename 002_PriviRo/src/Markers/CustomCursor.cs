/*
 * Pairs a native Win32 cursor handle with a Windows Forms Cursor, for a normal or pick variant
 * chosen by the constructor flag. Dispose releases the managed cursor first and then destroys the
 * native handle. The imported user32 and gdi32 functions read, build and free icons, cursors and
 * GDI bitmaps.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Markers;

/// <summary>Cursor built from an icon with a custom hotspot.</summary>
internal sealed partial class CustomCursor : IDisposable
{
    private readonly IntPtr Handle;
    private readonly System.Windows.Forms.Cursor CursorInstance;
    private static readonly Color AccentColor;

    /// <summary>Normal cursor for false, pick cursor for true.</summary>
    internal CustomCursor(bool Pick)
    {
    }

    public void Dispose()
    {
        CursorInstance?.Dispose();
        // A zero handle means no native cursor was created, so there is nothing to destroy.
        if (Handle != IntPtr.Zero)
            DestroyCursor(Handle);
    }

    [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
    private static extern bool GetIconInfo(IntPtr Icon, out IconInfo Info);

    [DllImport("user32.dll", EntryPoint = "CreateIconIndirect")]
    private static extern IntPtr CreateIconIndirect(ref IconInfo Info);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr Icon);

    [DllImport("user32.dll", EntryPoint = "DestroyCursor")]
    private static extern bool DestroyCursor(IntPtr Cursor);

    /// <summary>
    /// The mask and color bitmaps that GetIconInfo returns belong to the caller and must be freed
    /// with DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr Object);

    /// <summary>
    /// Mirrors the Win32 ICONINFO layout, so field order must stay as is for marshaling. IsIcon
    /// false marks a cursor, whose hotspot fields are used.
    /// </summary>
    private struct IconInfo
    {
        public bool IsIcon;
        public uint HotspotX;
        public uint HotspotY;
        public IntPtr MaskBitmap;
        public IntPtr ColorBitmap;
    }
}
