using System.Collections.Generic;
using System.Threading.Tasks;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Mide la latencia de DNS públicos y aplica o revierte el DNS del adaptador activo.
/// </summary>
public interface IDnsBenchmarkService
{
    Task<IReadOnlyList<DnsProviderResult>> RunDnsBenchmarkAsync();
    Task<bool> ApplyDnsAsync(string primaryIp, string? secondaryIp);
    Task<bool> RevertToDhcpDnsAsync();
}
