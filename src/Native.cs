/*
 * Declares native structs, COM method signatures and system imports, plus helpers for calling COM
 * objects through raw pointers. Method<T> reads a function pointer from an object's vtable by
 * index and wraps it in a delegate of the requested signature, caching one delegate per function
 * address and delegate type. Query and Release manage interface references, and Check turns
 * failing HRESULTs into exceptions. GpuDevice, ScaleSurface and Slot make all their device calls
 * through these pieces.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal static class Native {
    /// <summary>
    /// Sequential layout keeps the fields in declaration order, so these structs can be passed by
    /// reference to native code that reads them in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Viewport { public float X, Y, Width, Height, MinDepth, MaxDepth; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TextureDesc { public uint Width, Height, Mips, Arrays, Format, Samples, Quality, Usage, Bind, Cpu, Misc; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SamplerDesc { public uint Filter, U, V, W; public float Bias; public uint Anisotropy, Comparison; public float R, G, B, A, MinLod, MaxLod; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct QueryDesc { public uint Query, Misc; }

    /// <summary>
    /// Every delegate takes the COM object pointer as its first argument and uses stdcall, which is
    /// how the vtable entries are called.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int View(IntPtr self, IntPtr resource, IntPtr desc, out IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int Texture(IntPtr self, ref TextureDesc desc, IntPtr data, out IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int Sampler(IntPtr self, ref SamplerDesc desc, out IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int Shader(IntPtr self, IntPtr code, UIntPtr length, IntPtr linkage, out IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int QueryCreate(IntPtr self, ref QueryDesc desc, out IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int Share(IntPtr self, IntPtr security, uint access, IntPtr name, out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void ObjectCall(IntPtr self, IntPtr value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void CopyResource(IntPtr context, IntPtr destination, IntPtr source);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Draw(IntPtr self, uint count, uint start);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void VoidCall(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Topology(IntPtr self, uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TextureDescription(IntPtr self, out TextureDesc desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate IntPtr BlobData(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate UIntPtr BlobSize(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void BindArray(IntPtr self, uint start, uint count, ref IntPtr values);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void BindShader(IntPtr self, IntPtr shader, IntPtr classes, uint count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void ViewportSet(IntPtr self, uint count, ref Viewport value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void RenderTarget(IntPtr self, uint count, ref IntPtr target, IntPtr depth);
    /// <summary>
    /// Returns an HRESULT. The out int receives the query result, and size tells the callee how
    /// many bytes it may write.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetData(IntPtr self, IntPtr query, out int data, uint size, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int AcquireKey(IntPtr mutex, ulong key, uint timeoutMs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int ReleaseKey(IntPtr mutex, ulong key);

    [DllImport("d3d11.dll")] internal static extern int D3D11CreateDevice(IntPtr adapter, int type, IntPtr software, uint flags, IntPtr levels, uint count, uint version, out IntPtr device, out int level, out IntPtr context);
    [DllImport("d3d11.dll")] internal static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr device, out IntPtr result);
    /// <summary>
    /// CharSet.Ansi marshals name, entry and target as single-byte strings. source goes as a byte
    /// array whose length travels in the next parameter.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)] internal static extern int D3DCompile(
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] source, UIntPtr length,
        string name, IntPtr defines, IntPtr include, string entry, string target, uint flags, uint flags2,
        out IntPtr code, out IntPtr errors);
    /// <summary>
    /// Imports marked SetLastError keep the error code, so a Win32Exception created right after a
    /// failed call can report it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] internal static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint flags);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern IntPtr CreateWaitableTimerEx(IntPtr attributes, string name, uint flags, uint access);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool SetWaitableTimer(IntPtr timer, ref long due, int period, IntPtr callback, IntPtr context, bool resume);
    [DllImport("kernel32.dll")] internal static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int length);
    [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] internal static extern int WindowsCreateString(string source, int length, out IntPtr text);
    [DllImport("combase.dll")] internal static extern int WindowsDeleteString(IntPtr text);
    [DllImport("combase.dll")] internal static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetWindowText(IntPtr hwnd, StringBuilder title, int count);

    /// <summary>
    /// ThrowExceptionForHR throws only for negative HRESULTs, so success codes such as 1 pass
    /// through. Scale relies on this after its polling loop.
    /// </summary>
    internal static void Check(int result) { Marshal.ThrowExceptionForHR(result); }

    /// <summary>
    /// A COM object's first word points to its vtable, and the entry for slot is read at byte
    /// offset slot * IntPtr.Size. For example, slot 13 is at offset 104 in a 64-bit process.
    /// </summary>
    internal static T Method<T>(IntPtr obj, int slot) {
        IntPtr function = Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size);
        T value;
        // Delegates are cached by function address, so objects that share an implementation reuse
        // one delegate, and later calls skip GetDelegateForFunctionPointer.
        if (!Methods<T>.Values.TryGetValue(function, out value)) {
            value = (T) (object) Marshal.GetDelegateForFunctionPointer(function, typeof(T));
            Methods<T>.Values.Add(function, value);
        }
        return value;
    }

    /// <summary>
    /// QueryInterface adds a reference to the interface it returns, so each caller releases the
    /// result with Release. A failing HRESULT throws instead of returning zero.
    /// </summary>
    internal static IntPtr Query(IntPtr obj, string iid) {
        Guid guid = new Guid(iid);
        IntPtr result;
        Check(Marshal.QueryInterface(obj, ref guid, out result));
        return result;
    }

    /// <summary>
    /// Zeroes the pointer after releasing it, so repeated calls and never-assigned pointers are
    /// skipped. The Dispose methods and error paths rely on this.
    /// </summary>
    internal static void Release(ref IntPtr ptr) {
        if (ptr != IntPtr.Zero) { Marshal.Release(ptr); ptr = IntPtr.Zero; }
    }

    /// <summary>
    /// Each delegate type T gets its own static dictionary, so one function address can map to
    /// delegates of different signatures without clashing.
    /// </summary>
    private static class Methods<T> {
        internal static readonly Dictionary<IntPtr, T> Values = new Dictionary<IntPtr, T>();
    }
}
