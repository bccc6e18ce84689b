using System.Runtime.InteropServices;

namespace DaldeVia.Core.Domain.Xray;

/// <summary>
/// P/Invoke mapping for the Xray exports of the native tunnel library.
/// </summary>
internal static class XrayNative
{
    /// <summary>
    /// All protocol mappings load this one DLL; keep the names identical.
    /// </summary>
    private const string DllName = "daldevia_wg_tunnel.dll";
    /// <summary>
    /// EntryPoint, not the method name, selects the native export.
    /// </summary>
    [DllImport(DllName, EntryPoint = "XRStart", CallingConvention = CallingConvention.Cdecl)] internal static extern int Start([MarshalAs(UnmanagedType.LPStr)] string configJson);
    [DllImport(DllName, EntryPoint = "XRStop", CallingConvention = CallingConvention.Cdecl)] internal static extern int Stop();
    [DllImport(DllName, EntryPoint = "XRIsUp", CallingConvention = CallingConvention.Cdecl)] internal static extern int IsUp();
}
