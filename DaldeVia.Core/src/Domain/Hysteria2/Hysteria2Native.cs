/*
 * Binds the Hysteria2 start, stop and status exports, mirroring the ApexCore bindings with a
 * different symbol prefix.
 */
using System.Runtime.InteropServices;

namespace DaldeVia.Core.Domain.Hysteria2;

/// <summary>
/// P/Invoke mapping for the Hysteria2 exports of the native tunnel library.
/// </summary>
internal static class Hysteria2Native
{
    /// <summary>
    /// This is the same library file that the ApexCore, Xray and tun2socks bindings load, so every
    /// protocol runs inside one native module.
    /// </summary>
    private const string DllName = "daldevia_wg_tunnel.dll";
    /// <summary>
    /// The JSON travels as a null-terminated ANSI string, and the integer result is returned
    /// unchanged.
    /// </summary>
    [DllImport(DllName, EntryPoint = "HYStart", CallingConvention = CallingConvention.Cdecl)] internal static extern int Start([MarshalAs(UnmanagedType.LPStr)] string configJson);
    [DllImport(DllName, EntryPoint = "HYStop", CallingConvention = CallingConvention.Cdecl)] internal static extern int Stop();
    [DllImport(DllName, EntryPoint = "HYIsUp", CallingConvention = CallingConvention.Cdecl)] internal static extern int IsUp();
}
