/*
 * Declares two IUnknown-based COM interfaces imported by GUID: one creates an object from a window
 * or monitor handle for a requested interface id, the other returns an interface pointer; their
 * method order must match the native vtable.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;

[ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface CaptureInterop {
    IntPtr CreateForWindow(
        IntPtr hwnd,
        [In] ref Guid iid);

    IntPtr CreateForMonitor(
        IntPtr monitor,
        [In] ref Guid iid);
}

[ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface DxgiAccess {
    IntPtr GetInterface([In] ref Guid iid);
}
