/*
 * Declares an IUnknown COM callback whose ActivateCompleted receives an operation pointer and
 * returns an int status directly.
 */
using System;
using System.Runtime.InteropServices;

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), ComVisible(true)]
public interface IAudioActivationCompletion {
    [PreserveSig]
    int ActivateCompleted(IntPtr operation);
}
