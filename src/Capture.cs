using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Graphics.Capture;

/// <summary>
/// Finds the iRacing window and makes the Windows.Graphics.Capture item for it.
/// </summary>
internal static class Capture {
    /// <summary>
    /// Returns the owning process, opened with SYNCHRONIZE and PROCESS_QUERY_LIMITED_INFORMATION,
    /// which the caller must close. A minimized window is refused unless allowMinimized is true.
    /// </summary>
    internal static IntPtr VerifyWindow(IntPtr window, bool allowMinimized, out uint processId) {
        if (!Native.IsWindow(window) || (!allowMinimized && Native.IsIconic(window))
            || Native.GetWindowThreadProcessId(window, out processId) == 0) {
            throw new InvalidOperationException("The iRacing window is closed or minimized.");
        }
        IntPtr process = Native.OpenProcess(0x00101000, false, processId);
        if (process == IntPtr.Zero) {
            throw new Win32Exception();
        }
        StringBuilder path = new StringBuilder(1024);
        int length = path.Capacity;
        if (!Native.QueryFullProcessImageName(process, 0, path, ref length)
            || !string.Equals(Path.GetFileName(path.ToString()), "iRacingSim64DX11.exe", StringComparison.OrdinalIgnoreCase)) {
            Native.CloseHandle(process);
            throw new InvalidOperationException("The window does not belong to iRacing.");
        }
        return process;
    }

    /// <summary>
    /// The activation factory and the factory pointer are released before returning; the item
    /// holds its own reference.
    /// </summary>
    internal static GraphicsCaptureItem WindowItem(IntPtr window) {
        const string name = "Windows.Graphics.Capture.GraphicsCaptureItem";
        IntPtr text, factory;
        Native.Check(Native.WindowsCreateString(name, name.Length, out text));
        try {
            Guid interop = typeof(CaptureInterop).GUID;
            Native.Check(Native.RoGetActivationFactory(text, ref interop, out factory));
        }
        finally {
            Native.WindowsDeleteString(text);
        }
        try {
            Guid iid = typeof(GraphicsCaptureItem).GUID;
            IntPtr item = ((CaptureInterop) Marshal.GetObjectForIUnknown(factory)).CreateForWindow(window, ref iid);
            try {
                return (GraphicsCaptureItem) Marshal.GetObjectForIUnknown(item);
            }
            finally {
                Native.Release(ref item);
            }
        }
        finally {
            Native.Release(ref factory);
        }
    }
}
