/*
 * Checks the arguments and starts one of two jobs: a broadcast, which goes to
 * ReplayGStreamerCapture.Run, or a replay served over stdio. For a replay, the code first confirms
 * that the window belongs to the iRacing process. It opens the parent process, creates the GPU
 * device and capture objects, and allocates three shared slots. Each "frame" request takes the
 * newest captured frame, scales it into a free slot through Draw, marks that slot busy and writes
 * a binary record. The parent must send "release id" to free a slot before it can be used again.
 * The order of cleanup matters, because the slots need the parent handle while they are disposed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;

/// <summary>
/// The entry point. The parent process starts one job, broadcast or replay, and talks to it over
/// stdio. Any failure ends the job with its message on stderr and exit code 1.
/// </summary>
internal static class Replayer {
    private const string Usage = "Usage: Replayer.exe broadcast <window> <width> <height> | "
        + "replay <window> <parent-pid> <width> <height> <keyed 0|1>";

    internal static int Main(string[] args) {
        long window;
        uint parentPid;
        int width, height;
        try {
            // The window argument must parse as a number, but Run receives its original text, not
            // the parsed value.
            if (args.Length == 4 && args[0] == "broadcast" && long.TryParse(args[1], out window)
                && int.TryParse(args[2], out width) && int.TryParse(args[3], out height)) {
                return ReplayGStreamerCapture.Run(args[1], width, height);
            }
            // A replay needs exactly six arguments, and the keyed flag must be the literal "0" or
            // "1".
            if (args.Length == 6 && args[0] == "replay" && long.TryParse(args[1], out window)
                && uint.TryParse(args[2], out parentPid) && int.TryParse(args[3], out width)
                && int.TryParse(args[4], out height) && (args[5] == "0" || args[5] == "1")) {
                return Replay(new IntPtr(window), parentPid, width, height, args[5] == "1");
            }
            Console.Error.WriteLine(Usage);
            return 1;
        }
        catch (Exception error) {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Scales the texture into the slot, through GStreamer first when converter is set. A keyed slot
    /// is taken with key 0 and handed to the parent with key 1.
    /// </summary>
    private static void Draw(GpuDevice gpu, ReplayGStreamerCapture converter, IntPtr texture, SizeInt32 size, Slot slot,
        out double submitMs, out double waitMs) {
        // Key 0 is acquired with a 1000 ms timeout before any GPU work writes into the slot
        // texture.
        if (slot.Mutex != IntPtr.Zero) {
            Native.Check(Native.Method<Native.AcquireKey>(slot.Mutex, 8)(slot.Mutex, 0, 1000));
        }
        if (converter != null) {
            // The converted texture is scaled while the converter's device lock is held. The
            // finally block unlocks and then releases the sample, even if Scale throws.
            IntPtr converted = converter.ConvertTexture(texture, size.Width, size.Height, slot.Width, slot.Height);
            converter.LockDevice();
            try {
                gpu.Scale(converted, slot, out submitMs, out waitMs);
            }
            finally {
                converter.UnlockDevice();
                converter.ReleaseSample();
            }
        }
        else {
            gpu.Scale(texture, slot, out submitMs, out waitMs);
        }
        if (slot.Mutex != IntPtr.Zero) {
            Native.Check(Native.Method<Native.ReleaseKey>(slot.Mutex, 9)(slot.Mutex, 1));
        }
    }

    /// <summary>
    /// Serves replay frames over stdio: each "frame" line on stdin scales the newest capture into a
    /// free slot and gets a record on stdout; "release id" frees that slot again. Returns 0 when
    /// stdin closes.
    /// </summary>
    private static int Replay(IntPtr window, uint parentPid, int width, int height, bool keyed) {
        uint iracing;
        // A minimized window is accepted here. The returned handle has synchronize access, which
        // the liveness check in the frame loop relies on.
        IntPtr process = Capture.VerifyWindow(window, true, out iracing);
        IntPtr parent = IntPtr.Zero;
        try {
            // 0x40 is PROCESS_DUP_HANDLE, so the slot handles can be copied into the parent.
            parent = Native.OpenProcess(0x40, false, parentPid);
            if (parent == IntPtr.Zero) {
                throw new Win32Exception();
            }
            using (GpuDevice gpu = new GpuDevice()) {
                GraphicsCaptureItem item = Capture.WindowItem(window);
                SizeInt32 size = item.Size;
                // The pool starts with two buffers at the item's size at this moment. A later
                // change in content size recreates it.
                using (Direct3D11CaptureFramePool pool = Direct3D11CaptureFramePool.CreateFreeThreaded(gpu.Winrt,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size))
                using (GraphicsCaptureSession session = pool.CreateCaptureSession(item))
                using (ReplayGStreamerCapture converter = ReplayGStreamerCapture.Installed
                    ? new ReplayGStreamerCapture(IntPtr.Zero, gpu.Device) : null)
                using (BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput())) {
                    session.StartCapture();
                    // Three slots allow at most three frames to be held by the parent at once. A
                    // fourth request with no release ends the job.
                    Slot[] slots = new Slot[3];
                    try {
                        for (int id = 0; id < slots.Length; id++) {
                            slots[id] = new Slot(gpu, parent, id, width, height, keyed);
                        }
                        Guid textureId = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
                        int index = 0;
                        string line;
                        while ((line = Console.ReadLine()) != null) {
                            if (line.StartsWith("release ", StringComparison.Ordinal)) {
                                // An id that is not a number or is out of range throws and ends
                                // the job. Releasing a slot that is already free does nothing.
                                slots[int.Parse(line.Substring(8), CultureInfo.InvariantCulture)].Busy = false;
                                continue;
                            }
                            if (line != "frame") {
                                throw new ArgumentException("Invalid frame request.");
                            }
                            // 0x102 is WAIT_TIMEOUT, meaning the game is still running.
                            if (Native.WaitForSingleObject(process, 0) != 0x102) {
                                throw new InvalidOperationException("Replay window closed.");
                            }
                            Slot slot = null;
                            double submitMs = 0, waitMs = 0;
                            // TryGetNextFrame can return null, and then the record reports slot
                            // -1.
                            using (Direct3D11CaptureFrame frame = pool.TryGetNextFrame()) {
                                if (frame != null) {
                                    // After a resize, the pool is recreated. The current frame is
                                    // still drawn, using the new size.
                                    if (frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height) {
                                        size = frame.ContentSize;
                                        pool.Recreate(gpu.Winrt, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                                    }
                                    // The free slot with the lowest id is chosen.
                                    slot = Array.Find(slots, free => !free.Busy);
                                    if (slot == null) {
                                        throw new InvalidOperationException("No free replay slot.");
                                    }
                                    // The native texture reference obtained here belongs to this
                                    // method, and the finally block releases it after Draw.
                                    IntPtr texture = ((DxgiAccess) frame.Surface).GetInterface(ref textureId);
                                    try {
                                        Draw(gpu, converter, texture, size, slot, out submitMs, out waitMs);
                                    }
                                    finally {
                                        Native.Release(ref texture);
                                    }
                                    // A slot is marked busy only after Draw succeeds, so a failed
                                    // draw leaves it free.
                                    slot.Busy = true;
                                }
                            }
                            // Record: slot id (-1 when no new frame), the slot's handle in the parent,
                            // width, height, a 1-based request counter, submit and wait times in ms.
                            output.Write(slot == null ? -1 : slot.Id);
                            output.Write(slot == null ? 0L : slot.Remote.ToInt64());
                            // The width and height written are the requested output size, not the
                            // captured size.
                            output.Write(width);
                            output.Write(height);
                            // The counter grows on every frame request, including those with no
                            // new frame. The record holds 4+8+4+4+4+8+8 = 40 bytes, written
                            // little-endian by BinaryWriter.
                            output.Write(++index);
                            output.Write(submitMs);
                            output.Write(waitMs);
                            output.Flush();
                        }
                        // The loop ends normally only when stdin closes.
                        return 0;
                    }
                    finally {
                        // Slots are disposed while the parent handle is still open, because
                        // Slot.Dispose duplicates its remote handle back out of the parent.
                        foreach (Slot slot in slots) {
                            if (slot != null) slot.Dispose();
                        }
                    }
                }
            }
        }
        finally {
            // The parent handle is closed only after every slot has been disposed inside the try
            // block.
            if (parent != IntPtr.Zero) Native.CloseHandle(parent);
            Native.CloseHandle(process);
        }
    }
}
