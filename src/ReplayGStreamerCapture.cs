/*
 * Runs a GStreamer Direct3D 11 pipeline in one of two modes chosen by the constructor. With a
 * shared GPU device, ConvertTexture pushes an external BGRA texture through an app source and
 * converter and returns the scaled texture pulled from the app sink; LockDevice, UnlockDevice and
 * ReleaseSample let a caller hold the device lock and drop the sample after using that result.
 * Without one, the pipeline captures a window through Windows Graphics Capture, converts it to
 * NV12 at a requested size and downloads it, and Run streams those frames to standard output, one
 * for each "frame" line on standard input. Both modes share the sample field, which keeps the
 * latest pulled sample alive until ReleaseSample or Dispose.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;

internal sealed class ReplayGStreamerCapture : IDisposable {
    private const string Gst = "gstreamer-1.0-0.dll";
    private const string D3D = "gstd3d11-1.0-0.dll";
    /// <summary>
    /// Native handles owned by this instance: the pipeline, its appsink, the wrapped D3D11 device,
    /// the last pulled sample, the element named "game" and the capsfilter used only in GPU mode.
    /// Dispose releases each one that is non-zero.
    /// </summary>
    private IntPtr pipeline, sink, device, sample, input, outputCaps;
    /// <summary>
    /// Source sizes cache the size last applied to the input (the window size in capture mode, the
    /// texture size in GPU mode), so crop or caps are rewritten only when it changes. Output sizes
    /// do the same for the requested frame size.
    /// </summary>
    private int sourceWidth, sourceHeight, outputWidth, outputHeight;
    /// <summary>
    /// Set only in window-capture mode; Pull uses its presence to decide whether to refresh the
    /// crop before each pull.
    /// </summary>
    private GraphicsCaptureItem broadcastWindow;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AddDllDirectory(string folder);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_init(IntPtr argc, IntPtr argv);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_parse_launch(string description, out IntPtr error);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_bin_get_by_name(IntPtr bin, string name);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern int gst_element_set_state(IntPtr element, int state);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_object_unref(IntPtr obj);
    [DllImport("gstapp-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_app_sink_try_pull_sample(IntPtr sink, ulong timeout);
    [DllImport("gstapp-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int gst_app_sink_is_eos(IntPtr sink);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_sample_get_buffer(IntPtr sample);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_sample_unref(IntPtr sample);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr gst_buffer_get_size(IntPtr buffer);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr gst_buffer_extract(IntPtr buffer, UIntPtr offset, [Out] byte[] pixels, UIntPtr size);
    [DllImport("glib-2.0-0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void g_error_free(IntPtr error);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_d3d11_device_new_wrapped(IntPtr device);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_d3d11_context_new(IntPtr device);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_d3d11_device_lock(IntPtr device);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_d3d11_device_unlock(IntPtr device);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern int gst_is_d3d11_memory(IntPtr memory);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_d3d11_memory_get_resource_handle(IntPtr memory);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_element_set_context(IntPtr element, IntPtr context);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_context_unref(IntPtr context);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_buffer_peek_memory(IntPtr buffer, uint index);
    [DllImport(D3D, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_d3d11_allocator_alloc_wrapped(IntPtr allocator, IntPtr device, IntPtr texture, UIntPtr size, IntPtr data, IntPtr notify);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_buffer_new();
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_buffer_append_memory(IntPtr buffer, IntPtr memory);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr gst_caps_from_string(string value);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_caps_unref(IntPtr caps);
    [DllImport(Gst, CallingConvention = CallingConvention.Cdecl)] private static extern void gst_util_set_object_arg(IntPtr obj, string name, string value);
    [DllImport("gstapp-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void gst_app_src_set_caps(IntPtr source, IntPtr caps);
    [DllImport("gstapp-1.0-0.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int gst_app_src_push_buffer(IntPtr source, IntPtr buffer);

    /// <summary>
    /// True when the bundled D3D11 plugin exists in the same plugin folder under the application
    /// directory that Initialize points GStreamer at.
    /// </summary>
    internal static bool Installed {
        get {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gstreamer",
                "lib", "gstreamer-1.0", "gstd3d11.dll"));
        }
    }

    /// <summary>
    /// Must run before the first call into any GStreamer DLL, because those imports are resolved by
    /// name on first use and need the bundled gstreamer/bin folder on the search path set here. The
    /// environment variables are set before gst_init because GStreamer reads them during
    /// initialisation, and the registry cache goes to a fixed file in the temp folder.
    /// </summary>
    private static void Initialize() {
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gstreamer");
        // Either failure raises Win32Exception carrying the last Win32 error, which these imports
        // record because they set SetLastError.
        if (!SetDefaultDllDirectories(0xc00) || AddDllDirectory(Path.Combine(root, "bin")) == IntPtr.Zero) {
            throw new Win32Exception();
        }
        if (LoadLibraryEx("GraphicsCapture.dll", IntPtr.Zero, 0x800) == IntPtr.Zero) {
            throw new Win32Exception();
        }
        string plugins = Path.Combine(root, "lib", "gstreamer-1.0");
        Environment.SetEnvironmentVariable("GST_PLUGIN_SYSTEM_PATH_1_0", plugins);
        Environment.SetEnvironmentVariable("GST_PLUGIN_PATH_1_0", plugins);
        Environment.SetEnvironmentVariable("GST_REGISTRY_FORK", "no");
        Environment.SetEnvironmentVariable("GST_REGISTRY_1_0", Path.Combine(Path.GetTempPath(),
            "milelix-replay-gstreamer-registry.bin"));
        gst_init(IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// A non-zero gpuDevice selects texture-conversion mode, and hwnd, width and height go unused.
    /// Otherwise hwnd is the window to capture, and width and height give the NV12 output size,
    /// which Run validates before calling.
    /// </summary>
    internal ReplayGStreamerCapture(IntPtr hwnd, IntPtr gpuDevice, int width = 0, int height = 0) {
        try {
            Initialize();
            // In GPU mode the app source and capsfilter start with no caps. ConvertTexture fills
            // in both on its first call because the cached sizes start at zero.
            string source = gpuDevice != IntPtr.Zero
                ? "appsrc name=game is-live=true format=time do-timestamp=true ! "
                    + "d3d11convert ! capsfilter name=output"
                : string.Format(CultureInfo.InvariantCulture,
                    "d3d11screencapturesrc name=game capture-api=wgc window-handle={0} "
                    + "show-cursor=false show-border=false ! "
                    + "video/x-raw(memory:D3D11Memory),framerate=60/1 ! "
                    + "d3d11convert ! video/x-raw(memory:D3D11Memory),format=NV12,"
                    + "colorimetry=bt709,width={1},height={2},pixel-aspect-ratio=1/1 ! "
                    + "d3d11download", hwnd.ToInt64(), width, height);
            // The appsink keeps a single buffer, drops older ones and does not sync to the clock,
            // so each pull gets the newest frame instead of a backlog.
            string description = source
                + " ! appsink name=frames max-buffers=1 leaky-type=downstream sync=false";
            IntPtr error;
            pipeline = gst_parse_launch(description, out error);
            if (error != IntPtr.Zero) {
                // A GError holds a 32-bit domain and a 32-bit code before its message pointer, so
                // offset 8 reads the message. The error is freed before the exception is thrown.
                string message = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8));
                g_error_free(error);
                throw new InvalidOperationException(message);
            }
            if (pipeline == IntPtr.Zero) {
                throw new InvalidOperationException("Could not create GStreamer capture.");
            }
            // Both descriptions name their source "game", so input is the app source in GPU mode
            // and the screen-capture source otherwise. Caps or crop properties are set on it
            // later.
            input = gst_bin_get_by_name(pipeline, "game");
            if (gpuDevice != IntPtr.Zero) {
                // Wraps the caller's device so the pipeline elements use it. The context is set on
                // the whole pipeline, and the local context reference is released in finally even
                // if setting it throws.
                device = gst_d3d11_device_new_wrapped(gpuDevice);
                if (device == IntPtr.Zero) {
                    throw new InvalidOperationException("Could not share the iRacing capture device.");
                }
                IntPtr context = gst_d3d11_context_new(device);
                try {
                    gst_element_set_context(pipeline, context);
                }
                finally {
                    gst_context_unref(context);
                }
                outputCaps = gst_bin_get_by_name(pipeline, "output");
            }
            else {
                // The item's Size drives the crop. The output size must be stored before
                // UpdateBroadcastCrop because that method divides by outputHeight.
                broadcastWindow = Capture.WindowItem(hwnd);
                outputWidth = width;
                outputHeight = height;
                UpdateBroadcastCrop();
            }
            sink = gst_bin_get_by_name(pipeline, "frames");
            // A missing appsink or a zero result from the state change aborts construction.
            if (sink == IntPtr.Zero || gst_element_set_state(pipeline, 4) == 0) {
                throw new InvalidOperationException("Could not start GStreamer capture.");
            }
        }
        catch {
            // Dispose checks every handle before releasing it, so anything built before the
            // failure is released, and then the original exception is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Crops the window horizontally to the output aspect ratio, centred. With a 2560x1080 window
    /// and 1280x720 output, the width is 1920 and crop-x is 320.
    /// </summary>
    private void UpdateBroadcastCrop() {
        SizeInt32 size = broadcastWindow.Size;
        // A non-positive or unchanged size returns early, so the properties are rewritten only on
        // a real resize.
        if (size.Width <= 0 || size.Height <= 0
            || (size.Width == sourceWidth && size.Height == sourceHeight)) {
            return;
        }
        sourceWidth = size.Width;
        sourceHeight = size.Height;
        // Finds the width that matches the output aspect at full height, capped at the window
        // width; the long product keeps the multiplication from overflowing. For a 1280x1080
        // window and 1280x720 output it is min(1280, 1920) = 1280, so crop-x is 0.
        int width = Math.Min(sourceWidth, (int)((long)sourceHeight * outputWidth / outputHeight));
        gst_util_set_object_arg(input, "crop-x", ((sourceWidth - width) / 2).ToString(CultureInfo.InvariantCulture));
        // A crop equal to the full width is written as 0, so in the 1280x1080 case crop-width
        // becomes 0.
        gst_util_set_object_arg(input, "crop-width", (width < sourceWidth ? width : 0)
            .ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Keeps the pulled sample in the sample field and returns its buffer, which stays valid only
    /// until ReleaseSample. Run releases the sample after each copy.
    /// </summary>
    private IntPtr Pull(bool first) {
        if (broadcastWindow != null) {
            UpdateBroadcastCrop();
        }
        // GStreamer timeouts are in nanoseconds, so the first pull waits up to 4 s while the
        // pipeline starts and later pulls wait up to 1 s.
        sample = gst_app_sink_try_pull_sample(sink, (ulong)(first ? 4000000000L : 1000000000L));
        // A timeout on the first pull, or after the sink has reached end of stream, throws. A
        // later timeout while still streaming returns zero, so the caller can report an empty
        // frame.
        if (sample == IntPtr.Zero && (first || gst_app_sink_is_eos(sink) != 0)) {
            throw new InvalidOperationException("No frames from the iRacing window.");
        }
        return sample == IntPtr.Zero ? IntPtr.Zero : gst_sample_get_buffer(sample);
    }

    /// <summary>
    /// Wraps the caller's BGRA texture in a GStreamer buffer, pushes it through the converter and
    /// returns the native handle from the first memory of the pulled buffer. That handle belongs to
    /// the held sample, so it is used before ReleaseSample.
    /// </summary>
    internal IntPtr ConvertTexture(IntPtr texture, int width, int height, int destWidth, int destHeight) {
        // Source caps are replaced only when the texture size changes. The first call always sets
        // them because sourceWidth starts at 0.
        if (width != sourceWidth || height != sourceHeight) {
            IntPtr sourceCaps = gst_caps_from_string("video/x-raw(memory:D3D11Memory),format=BGRA,"
                + "framerate=120/1,pixel-aspect-ratio=1/1,width=" + width + ",height=" + height);
            try {
                gst_app_src_set_caps(input, sourceCaps);
            }
            finally {
                gst_caps_unref(sourceCaps);
            }
            sourceWidth = width;
            sourceHeight = height;
        }
        // The capsfilter's caps are rewritten only when the destination size changes, and
        // d3d11convert scales to match them.
        if (destWidth != outputWidth || destHeight != outputHeight) {
            gst_util_set_object_arg(outputCaps, "caps",
                "video/x-raw(memory:D3D11Memory),format=BGRA,framerate=120/1,"
                + "pixel-aspect-ratio=1/1,width=" + destWidth + ",height=" + destHeight);
            outputWidth = destWidth;
            outputHeight = destHeight;
        }
        // The size argument is 4 bytes per BGRA pixel, so 1920x1080 gives 8294400. The ulong
        // arithmetic keeps the product from overflowing.
        IntPtr memory = gst_d3d11_allocator_alloc_wrapped(IntPtr.Zero, device, texture,
            (UIntPtr)((ulong)width * (ulong)height * 4), IntPtr.Zero, IntPtr.Zero);
        if (memory == IntPtr.Zero) {
            throw new InvalidDataException("Could not import the Windows capture texture.");
        }
        IntPtr buffer = gst_buffer_new();
        gst_buffer_append_memory(buffer, memory);
        // The app source takes ownership of the pushed buffer, so it is not unreffed here. Any
        // result other than 0 throws.
        if (gst_app_src_push_buffer(input, buffer) != 0) {
            throw new InvalidDataException("The replay texture stream stopped.");
        }
        // Pulls under the first-pull rules, so a conversion that yields nothing within 4 s throws
        // instead of returning zero.
        IntPtr convertedBuffer = Pull(true);
        IntPtr converted = gst_buffer_peek_memory(convertedBuffer, 0);
        // Only D3D11 memory carries a resource handle, so any other memory type is rejected.
        if (converted == IntPtr.Zero || gst_is_d3d11_memory(converted) == 0) {
            throw new InvalidDataException("Expected a D3D11 texture.");
        }
        return gst_d3d11_memory_get_resource_handle(converted);
    }

    /// <summary>
    /// Take and release GStreamer's lock on the wrapped device, which is set only in GPU mode.
    /// </summary>
    internal void LockDevice() {
        gst_d3d11_device_lock(device);
    }

    internal void UnlockDevice() {
        gst_d3d11_device_unlock(device);
    }

    /// <summary>
    /// Drops the reference taken by Pull and clears the field, so a repeated call, including the
    /// one from Dispose, does nothing more.
    /// </summary>
    internal void ReleaseSample() {
        if (sample != IntPtr.Zero) {
            gst_sample_unref(sample);
            sample = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The pipeline's state change runs before any reference is released. The element references
    /// from gst_bin_get_by_name are released before the pipeline and the device. Zeroing each field
    /// makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() {
        ReleaseSample();
        if (pipeline != IntPtr.Zero) {
            gst_element_set_state(pipeline, 1);
        }
        if (input != IntPtr.Zero) {
            gst_object_unref(input);
            input = IntPtr.Zero;
        }
        if (outputCaps != IntPtr.Zero) {
            gst_object_unref(outputCaps);
            outputCaps = IntPtr.Zero;
        }
        if (sink != IntPtr.Zero) {
            gst_object_unref(sink);
            sink = IntPtr.Zero;
        }
        if (pipeline != IntPtr.Zero) {
            gst_object_unref(pipeline);
            pipeline = IntPtr.Zero;
        }
        if (device != IntPtr.Zero) {
            gst_object_unref(device);
            device = IntPtr.Zero;
        }
    }

    /// <summary>
    /// For each "frame" line on standard input, writes a binary record to standard output and
    /// flushes it. The record holds a header and, when a frame arrived, the NV12 bytes. Returns 0
    /// when input ends and throws on anything else.
    /// </summary>
    internal static int Run(string window, int width, int height) {
        // Accepts a width from 160 to 1920 that is a multiple of 4, and an even height from 90 to
        // 1080; the even height keeps NV12's half-height chroma plane whole.
        if (width < 160 || height < 90 || width > 1920 || height > 1080
            || width % 4 != 0 || height % 2 != 0) {
            throw new ArgumentException("Invalid GStreamer frame size.");
        }
        // The window argument is a decimal handle value; long.Parse throws if it is malformed.
        IntPtr target = new IntPtr(long.Parse(window, CultureInfo.InvariantCulture));
        uint iracing;
        // The returned process handle is closed in finally, even when creating the capture or
        // running the loop throws.
        IntPtr process = Capture.VerifyWindow(target, false, out iracing);
        try {
            using (ReplayGStreamerCapture capture = new ReplayGStreamerCapture(target, IntPtr.Zero, width, height)) {
                // NV12 takes 1.5 bytes per pixel, so 1280x720 gives 1382400 bytes; checked turns
                // an overflow of the product into an exception.
                byte[] pixels = new byte[checked(width * height * 3) / 2];
                UIntPtr pixelSize = (UIntPtr)pixels.Length;
                int index = 0;
                using (BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput())) {
                    string line;
                    // Any line other than "frame" aborts the run, and the end of input ends it
                    // normally.
                    while ((line = Console.ReadLine()) != null) {
                        if (line != "frame") {
                            throw new ArgumentException("Invalid frame request.");
                        }
                        uint currentProcess;
                        // Before each frame, the window must still belong to the process id from
                        // VerifyWindow, the zero-delay wait on the process must return 0x102, and
                        // the window must not be minimised.
                        Native.GetWindowThreadProcessId(target, out currentProcess);
                        if (currentProcess != iracing || Native.WaitForSingleObject(process, 0) != 0x102
                            || Native.IsIconic(target)) {
                            throw new InvalidOperationException("Replay window closed or minimized.");
                        }
                        // The first request uses the first-pull rules, so getting no frame within
                        // 4 s at start is an error. Later empty pulls become records with length
                        // 0.
                        IntPtr buffer = capture.Pull(index == 0);
                        if (buffer != IntPtr.Zero) {
                            try {
                                // The frame must be exactly the NV12 size, with no padding; any
                                // other layout is rejected instead of written.
                                if (gst_buffer_get_size(buffer) != pixelSize
                                    || gst_buffer_extract(buffer, UIntPtr.Zero, pixels, pixelSize) != pixelSize) {
                                    throw new InvalidDataException("Unexpected GStreamer video frame layout.");
                                }
                            }
                            finally {
                                // The sample is released even when the check throws, so it never
                                // outlives the copy into pixels.
                                capture.ReleaseSample();
                            }
                        }
                        // Each record header, written little-endian by BinaryWriter, is: int
                        // payload length (0 for no frame), int width, int height, an int sequence
                        // number starting at 1, then a double of milliseconds since the Unix
                        // epoch. That makes 24 bytes before any pixels.
                        output.Write(buffer == IntPtr.Zero ? 0 : pixels.Length);
                        output.Write(width);
                        output.Write(height);
                        output.Write(++index);
                        output.Write((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
                        if (buffer != IntPtr.Zero) {
                            output.Write(pixels);
                        }
                        // Each record is flushed so the reader gets the frame before the next
                        // request is read.
                        output.Flush();
                    }
                }
                return 0;
            }
        }
        finally {
            Native.CloseHandle(process);
        }
    }
}
