/*
 * Runs an IKEv2 tunnel by building PowerShell scripts and handing them to KillSwitch.RunAsync,
 * whose integer result is treated as the script's exit code. StartAsync reads the server's
 * client_config, builds one script that trusts the CA, adds or updates the system VPN entry and
 * dials it with rasdial, then sets Status from the exit code. StopAsync hangs the same entry up,
 * and IsHealthy blocks while rasdial lists the connected entries. The only shared state is
 * _status, and every change to it goes through the Status setter, which raises StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;

namespace DaldeVia.Core.Domain.Ikev2
{
    /// <summary>
    /// IKEv2/IPsec through the system's own VPN client — there is no native IKEv2 binding.
    /// Driven over PowerShell the way <see cref="KillSwitch"/> drives the firewall: the server's
    /// CA certificate is trusted, the IKEv2 connection named after the app is added (or updated),
    /// and rasdial dials and hangs it up with the account's EAP credentials.
    /// </summary>
    public sealed class Ikev2TunnelController : ITunnelController
    {
        /// <summary>
        /// The same name is the system VPN entry's name and the pattern IsHealthy matches.
        /// StopAsync and IsHealthy embed it without Q's quoting, and IsHealthy uses it inside a
        /// regex, so it must stay free of single quotes and regex metacharacters.
        /// </summary>
        private const string ConnectionName = "DaldeVia";

        /// <summary>
        /// The path is also placed inside single-quoted PowerShell strings without escaping.
        /// </summary>
        private static readonly string RasdialPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "rasdial.exe");

        private TunnelStatus _status;

        public string ProtocolId => "ikev2_ipsec";

        /// <summary>False where the system VPN client (rasdial) is missing.</summary>
        public bool IsAvailable => OperatingSystem.IsWindows() && File.Exists(RasdialPath);

        public TunnelStatus Status
        {
            get => _status;
            private set
            {
                // Assigning the current value again raises nothing, so listeners see each
                // transition once. Handlers run synchronously on whichever thread sets the status.
                if (_status != value)
                {
                    _status = value;
                    StatusChanged?.Invoke(value);
                }
            }
        }

        public event Action<TunnelStatus>? StatusChanged;

        public async Task StartAsync(DaldeVia.Core.Data.Model.ConnectResponse config, CancellationToken ct = default)
        {
            // Failed, Disconnecting and Disconnected all allow a new start. Only a live or pending
            // tunnel is refused.
            if (Status is TunnelStatus.Connected or TunnelStatus.Connecting)
                throw new InvalidOperationException("IKEv2 tunnel already active or connecting.");

            Status = TunnelStatus.Connecting;
            ApexLog.D("Ikev2", "StartAsync: reading client_config");

            string script;
            try
            {
                // A missing field, or a null ClientConfig, throws inside this block. The catch
                // moves Status to Failed before rethrowing, so listeners never stay on Connecting.
                var kv = ReadClientConfig(config.ClientConfig);
                script = BuildConnectScript(kv.server, kv.username, kv.password, kv.remoteIdentifier, kv.caCert);
            }
            catch (Exception ex)
            {
                Status = TunnelStatus.Failed;
                ApexLog.E("Ikev2", "StartAsync: could not read client_config", ex);
                throw new InvalidOperationException("The server sent an incomplete IKEv2 configuration.", ex);
            }

            // Cancellation is checked only here, before the script runs. Status is set to Failed
            // first so the state leaves Connecting before the OperationCanceledException. The
            // token is not passed to RunAsync, so cancelling later does not stop the dial.
            if (ct.IsCancellationRequested) Status = TunnelStatus.Failed;
            ct.ThrowIfCancellationRequested();
            ApexLog.D("Ikev2", "StartAsync: configuring the system IKEv2 connection and dialling");
            // The script ends with exit $LASTEXITCODE, so rc is rasdial's own exit code for the
            // dial.
            int rc = await KillSwitch.RunAsync(script, "Ikev2").ConfigureAwait(false);
            if (rc != 0)
            {
                Status = TunnelStatus.Failed;
                throw new InvalidOperationException($"Could not start the IKEv2 tunnel (exit {rc}).");
            }

            Status = TunnelStatus.Connected;
            ApexLog.D("Ikev2", "StartAsync: tunnel up");
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            // Only Disconnected short-circuits. From Failed or Connecting, rasdial /disconnect
            // still runs.
            if (Status == TunnelStatus.Disconnected)
            {
                ApexLog.D("Ikev2", "StopAsync: already disconnected, no-op");
                return;
            }
            Status = TunnelStatus.Disconnecting;
            int rc = await KillSwitch.RunAsync($"& '{RasdialPath}' '{ConnectionName}' /disconnect\nexit $LASTEXITCODE\n", "Ikev2")
                .ConfigureAwait(false);
            // A non-zero code still ends in Disconnected. Status stays Disconnecting only if
            // RunAsync itself throws.
            if (rc != 0)
                ApexLog.W("Ikev2", $"StopAsync: rasdial /disconnect returned {rc} (treating as stopped anyway)");

            Status = TunnelStatus.Disconnected;
            ApexLog.D("Ikev2", "StopAsync: tunnel stopped");
        }

        /// <summary>The system client keeps no user-space counters here.</summary>
        public (long Sent, long Received)? StatisticsSnapshot() => null;

        /// <summary>
        /// This blocks the calling thread on GetResult until the script finishes. PowerShell's
        /// -match on rasdial's output lines keeps only lines equal to the whole connection name,
        /// and a non-empty result counts as true.
        /// </summary>
        public bool IsHealthy()
        {
            if (Status != TunnelStatus.Connected) return false;
            // rasdial with no arguments lists the connected entries.
            return KillSwitch.RunAsync(
                $"if ((& '{RasdialPath}') -match '^{ConnectionName}$') {{ exit 0 }} else {{ exit 1 }}\n", "Ikev2")
                .GetAwaiter().GetResult() == 0;
        }

        /// <summary>
        /// Trusts the CA (PEM, written to a temporary file for Import-Certificate), adds or
        /// updates the EAP-MSCHAPv2 IKEv2 connection and dials it. Windows checks the server
        /// certificate against the address it dials, so a given remote identifier is the name dialled.
        /// </summary>
        private static string BuildConnectScript(string server, string username, string password, string remoteIdentifier, string caCert)
        {
            // Q builds a PowerShell single-quoted literal, where nothing expands, by doubling
            // embedded quotes: O'Neil becomes 'O''Neil'. A password holding $ or backticks
            // therefore passes through literally.
            static string Q(string s) => "'" + s.Replace("'", "''") + "'";
            var address = Q(remoteIdentifier.Length > 0 ? remoteIdentifier : server);
            // $ErrorActionPreference='Stop' turns a failing cmdlet into a terminating error, so
            // the dial is never reached after a failed import or VPN-entry change. The CA must be
            // in LocalMachine\Root before rasdial dials, or the server certificate will not
            // validate. Get-VpnConnection uses SilentlyContinue so an absent entry selects
            // Add-VpnConnection instead of aborting. rasdial is a native program, so its failure
            // is not caught by Stop, which is why the script exits with $LASTEXITCODE.
            return
                "$ProgressPreference='SilentlyContinue'\n" +
                "$ErrorActionPreference='Stop'\n" +
                "$ca = Join-Path $env:TEMP 'daldevia-ikev2-ca.pem'\n" +
                $"Set-Content -Path $ca -Value {Q(caCert)} -Encoding ascii\n" +
                "Import-Certificate -FilePath $ca -CertStoreLocation Cert:\\LocalMachine\\Root | Out-Null\n" +
                "Remove-Item $ca\n" +
                $"if (Get-VpnConnection -Name {Q(ConnectionName)} -ErrorAction SilentlyContinue) {{\n" +
                $"  Set-VpnConnection -Name {Q(ConnectionName)} -ServerAddress {address} -TunnelType Ikev2 -AuthenticationMethod Eap -EncryptionLevel Required -Force\n" +
                "} else {\n" +
                $"  Add-VpnConnection -Name {Q(ConnectionName)} -ServerAddress {address} -TunnelType Ikev2 -AuthenticationMethod Eap -EncryptionLevel Required -Force\n" +
                "}\n" +
                $"& '{RasdialPath}' {Q(ConnectionName)} {Q(username)} {Q(password)}\n" +
                "exit $LASTEXITCODE\n";
        }

        /// <summary>
        /// server, username, password and ca_cert must be JSON strings and are checked in that
        /// order, so the first bad one is named in the error. For example, {"server": 5} fails on
        /// 'server'. remote_identifier is optional and becomes "" when absent or not a string.
        /// </summary>
        private static (string server, string username, string password, string remoteIdentifier, string caCert)
            ReadClientConfig(Dictionary<string, JsonElement> cfg)
        {
            string Req(string key)
            {
                if (!cfg.TryGetValue(key, out var v) || v.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException($"client_config missing required field '{key}'.");
                // For a String element GetString never returns null, which makes the
                // null-forgiving operator hold.
                return v.GetString()!;
            }

            string server = Req("server");
            string username = Req("username");
            string password = Req("password");
            string remoteIdentifier = cfg.TryGetValue("remote_identifier", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString()! : "";
            string caCert = Req("ca_cert");
            return (server, username, password, remoteIdentifier, caCert);
        }
    }
}
