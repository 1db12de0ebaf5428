/*
 * Cdecl delegate types that let managed methods be handed to native code as callback function
 * pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace GARNOVIO
{
    /// <summary>
    /// Every argument except position arrives as a raw pointer that the callee must interpret
    /// itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FENNOVOReachOutHandlerDelegate(IntPtr arg, IntPtr width, IntPtr height, int position, IntPtr message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FENNOVOReachOutCloserDelegate(IntPtr arg);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int FENNOVOReachOutGetReadyForNextDelegate(IntPtr arg);
}
