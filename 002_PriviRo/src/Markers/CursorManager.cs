/*
 * Sets the system mouse cursor through user32 and keeps the last handle it set as a lock.
 * ApplyHandle goes through ApplyCursor, which ignores any other handle while a non-zero one is
 * held. The lock lasts until a forced call, such as Refresh, clears it. Reset clears only while
 * the pointer is over a hooked window or one of its children. Dispose clears the held handle once,
 * destroys the handles in the owned table and detaches each hook window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Markers
{
    /// <summary>
    /// Applies native Win32 mouse cursors and releases the cursor handles it owns.
    /// </summary>
    internal sealed partial class CursorManager :  IDisposable
    {
        /// <summary>
        /// Cursor handles this class owns. Dispose destroys every non-zero entry, and nothing else
        /// does.
        /// </summary>
        private readonly Dictionary<int, IntPtr> _ownedCursors = new Dictionary<int, IntPtr>();
        /// <summary>
        /// Keyed by native window handle. The keys are what IsCursorOverControl tests the pointer
        /// against.
        /// </summary>
        private readonly Dictionary<IntPtr, HookWindow> _hookedWindows = new Dictionary<IntPtr, HookWindow>();
        /// <summary>
        /// Makes Dispose run its cleanup once. Later calls only suppress finalization.
        /// </summary>
        private bool _cleaned;
        /// <summary>
        /// Zero means no handle is held.
        /// </summary>
        private IntPtr _forcedCursor;
        
        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconIndirect(ref IconInfo iconInfo);

        [DllImport("user32.dll")]
        private static extern bool DestroyCursor(IntPtr cursor);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern IntPtr SetCursor(IntPtr cursor);
        [DllImport("user32.dll")]
        private static extern IntPtr GetCursor();
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);
        
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(CursorPoint point);
        
        [DllImport("user32.dll")]
        private static extern bool IsChild(IntPtr parent, IntPtr window);
        
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr window);

        internal void Reset()
        {
            // This call is not forced, so while a non-zero handle is held, ApplyCursor drops it
            // and Reset changes nothing.
            if ((IsCursorOverControl()))
                ApplyCursor(IntPtr.Zero);
            return;
        }
        
        internal void  ApplyHandle(IntPtr icon)
        {
            ApplyCursor(icon);
        }
        
        private void ApplyCursor(IntPtr cursor, bool force = false)
        {
            // Worked: with handle A held, ApplyHandle(B) is ignored and ApplyHandle(A) sets A
            // again. Refresh then passes zero with force, after which B is accepted.
            if (_forcedCursor != IntPtr.Zero && cursor != _forcedCursor && !force)
                return;

            // Recording zero releases the lock for later unforced calls.
            _forcedCursor = cursor;
            // SetCursor returns the cursor it replaced. That handle stays with its owner: owned
            // handles are destroyed only in Dispose.
            SetCursor(cursor);
        }
        /// <summary>True when the cursor is over a hooked window or one of its children.</summary>
        private bool IsCursorOverControl()
        {
            // If the pointer position cannot be read, the pointer counts as not over a control.
            if (!GetCursorPos(out var point))
                return false;
            var window = WindowFromPoint(point);
            foreach (var hooked in _hookedWindows.Keys)
            {
                // IsChild also matches deeper descendants, so a pointer over a nested control
                // still matches its hooked ancestor. With no hooked windows the method returns
                // false.
                if (hooked == window || IsChild(hooked, window))
                    return true;
            }
            return false;
        }

        internal void Refresh()
        {
            ApplyCursor(IntPtr.Zero, true);
        }

        public void Dispose()
        {
            if (!_cleaned)
            {
                _cleaned = true;
                // The held handle is released before the owned handles are destroyed, so the
                // handle last set here is no longer held when the loop destroys it.
                if (_forcedCursor != IntPtr.Zero) ApplyCursor(IntPtr.Zero, true);

                foreach (var handle in _ownedCursors.Values)
                {
                    if (handle != IntPtr.Zero)
                        DestroyCursor(handle);
                    
                }
                
                _ownedCursors.Clear();
                foreach (var hook in _hookedWindows.Values)
                    hook.ReleaseHandle();
                _hookedWindows.Clear();
            }
            GC.SuppressFinalize(this);
        }

        private sealed class HookWindow : NativeWindow
        {
            private readonly CursorManager _owner;

            internal HookWindow(CursorManager owner, IntPtr handle)
            {
                _owner = owner;
                // AssignHandle attaches this NativeWindow to a window that already exists; no
                // window is created here.
                AssignHandle(handle);
            }
        }
        
        /// <summary>
        /// Sequential layout follows the Win32 ICONINFO field order, with IsIcon marshalled as a
        /// 4-byte BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IconInfo
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsIcon; 
            public uint XHotspot,  YHotspot;
            public IntPtr  MaskBitmap, ColorBitmap;

        }
        /// <summary>
        /// Two ints in the default sequential layout, matching the native POINT passed by value to
        /// WindowFromPoint.
        /// </summary>
        private struct CursorPoint {  public int X, Y;  }
    }
}
