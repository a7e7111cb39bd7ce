/*
 * Resizes captured GPU frames into shareable output textures on a Direct3D 11 device. GpuDevice
 * creates the device, compiles one box-filter shader pair and a sampler, and Scale then either
 * copies a source texture straight into a Slot or draws it through a chain of ScaleSurface
 * intermediates, each at most halving the size, before a final draw into the Slot. Slot owns a
 * texture whose shared handle is duplicated into a parent process. For slots without a keyed
 * mutex, Scale then polls a query, sleeping through PreciseWait between polls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

/// <summary>
/// Sleeps for sub-millisecond intervals on one waitable timer, created once and reused by every
/// Sleep call, which blocks the calling thread.
/// </summary>
internal sealed class PreciseWait : IDisposable {
    private readonly IntPtr timer = Native.CreateWaitableTimerEx(IntPtr.Zero, null, 2, 0x1F0003);

    /// <summary>
    /// A zero handle means creation failed, and the parameterless Win32Exception picks up the last
    /// error recorded by the import.
    /// </summary>
    internal PreciseWait() { if (timer == IntPtr.Zero) throw new Win32Exception(); }

    internal void Sleep(double seconds) {
        // Negative due times are relative and counted in 100-nanosecond units, so 0.0002 s becomes
        // 2000 units and due = -2000. Math.Max keeps at least one unit, so zero or negative
        // seconds still give a short relative wait of -1 rather than 0.
        long due = -Math.Max(1, (long)Math.Ceiling(seconds * 10000000));
        if (!Native.SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false)) throw new Win32Exception();
        // Blocks until the timer fires, for at most 2000 ms.
        Native.WaitForSingleObject(timer, 2000);
    }

    public void Dispose() { Native.CloseHandle(timer); }
}

/// <summary>
/// Owns the device, context, shaders, sampler, query and scaling cache. The ScaleSurface and Slot
/// constructors read Device directly to create their textures.
/// </summary>
internal sealed class GpuDevice : IDisposable {
    internal IntPtr Device, Context;
    internal IDirect3DDevice Winrt;
    private IntPtr vertex, pixel, sampler, query;
    /// <summary>
    /// Shader views of source textures, keyed by texture pointer, so repeated frames from the same
    /// texture reuse one view. Scale keeps at most three.
    /// </summary>
    private readonly Dictionary<IntPtr, IntPtr> sourceViews = new Dictionary<IntPtr, IntPtr>();
    /// <summary>
    /// Intermediate surfaces, ordered from largest to smallest, in the order the filter passes draw
    /// them.
    /// </summary>
    private readonly List<ScaleSurface> reductions = new List<ScaleSurface>();
    private readonly PreciseWait waiter = new PreciseWait();
    /// <summary>
    /// Sizes the current reduction chain was built for. All start at zero, so the first call that
    /// needs filtering builds the chain.
    /// </summary>
    private int sourceWidth, sourceHeight, outputWidth, outputHeight;

    internal GpuDevice() {
        int level;
        Native.Check(Native.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7, out Device, out level, out Context));
        IntPtr raw = Native.Query(Device, "54EC77FA-1377-44E6-8C32-88FD5F44C84C"), inspectable;
        // The queried interface is only needed for this call, so finally releases it even when the
        // conversion fails.
        try { Native.Check(Native.CreateDirect3D11DeviceFromDXGIDevice(raw, out inspectable)); } finally { Native.Release(ref raw); }
        // GetObjectForIUnknown gives the runtime wrapper its own reference, so the raw inspectable
        // pointer is released here.
        try { Winrt = (IDirect3DDevice) Marshal.GetObjectForIUnknown(inspectable); } finally { Native.Release(ref inspectable); }

        // vs builds one triangle that covers the viewport from vertex ids alone: ids 0, 1 and 2
        // give uv (0,0), (2,0), (0,2) and positions (-1,1), (3,1), (-1,-3), so no vertex buffer is
        // needed. ps averages the source texels an output pixel covers. The footprint is the
        // pixel's size in source texels, at least 1. Each tap in a 3x3 block is weighted by its
        // overlap with [lo,hi], and the sum is divided by the footprint area. Three taps per axis
        // span footprints of up to 2 texels, which is why Scale halves large sources first.
        const string source = @"
struct V { float4 p:SV_POSITION; float2 uv:TEXCOORD0; };
V vs(uint id:SV_VertexID) { V v; v.uv=float2((id<<1)&2,id&2); v.p=float4(v.uv*float2(2,-2)+float2(-1,1),0,1); return v; }
Texture2D image:register(t0); SamplerState linearClamp:register(s0);
float4 ps(V v):SV_TARGET {
    uint w,h; image.GetDimensions(w,h); float2 dimensions=float2(w,h);
    float2 footprint=max(float2(1,1),abs(float2(ddx(v.uv.x),ddy(v.uv.y)))*dimensions);
    float2 lo=v.uv*dimensions-footprint*.5, hi=lo+footprint, base=floor(lo);
    float3 sum=0;
    [unroll] for(int y=0;y<3;y++) {
        float py=base.y+y, wy=max(0,min(py+1,hi.y)-max(py,lo.y));
        [unroll] for(int x=0;x<3;x++) {
            float px=base.x+x, wx=max(0,min(px+1,hi.x)-max(px,lo.x));
            sum+=image.SampleLevel(linearClamp,(float2(px,py)+.5)/dimensions,0).rgb*wx*wy;
        }
    }
    return float4(sum/(footprint.x*footprint.y),1);
}";
        // The last argument picks the device vtable entry that creates that kind of shader.
        vertex = Compile(source, "vs", 12);
        pixel = Compile(source, "ps", 15);
        Native.SamplerDesc desc = new Native.SamplerDesc { Filter = 0x15, U = 3, V = 3, W = 3, MaxLod = float.MaxValue, Comparison = 1 };
        Native.Check(Native.Method<Native.Sampler>(Device, 23)(Device, ref desc, out sampler));
        // The query is created once and reused for the completion wait of every Scale call that
        // writes to a non-keyed slot.
        Native.QueryDesc queryDesc = new Native.QueryDesc();
        Native.Check(Native.Method<Native.QueryCreate>(Device, 24)(Device, ref queryDesc, out query));
    }

    /// <summary>
    /// Compiles one entry point of the shared HLSL source against a profile named after it plus
    /// _4_0 (vs_4_0 or ps_4_0). It then creates the shader through the device vtable entry given in
    /// slot.
    /// </summary>
    private IntPtr Compile(string source, string entry, int slot) {
        byte[] text = Encoding.ASCII.GetBytes(source);
        IntPtr code, errors;
        int compiled = Native.D3DCompile(text, (UIntPtr) (ulong) text.Length, "replay-scale", IntPtr.Zero, IntPtr.Zero, entry, entry + "_4_0", 1 << 15, 0, out code, out errors);
        // The error blob is released before Check, so it is not leaked when compilation throws.
        // Its text is discarded.
        Native.Release(ref errors);
        Native.Check(compiled);
        try {
            IntPtr result;
            // The bytecode pointer and length come from the blob's own vtable. The blob is
            // released in finally, whether or not shader creation succeeds.
            Native.Check(Native.Method<Native.Shader>(Device, slot)(Device, Native.Method<Native.BlobData>(code, 3)(code), Native.Method<Native.BlobSize>(code, 4)(code), IntPtr.Zero, out result));
            return result;
        } finally { Native.Release(ref code); }
    }

    /// <summary>
    /// Runs one filter pass. It binds view as the pixel shader input and target as the only render
    /// target, sets a viewport of width by height, and draws the three-vertex triangle.
    /// </summary>
    private void DrawTo(IntPtr view, IntPtr target, int width, int height) {
        Native.Method<Native.BindArray>(Context, 8)(Context, 0, 1, ref view);
        Native.Method<Native.RenderTarget>(Context, 33)(Context, 1, ref target, IntPtr.Zero);
        Native.Viewport viewport = new Native.Viewport { Width = width, Height = height, MaxDepth = 1 };
        Native.Method<Native.ViewportSet>(Context, 44)(Context, 1, ref viewport);
        Native.Method<Native.Draw>(Context, 13)(Context, 3, 0);
        // Both bindings are cleared afterwards so the texture just written can be bound as input
        // to the next pass, because Direct3D 11 will not keep one resource bound as both input and
        // output.
        IntPtr empty = IntPtr.Zero;
        Native.Method<Native.BindArray>(Context, 8)(Context, 0, 1, ref empty);
        Native.Method<Native.RenderTarget>(Context, 33)(Context, 0, ref empty, IntPtr.Zero);
    }

    /// <summary>
    /// Releases every cached source view and intermediate surface. Scale calls it before rebuilding
    /// for new sizes, and Dispose calls it at teardown.
    /// </summary>
    private void ResetScale() {
        foreach (KeyValuePair<IntPtr, IntPtr> pair in sourceViews) { IntPtr value = pair.Value; Native.Release(ref value); }
        sourceViews.Clear();
        foreach (ScaleSurface surface in reductions) surface.Dispose();
        reductions.Clear();
    }

    /// <summary>
    /// Writes source into slot's texture. submitMs reports the time spent issuing the work and
    /// waitMs the time spent waiting for the query. The source description is read first to choose
    /// between a plain copy and the filter chain.
    /// </summary>
    internal void Scale(IntPtr source, Slot slot, out double submitMs, out double waitMs) {
        Native.TextureDesc sourceDesc;
        Native.Method<Native.TextureDescription>(source, 10)(source, out sourceDesc);
        Stopwatch clock = Stopwatch.StartNew();
        // Equal sizes need no filtering, so the whole resource is copied.
        if (sourceDesc.Width == slot.Width && sourceDesc.Height == slot.Height) {
            Native.Method<Native.CopyResource>(Context, 47)(Context, slot.Texture, source);
        } else {
            // The chain depends on both the source and the output sizes, so a change in either
            // rebuilds it.
            if (sourceWidth != sourceDesc.Width || sourceHeight != sourceDesc.Height || outputWidth != slot.Width || outputHeight != slot.Height) {
                ResetScale();
                sourceWidth = (int) sourceDesc.Width; sourceHeight = (int) sourceDesc.Height;
                outputWidth = slot.Width; outputHeight = slot.Height;
                int width = sourceWidth, height = sourceHeight;
                // Each step halves with rounding up, never below the output size, until both axes
                // are within 2x of the output. For example, 3840x2160 to 640x360 adds 1920x1080,
                // then 960x540, then stops because 960 <= 1280 and 540 <= 720. The final pass then
                // shrinks by 1.5. A source already within 2x adds no surfaces.
                while (width > outputWidth * 2 || height > outputHeight * 2) {
                    width = Math.Max(outputWidth, (width + 1) / 2);
                    height = Math.Max(outputHeight, (height + 1) / 2);
                    reductions.Add(new ScaleSurface(this, width, height));
                }
            }
            IntPtr input;
            if (!sourceViews.TryGetValue(source, out input)) {
                // When a fourth distinct source arrives, all cached views are released and the
                // cache starts over.
                if (sourceViews.Count >= 3) {
                    foreach (KeyValuePair<IntPtr, IntPtr> pair in sourceViews) { IntPtr value = pair.Value; Native.Release(ref value); }
                    sourceViews.Clear();
                }
                Native.Check(Native.Method<Native.View>(Device, 7)(Device, source, IntPtr.Zero, out input));
                sourceViews.Add(source, input);
            }
            Native.Method<Native.BindShader>(Context, 11)(Context, vertex, IntPtr.Zero, 0);
            Native.Method<Native.BindShader>(Context, 9)(Context, pixel, IntPtr.Zero, 0);
            Native.Method<Native.BindArray>(Context, 10)(Context, 0, 1, ref sampler);
            Native.Method<Native.Topology>(Context, 24)(Context, 4);
            // Each surface is drawn from the previous output, and its view becomes the next input,
            // ending with the draw into the slot.
            foreach (ScaleSurface surface in reductions) { DrawTo(input, surface.Target, surface.Width, surface.Height); input = surface.View; }
            DrawTo(input, slot.Target, slot.Width, slot.Height);
        }

        // Keyed slots skip the completion wait: waitMs is 0, and submitMs covers only issuing the
        // commands.
        if (slot.Mutex != IntPtr.Zero) {
            submitMs = clock.Elapsed.TotalMilliseconds;
            waitMs = 0;
            return;
        }
        // The query is handed to the context before submitMs is taken, and GetData below polls
        // that same query.
        Native.Method<Native.ObjectCall>(Context, 28)(Context, query);
        Native.Method<Native.VoidCall>(Context, 111)(Context);
        submitMs = clock.Elapsed.TotalMilliseconds;
        // Stopwatch.Frequency is ticks per second, so the deadline falls one second from now.
        long timeout = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
        int data;
        const uint DONOTFLUSH = 1;
        Native.GetData readback = Native.Method<Native.GetData>(Context, 29);
        int status;
        // A status of 1 means the result is not ready yet. DONOTFLUSH keeps each poll from
        // flushing again, and the thread sleeps 0.2 ms between polls until the deadline makes it
        // throw.
        while ((status = readback(Context, query, out data, sizeof(int), DONOTFLUSH)) == 1) {
            if (Stopwatch.GetTimestamp() > timeout) throw new Exception("GPU capture stalled.");
            waiter.Sleep(0.0002);
        }
        // Check throws only for failure codes, so any other status ends the wait normally.
        Native.Check(status);
        waitMs = clock.Elapsed.TotalMilliseconds - submitMs;
    }

    /// <summary>
    /// Releases cached views and surfaces, then the timer, then the pipeline objects and the WinRT
    /// wrapper, and finally the context and the device.
    /// </summary>
    public void Dispose() {
        ResetScale();
        waiter.Dispose();
        Native.Release(ref query);
        Native.Release(ref sampler);
        Native.Release(ref pixel);
        Native.Release(ref vertex);
        if (Winrt != null) Winrt.Dispose();
        Native.Release(ref Context);
        Native.Release(ref Device);
    }
}

/// <summary>
/// One intermediate texture of the reduction chain. Target lets a pass draw into it, and View lets
/// the next pass read it.
/// </summary>
internal sealed class ScaleSurface : IDisposable {
    internal readonly int Width;
    internal readonly int Height;
    internal IntPtr Texture, Target, View;

    internal ScaleSurface(GpuDevice gpu, int width, int height) {
        Width = width;
        Height = height;
        // A failure at any step releases what was created so far and rethrows. Release skips
        // pointers that are still zero.
        try {
            Native.TextureDesc desc = new Native.TextureDesc();
            desc.Width = (uint) width; desc.Height = (uint) height; desc.Mips = 1; desc.Arrays = 1; desc.Format = 87; desc.Samples = 1; desc.Bind = 40;
            Native.Check(Native.Method<Native.Texture>(gpu.Device, 5)(gpu.Device, ref desc, IntPtr.Zero, out Texture));
            Native.Check(Native.Method<Native.View>(gpu.Device, 9)(gpu.Device, Texture, IntPtr.Zero, out Target));
            Native.Check(Native.Method<Native.View>(gpu.Device, 7)(gpu.Device, Texture, IntPtr.Zero, out View));
        } catch { Dispose(); throw; }
    }

    public void Dispose() {
        Native.Release(ref View);
        Native.Release(ref Target);
        Native.Release(ref Texture);
    }
}

/// <summary>
/// An output texture shared with another process. Remote holds the shared handle's value inside
/// parentProcess, and Mutex is set only for keyed slots.
/// </summary>
internal sealed class Slot : IDisposable {
    internal int Id;
    internal int Width;
    internal int Height;
    internal bool Busy;
    internal IntPtr Texture, Target, Handle, Remote, Mutex;
    private readonly IntPtr parent;

    internal Slot(GpuDevice device, IntPtr parentProcess, int id, int width, int height, bool keyed) {
        parent = parentProcess;
        Id = id; Width = width; Height = height;
        Native.TextureDesc desc = new Native.TextureDesc();
        // keyed picks one of two Misc values. Only the keyed case also queries the mutex interface
        // below.
        desc.Width = (uint) width; desc.Height = (uint) height; desc.Mips = 1; desc.Arrays = 1; desc.Format = 87; desc.Samples = 1; desc.Bind = 40; desc.Misc = (uint) (keyed ? 0x900 : 0x802);
        IntPtr dxgi;
        // Any failure releases what was created so far through Dispose and then rethrows.
        try {
            Native.Check(Native.Method<Native.Texture>(device.Device, 5)(device.Device, ref desc, IntPtr.Zero, out Texture));
            if (keyed) Mutex = Native.Query(Texture, "9D8E1289-D7B3-465F-8126-250E349AF85D");
            Native.Check(Native.Method<Native.View>(device.Device, 9)(device.Device, Texture, IntPtr.Zero, out Target));
            // The texture's DXGI interface is needed only to create the shared handle, and it is
            // released right after.
            dxgi = Native.Query(Texture, "30961379-4609-4A41-998E-54FE567EE0C1");
            try { Native.Check(Native.Method<Native.Share>(dxgi, 13)(dxgi, IntPtr.Zero, 0x80000001, IntPtr.Zero, out Handle)); }
            finally { Native.Release(ref dxgi); }
            if (!Native.DuplicateHandle(Native.GetCurrentProcess(), Handle, parent, out Remote, 0, false, 2))
                throw new Win32Exception();
        } catch { Dispose(); throw; }
    }

    public void Dispose() {
        // The parent's copy is duplicated back into this process and that local copy is closed.
        // Remote is cleared even when the duplication fails.
        if (Remote != IntPtr.Zero) {
            IntPtr local;
            if (Native.DuplicateHandle(parent, Remote, Native.GetCurrentProcess(), out local, 0, false, 3))
                Native.CloseHandle(local);
            Remote = IntPtr.Zero;
        }
        // The local shared handle is closed first, then the interfaces are released, with the
        // mutex first and the texture last.
        if (Handle != IntPtr.Zero) Native.CloseHandle(Handle);
        Handle = IntPtr.Zero;
        Native.Release(ref Mutex);
        Native.Release(ref Target);
        Native.Release(ref Texture);
    }
}
