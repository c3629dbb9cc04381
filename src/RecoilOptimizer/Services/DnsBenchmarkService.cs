/*
 * Times a DNS round trip to each configured provider and switches the active network adapters' DNS
 * servers to a chosen pair, or back to DHCP. RunDnsBenchmarkAsync measures the providers one after
 * another through MeasurePingAsync and sorts the results by latency. MeasurePingAsync tries a UDP
 * query on port 53 and falls back to an ICMP echo. ApplyDnsAsync and RevertToDhcpDnsAsync build a
 * PowerShell script and hand it to the process runner. Each script prefers the DnsClient cmdlets
 * and drops to netsh if a step throws, and success is read from the process exit code.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services
{
    public sealed class DnsBenchmarkService : IDnsBenchmarkService
    {
        /// <summary>
        /// Launches the PowerShell scripts; SystemProcessRunner is used when no runner is supplied.
        /// </summary>
        private readonly IProcessRunner _processRunner;
        private readonly (string Name, string Ip, string SecIp)[] _providers;

        /// <summary>
        /// Both arguments are optional; a null providers array falls back to the static three-entry
        /// Providers table.
        /// </summary>
        public DnsBenchmarkService(IProcessRunner? processRunner = null, (string Name, string Ip, string SecIp)[]? providers = null)
        {
            _processRunner = processRunner ?? new SystemProcessRunner();
            _providers = providers ?? Providers;
        }

        /// <summary>
        /// Each entry holds a name, a primary IPv4 and a secondary IPv4. Only the primary is timed,
        /// and the secondary is carried into the result unchanged.
        /// </summary>
        private static readonly (string Name, string Ip, string SecIp)[] Providers =
        {
            ("Cloudflare Gaming DNS", "1.1.1.1", "1.0.0.1"),
            ("Google Public DNS", "8.8.8.8", "8.8.4.4"),
            ("Quad9 Ultra-Low Latency", "9.9.9.9", "149.112.112.112")
        };

        public async Task<IReadOnlyList<DnsProviderResult>> RunDnsBenchmarkAsync()
        {
            var results = new List<DnsProviderResult>();

            // Providers are awaited one at a time, so if every provider times out, each one costs
            // up to about 2.4 seconds (1200 ms for UDP plus 1200 ms for ping).
            foreach (var p in _providers)
            {
                long latency = await MeasurePingAsync(p.Ip).ConfigureAwait(false);
                // A failed measurement (-1) is stored as 999 ms with the reachable flag false, so
                // it sorts after real results under 999 ms. Example: latencies 24, -1 and 31 give
                // 24, 31, 999.
                results.Add(new DnsProviderResult(p.Name, p.Ip, p.SecIp, latency >= 0 ? latency : 999, latency >= 0));
            }

            // OrderBy is stable, so providers with equal latency keep their table order.
            return results.OrderBy(r => r.LatencyMs).ToList();
        }

        /// <summary>
        /// Returns round-trip milliseconds, or -1 when both the UDP query and the ICMP echo fail. A
        /// string that is not an IP address skips the UDP step and goes straight to ping.
        /// </summary>
        private static async Task<long> MeasurePingAsync(string ip)
        {
            try
            {
                if (IPAddress.TryParse(ip, out var addr))
                {
                    // The stopwatch starts before the socket is created, so the figure includes
                    // local setup as well as the network round trip.
                    var sw = Stopwatch.StartNew();
                    using var udpClient = new UdpClient();
                    // These socket timeouts govern blocking calls only; the asynchronous receive
                    // below is bounded by the Task.Delay race instead.
                    udpClient.Client.ReceiveTimeout = 1200;
                    udpClient.Client.SendTimeout = 1200;

                    // Query standard "google.com" DNS packet (Standard query 0x1234 ...)
                    byte[] query = new byte[] {
                        0x12, 0x34, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                        0x06, 0x67, 0x6f, 0x6f, 0x67, 0x6c, 0x65, 0x03, 0x63, 0x6f, 0x6d, 0x00,
                        0x00, 0x01, 0x00, 0x01
                    };

                    await udpClient.SendAsync(query, query.Length, new IPEndPoint(addr, 53)).ConfigureAwait(false);
                    var receiveTask = udpClient.ReceiveAsync();
                    // Racing the receive against a 1200 ms delay caps the wait. On timeout the
                    // pending receive is left to end when the client is disposed.
                    var completed = await Task.WhenAny(receiveTask, Task.Delay(1200)).ConfigureAwait(false);

                    if (completed == receiveTask)
                    {
                        var result = await receiveTask.ConfigureAwait(false);
                        sw.Stop();
                        // Any non-empty reply counts, whatever its content; an empty datagram
                        // falls through to the ICMP attempt.
                        if (result.Buffer.Length > 0)
                        {
                            return sw.ElapsedMilliseconds;
                        }
                    }
                }
            }
            catch
            {
                // Fallback to ICMP ping
            }

            // Reached after a timeout, an empty reply, an unparsable address or any exception in
            // the UDP attempt.
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var reply = await ping.SendPingAsync(ip, 1200).ConfigureAwait(false);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    return reply.RoundtripTime;
                }
            }
            catch { }

            return -1;
        }

        public async Task<bool> ApplyDnsAsync(string primaryIp, string? secondaryIp)
        {
            try
            {
                // Anything that is not IPv4 makes the method return false before any script text
                // is built or a process starts; a null or empty secondary means only one server is
                // set.
                if (!IPAddress.TryParse(primaryIp, out var pAddr) || pAddr.AddressFamily != AddressFamily.InterNetwork)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(secondaryIp))
                {
                    if (!IPAddress.TryParse(secondaryIp, out var sAddr) || sAddr.AddressFamily != AddressFamily.InterNetwork)
                    {
                        return false;
                    }
                }

                // The script uses text rebuilt from the parsed IPAddress values, not the caller's
                // strings, so only dotted-decimal addresses reach it.
                string safePrimary = pAddr.ToString();
                string safeSecondary = string.IsNullOrEmpty(secondaryIp) ? string.Empty : IPAddress.Parse(secondaryIp!).ToString();

                string dnsArray = string.IsNullOrEmpty(safeSecondary)
                    ? $"('{safePrimary}')"
                    : $"('{safePrimary}','{safeSecondary}')";

                // Doubled braces become literal braces in the interpolated string. The try branch
                // sets servers on every up, non-virtual adapter. If anything there throws, the
                // catch branch filters up, non-loopback interfaces by description and calls netsh,
                // setting the primary and adding any secondary at index 2. Double quotes are
                // stripped from interface names before they go into netsh's quoted name argument.
                string ps = $"try {{ " +
                            $"  $cmd = Get-Command Set-DnsClientServerAddress -ErrorAction Stop; " +
                            $"  $adapters = Get-NetAdapter | Where-Object {{ $_.Status -eq 'Up' -and $_.Virtual -eq $false }}; " +
                            $"  foreach ($adapter in $adapters) {{ Set-DnsClientServerAddress -InterfaceIndex $adapter.InterfaceIndex -ServerAddresses {dnsArray} }} " +
                            $"}} catch {{ " +
                            $"  $nics = [System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | Where-Object {{ $_.OperationalStatus -eq 'Up' -and $_.NetworkInterfaceType -ne 'Loopback' -and $_.Description -notmatch 'Virtual|Hyper-V|TAP|VPN|WSL' }}; " +
                            $"  foreach ($nic in $nics) {{ " +
                            $"    $safeName = $nic.Name -replace '\"',''; " +
                            $"    netsh interface ip set dns name=\"$safeName\" static {safePrimary}; " +
                            $"    if ('{safeSecondary}' -ne '') {{ netsh interface ip add dns name=\"$safeName\" {safeSecondary} index=2 }} " +
                            $"  }} " +
                            $"}}";

                // The whole script goes in as a single -Command argument with an 8-second limit,
                // and only exit code 0 counts as success.
                var res = await _processRunner.RunAsync("powershell", $"-NoProfile -Command \"{ps}\"", timeoutMs: 8000).ConfigureAwait(false);
                return res.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> RevertToDhcpDnsAsync()
        {
            try
            {
                // Same two-branch shape as ApplyDnsAsync but takes no caller input. The cmdlet
                // branch resets each adapter's server list, while the netsh branch switches both
                // IPv4 and IPv6 DNS to DHCP.
                string ps = "try { " +
                            "  $cmd = Get-Command Set-DnsClientServerAddress -ErrorAction Stop; " +
                            "  $adapters = Get-NetAdapter | Where-Object { $_.Status -eq 'Up' -and $_.Virtual -eq $false }; " +
                            "  foreach ($adapter in $adapters) { Set-DnsClientServerAddress -InterfaceIndex $adapter.InterfaceIndex -ResetServerAddresses } " +
                            "} catch { " +
                            "  $nics = [System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | Where-Object { $_.OperationalStatus -eq 'Up' -and $_.NetworkInterfaceType -ne 'Loopback' -and $_.Description -notmatch 'Virtual|Hyper-V|TAP|VPN|WSL' }; " +
                            "  foreach ($nic in $nics) { " +
                            "    $safeName = $nic.Name -replace '\"',''; " +
                            "    netsh interface ip set dns name=\"$safeName\" source=dhcp; " +
                            "    netsh interface ipv6 set dns name=\"$safeName\" source=dhcp " +
                            "  } " +
                            "}";

                var res = await _processRunner.RunAsync("powershell", $"-NoProfile -Command \"{ps}\"", timeoutMs: 8000).ConfigureAwait(false);
                return res.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
