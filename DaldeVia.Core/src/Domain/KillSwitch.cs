/*
 * Turns the system firewall into an outbound kill switch and back again by generating PowerShell
 * scripts and running them in a hidden child process. EngageAsync adds allow rules for this
 * executable, the tunnel interfaces, loopback and local or private ranges, then sets every
 * profile's default outbound action to Block. DisengageAsync and DisengageBlocking set the default
 * back to Allow and delete every rule in the shared group name, so engage and disengage only stay
 * paired through that group. RunAsync is the single execution path and reports a process exit
 * code, or -1 when PowerShell could not run or timed out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DaldeVia.Core.Core;

namespace DaldeVia.Core.Domain;

public static class KillSwitch
{
    /// <summary>
    /// Every rule is tagged with this group so that engage can clear earlier rules and disengage
    /// can remove all of them with one call.
    /// </summary>
    private const string Group = "DaldeVia-KillSwitch";
    /// <summary>
    /// Used both as RunAsync's limit on the PowerShell process and as DisengageBlocking's wait on
    /// the task.
    /// </summary>
    private const int TimeoutMs = 20_000;

    /// <summary>Throws when the rules could not be put in place, so no caller counts on a block that isn't there.</summary>
    public static async Task EngageAsync()
    {
        // With ErrorActionPreference set to Stop, any failing cmdlet not marked SilentlyContinue
        // ends the script with a nonzero code, so a partial engage surfaces here as an exception.
        int rc = await RunAsync(BuildEngageScript()).ConfigureAwait(false);
        if (rc != 0) throw new InvalidOperationException($"Could not engage the kill switch (exit {rc}).");
    }

    /// <summary>
    /// Returns RunAsync's exit code task without checking it, so a failed disengage does not throw.
    /// </summary>
    public static Task DisengageAsync() => RunAsync(BuildDisengageScript());

    public static void DisengageBlocking()
    {
        // Waits at most TimeoutMs and swallows every exception, so a caller on a synchronous path
        // never throws here and never blocks past that limit.
        try { RunAsync(BuildDisengageScript()).Wait(TimeoutMs); } catch { }
    }

    private static string BuildEngageScript()
    {
        // Single quotes are doubled because the path is embedded in a PowerShell single-quoted
        // literal, where that is the only escape.
        string exe = (Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName ?? "")
            .Replace("'", "''");
        // Old group rules are removed first, so repeated engages do not stack duplicates. The
        // allow rules are created before the default outbound action becomes Block, so this app's
        // own traffic is already exempt when blocking starts. The tunnel rule tolerates failure
        // because no adapter may match the alias yet.
        return
            "$ProgressPreference='SilentlyContinue'\n" +
            "$ErrorActionPreference='Stop'\n" +
            "Remove-NetFirewallRule -Group '" + Group + "' -ErrorAction SilentlyContinue\n" +
            $"New-NetFirewallRule -Group '{Group}' -DisplayName 'DaldeVia App' -Direction Outbound -Action Allow -Program '{exe}' -Profile Any | Out-Null\n" +
            $"New-NetFirewallRule -Group '{Group}' -DisplayName 'DaldeVia Tunnel' -Direction Outbound -Action Allow -InterfaceAlias 'DaldeVia*' -Profile Any -ErrorAction SilentlyContinue | Out-Null\n" +
            $"New-NetFirewallRule -Group '{Group}' -DisplayName 'DaldeVia Loopback' -Direction Outbound -Action Allow -RemoteAddress 127.0.0.0/8 -Profile Any | Out-Null\n" +
            $"New-NetFirewallRule -Group '{Group}' -DisplayName 'DaldeVia LAN' -Direction Outbound -Action Allow -RemoteAddress LocalSubnet,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16,224.0.0.0/4,255.255.255.255 -Profile Any | Out-Null\n" +
            "Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultOutboundAction Block\n";
    }

    // Baseline restore: outbound allowed again and the kill-switch rules removed.
    private static string BuildDisengageScript() =>
        "$ProgressPreference='SilentlyContinue'\n" +
        "$ErrorActionPreference='SilentlyContinue'\n" +
        "Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultOutboundAction Allow\n" +
        "Remove-NetFirewallRule -Group '" + Group + "'\n";

    // Run PowerShell via an absolute path and pass the script base64-encoded
    // through -EncodedCommand.
    private static readonly string PowerShellPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "WindowsPowerShell", "v1.0", "powershell.exe");

    // Also drives the system IKEv2 client (Ikev2TunnelController). Returns the exit code, -1 when it did not run.
    internal static async Task<int> RunAsync(string script, string tag = "KillSwitch")
    {
        try
        {
            // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces; this also avoids quoting the script on the command line.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            // Falls back to a bare name, resolved through the search path, when the absolute path
            // is absent.
            string psPath = File.Exists(PowerShellPath) ? PowerShellPath : "powershell.exe";
            var psi = new ProcessStartInfo
            {
                FileName = psPath,
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            // RunAsync reports -1 when the process cannot start, the same value it uses for a
            // timeout or an exception.
            if (p is null) { ApexLog.E(tag, "could not start powershell"); return -1; }

            // Bounded wait for the process to exit.
            Task<string> stdoutTask = p.StandardOutput.ReadToEndAsync();
            // Both pipes are drained before waiting, so a chatty script cannot fill a redirected
            // pipe and stall its own exit.
            Task<string> stderrTask = p.StandardError.ReadToEndAsync();
            using var cts = new System.Threading.CancellationTokenSource(TimeoutMs);
            try { await p.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Kills the whole tree so any child processes the script started do not outlive
                // the timeout.
                try { p.Kill(entireProcessTree: true); } catch { }
                ApexLog.E(tag, $"powershell timed out after {TimeoutMs}ms");
                return -1;
            }
            string stdout = await stdoutTask.ConfigureAwait(false);
            string stderr = await stderrTask.ConfigureAwait(false);
            // A nonzero exit is only logged here; each caller decides whether it is fatal.
            if (p.ExitCode != 0)
            {
                // Surface stderr/stdout in the log.
                string detail = (stderr.Trim() + " " + stdout.Trim()).Trim();
                ApexLog.W(tag, $"powershell exit {p.ExitCode}: {detail}");
            }
            return p.ExitCode;
        }
        catch (Exception ex) { ApexLog.E(tag, "firewall command failed", ex); return -1; }
    }
}
