using System.Runtime.InteropServices;

namespace DaldeVia.Core.Domain;

/// <summary>
/// P/Invoke mapping for the tun2socks exports of the native tunnel library.
/// </summary>
internal static class Tun2SocksNative
{
    /// <summary>
    /// Keep in step with the other mappings, which load the same DLL.
    /// </summary>
    private const string DllName = "daldevia_wg_tunnel.dll";
    /// <summary>
    /// The JSON is marshalled as ANSI, not UTF-8.
    /// </summary>
    [DllImport(DllName, EntryPoint = "T2SStart", CallingConvention = CallingConvention.Cdecl)] internal static extern int Start([MarshalAs(UnmanagedType.LPStr)] string configJson);
    [DllImport(DllName, EntryPoint = "T2SStop", CallingConvention = CallingConvention.Cdecl)] internal static extern int Stop();
    [DllImport(DllName, EntryPoint = "T2SIsUp", CallingConvention = CallingConvention.Cdecl)] internal static extern int IsUp();
}
