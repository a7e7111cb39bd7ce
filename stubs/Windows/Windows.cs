// Stand-in for the WinRT metadata of Windows.Graphics.* (the Windows SDK contracts package is not
// served): only the members that Replayer calls. The interfaces are COM views of the native objects
// in stubs/windows.c; the frame pool, session and frame are small classes over its CaptureFrame.
using System;
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Graphics {
    public struct SizeInt32 { public int Width, Height; }
}

namespace Windows.Graphics.DirectX {
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11 {
    /// <summary>
    /// Mono cannot call IDisposable through a COM interface, so Dispose is declared here.
    /// </summary>
    [ComImport, Guid("A37624AB-8D5F-4650-9D3E-9EAE3D9BC670"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDirect3DDevice { void Dispose(); }

    [ComImport, Guid("0BF4A146-13C1-4694-BEE3-7ABF5F5EB6B4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDirect3DSurface { }
}

namespace Windows.Graphics.Capture {
    [ComImport, Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface GraphicsCaptureItem { SizeInt32 Size { get; } }

    public sealed class Direct3D11CaptureFramePool : IDisposable {
        private SizeInt32 size;
        private GraphicsCaptureSession session;

        [DllImport("GraphicsCapture.dll")]
        private static extern IntPtr CaptureFrame(IntPtr item, SizeInt32 size, out SizeInt32 content);

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) {
            return new Direct3D11CaptureFramePool { size = size };
        }

        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) {
            this.size = size;
        }

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) {
            return session = new GraphicsCaptureSession(Marshal.GetIUnknownForObject(item));
        }

        /// <summary>
        /// Null until the session has started, and while the window shows nothing.
        /// </summary>
        public Direct3D11CaptureFrame TryGetNextFrame() {
            if (session == null || !session.Started) return null;
            SizeInt32 content;
            IntPtr surface = CaptureFrame(session.Item, size, out content);
            return surface == IntPtr.Zero ? null : new Direct3D11CaptureFrame(surface, content);
        }

        public void Dispose() { }
    }

    public sealed class GraphicsCaptureSession : IDisposable {
        internal IntPtr Item;
        internal bool Started;

        internal GraphicsCaptureSession(IntPtr item) { Item = item; }

        public void StartCapture() { Started = true; }

        public void Dispose() {
            if (Item != IntPtr.Zero) Marshal.Release(Item);
            Item = IntPtr.Zero;
        }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable {
        public readonly IDirect3DSurface Surface;
        public readonly SizeInt32 ContentSize;

        internal Direct3D11CaptureFrame(IntPtr surface, SizeInt32 content) {
            try { Surface = (IDirect3DSurface) Marshal.GetObjectForIUnknown(surface); } finally { Marshal.Release(surface); }
            ContentSize = content;
        }

        public void Dispose() { Marshal.ReleaseComObject(Surface); }
    }
}
