using System.Net;
using System.Net.Sockets;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.Tests;

public class DnsBenchmarkServiceTests
{
    /// <summary>Responde cada consulta UDP en addr:53 tras la demora dada, devolviendo la misma consulta.</summary>
    private static UdpClient Respond(string addr, int delayMs)
    {
        var server = new UdpClient(new IPEndPoint(IPAddress.Parse(addr), 53));
        new Thread(() =>
        {
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = server.Receive(ref remote);
                Thread.Sleep(delayMs);
                server.Send(request, request.Length, remote);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        return server;
    }

    [Fact]
    public async Task Benchmark_ReturnsEveryProvider_OrderedByLatencyMeasuredAgainstTheResponder()
    {
        // Con 2 núcleos el pool arranca con 2 hilos: si el host de pruebas los ocupa, la respuesta espera a que se inyecte otro y la latencia se infla.
        ThreadPool.SetMinThreads(16, 16);
        using var slow = Respond("127.0.0.21", 500);
        using var fast = Respond("127.0.0.22", 20);
        using var middle = Respond("127.0.0.23", 200);
        var service = new DnsBenchmarkService(new ScriptedProcessRunner(), new[]
        {
            ("Slow", "127.0.0.21", "127.0.0.31"),
            ("Fast", "127.0.0.22", "127.0.0.32"),
            ("Middle", "127.0.0.23", "127.0.0.33"),
        });

        var results = await service.RunDnsBenchmarkAsync();

        Assert.Equal(new[] { "Fast", "Middle", "Slow" }, results.Select(r => r.ProviderName));
        Assert.All(results, r => Assert.True(r.IsValid));
        Assert.InRange(results[1].LatencyMs, 190, 1200);
        Assert.InRange(results[2].LatencyMs, 490, 1200);
        Assert.Equal("127.0.0.32", results[0].SecondaryIp);
    }

    [Fact]
    public async Task ApplyDns_RefusesANonIpv4Primary_WithoutRunningAnything()
    {
        var runner = new ScriptedProcessRunner();
        var service = new DnsBenchmarkService(runner);

        Assert.False(await service.ApplyDnsAsync("::1", null));
        Assert.False(await service.ApplyDnsAsync("1.1.1.1", "not-an-ip"));
        Assert.Empty(runner.Calls);

        Assert.True(await service.ApplyDnsAsync("1.1.1.1", "1.0.0.1"));
        Assert.Contains("('1.1.1.1','1.0.0.1')", Assert.Single(runner.Calls));
    }
}
