/*
 * Binds the ApexCore start, stop and status exports of a native library, so managed code can pass
 * it a JSON configuration string and query or stop it.
 */
using System.Runtime.InteropServices;

namespace DaldeVia.Core.Domain.ApexCore;

/// <summary>
/// P/Invoke mapping for the ApexCore exports of the native tunnel library.
/// </summary>
internal static class ApexCoreNative
{
    private const string DllName = "daldevia_wg_tunnel.dll";
    /// <summary>
    /// The configuration is marshalled as a null-terminated ANSI string, so characters outside the
    /// system code page may be replaced.
    /// </summary>
    [DllImport(DllName, EntryPoint = "ACStart", CallingConvention = CallingConvention.Cdecl)] internal static extern int Start([MarshalAs(UnmanagedType.LPStr)] string configJson);
    [DllImport(DllName, EntryPoint = "ACStop", CallingConvention = CallingConvention.Cdecl)] internal static extern int Stop();
    [DllImport(DllName, EntryPoint = "ACIsUp", CallingConvention = CallingConvention.Cdecl)] internal static extern int IsUp();
}
