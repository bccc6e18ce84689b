/*
 * Declares the C-ABI entry points of the native tunnel bridge library. Integer results are
 * returned as plain codes, and error text is fetched separately through GetLastError.
 */
using System;
using System.Runtime.InteropServices;

namespace DaldeVia.Core.Domain.WireGuard;

// P/Invoke bindings for the native WireGuard tunnel bridge.
internal static class WireGuardNative
{
    private const string DllName = "daldevia_wg_tunnel.dll";

    [DllImport(DllName, EntryPoint = "WgActivate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int Activate(
        [MarshalAs(UnmanagedType.LPStr)] string configJson);

    [DllImport(DllName, EntryPoint = "WgDeactivate", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Deactivate();

    [DllImport(DllName, EntryPoint = "WgIsUp", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int IsUp();

    [DllImport(DllName, EntryPoint = "WgGetStats", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetStats(out long sent, out long received);

    [DllImport(DllName, EntryPoint = "WgGetLastError", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr GetLastError();

    /// <summary>
    /// Copies the native error string into a managed one, returning an empty string when the
    /// pointer is null or the read yields null.
    /// </summary>
    internal static string GetLastErrorString()
    {
        IntPtr ptr = GetLastError();
        return ptr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(ptr) ?? "";
    }
}
