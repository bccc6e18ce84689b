/*
 * Reads cumulative sent and received byte counts for the tunnel's network adapter. It finds
 * adapters by name prefix, gets each one's interface index, and asks GetIfEntry2 to fill a native
 * MIB_IF_ROW2 row. When several adapters match, it keeps the one with the largest combined
 * traffic. Any failure yields null rather than an exception.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace DaldeVia.Core.Domain;

// Live up/down byte counters sourced from the tunnel's wintun adapter, read through
// the Windows IP Helper API (GetIfEntry2), which returns the per-adapter counters
// the OS stack maintains.
internal static class TunAdapterStats
{
    /// <summary>
    /// Matched case-insensitively as a prefix, so both "DaldeVia" and "DaldeViaXray" adapters
    /// qualify.
    /// </summary>
    const string AdapterNamePrefix = "DaldeVia";

    [DllImport("iphlpapi.dll")]
    private static extern int GetIfEntry2(ref MIB_IF_ROW2 row);

    /// <summary>Cumulative (Sent, Received) for the DaldeVia adapter with the most
    /// traffic, or null if none can be found / read. Never throws.</summary>
    public static (long Sent, long Received)? Read()
    {
        try
        {
            (long Sent, long Received)? best = null;
            long bestTotal = -1;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!nic.Name.StartsWith(AdapterNamePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                int index;
                // Adapters whose IPv4 properties cannot be read are skipped rather than ending the
                // scan.
                try { index = nic.GetIPProperties().GetIPv4Properties().Index; }
                catch { continue; }

                // GetIfEntry2 looks the row up by InterfaceIndex when InterfaceLuid is zero, so
                // only the index is set.
                var row = new MIB_IF_ROW2 { InterfaceIndex = (uint)index };
                // A nonzero return is a Win32 error code, and that adapter is skipped.
                if (GetIfEntry2(ref row) != 0) continue;

                long sent = (long)row.OutOctets;
                long received = (long)row.InOctets;
                long total = sent + received;
                // bestTotal starts at -1, so an adapter with zero traffic is still returned. On a
                // tie the earlier adapter is kept. For example, totals of 500 and 2000 give the
                // second adapter.
                if (total > bestTotal)
                {
                    bestTotal = total;
                    best = (sent, received);
                }
            }
            return best;
        }
        catch { /* adapter enumeration can race with adapter creation/teardown */ }
        return null;
    }

    /// <summary>
    /// The field order and sizes must match the native MIB_IF_ROW2 layout exactly, because
    /// GetIfEntry2 writes into this struct through the reference. Shifting any field would misplace
    /// InOctets and OutOctets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIB_IF_ROW2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Alias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string Description;
        public uint PhysicalAddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PhysicalAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PermanentPhysicalAddress;
        public uint Mtu;
        public uint Type;
        public uint TunnelType;
        public uint MediaType;
        public uint PhysicalMediumType;
        public uint AccessType;
        public uint DirectionType;
        /// <summary>
        /// A single byte holding the native bit-field flags.
        /// </summary>
        public byte InterfaceAndOperStatusFlags;
        public uint OperStatus;
        public uint AdminStatus;
        public uint MediaConnectState;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] NetworkGuid;
        public uint ConnectionType;
        public ulong TransmitLinkSpeed;
        public ulong ReceiveLinkSpeed;
        public ulong InOctets;
        public ulong InUcastPkts;
        public ulong InNUcastPkts;
        public ulong InDiscards;
        public ulong InErrors;
        public ulong InUnknownProtos;
        public ulong InUcastOctets;
        public ulong InMulticastOctets;
        public ulong InBroadcastOctets;
        public ulong OutOctets;
        public ulong OutUcastPkts;
        public ulong OutNUcastPkts;
        public ulong OutDiscards;
        public ulong OutErrors;
        public ulong OutUcastOctets;
        public ulong OutMulticastOctets;
        public ulong OutBroadcastOctets;
        public ulong OutQLen;
    }
}
