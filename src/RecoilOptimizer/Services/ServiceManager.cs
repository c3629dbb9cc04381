using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Control de servicios de Windows: ServiceController para estado/arranque/parada y sc.exe para el tipo de inicio.
/// Se niega a tocar los servicios básicos protegidos.
/// </summary>
public sealed class ServiceManager : IServiceManager
{
    private static readonly HashSet<string> ProtectedServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "PlugPlay", "Power", "BrokerInfrastructure",
        "CoreMessagingRegistrar", "SystemEventsBroker", "StateRepository", "UserManager", "ProfSvc", "gpsvc",
        "EventLog", "Winmgmt", "CryptSvc", "Schedule", "BFE", "mpssvc", "WinDefend", "SecurityHealthService",
        "Dhcp", "Dnscache", "nsi", "AudioSrv", "AudioEndpointBuilder", "TrustedInstaller", "msiserver",
        "Appinfo", "TokenBroker", "LanmanWorkstation", "Wcmsvc", "KeyIso", "VaultSvc", "TimeBrokerSvc"
    };

    private readonly IProcessRunner _processRunner;

    // Tipo de inicio (en sintaxis de sc.exe) que tenía cada servicio antes de desactivarlo en esta sesión.
    private readonly ConcurrentDictionary<string, string> _previousStartModes = new(StringComparer.OrdinalIgnoreCase);

    public ServiceManager(IProcessRunner? processRunner = null)
    {
        _processRunner = processRunner ?? new SystemProcessRunner();
    }

    public async Task<bool> StopAndDisableServiceAsync(string serviceName)
    {
        if (IsProtectedService(serviceName)) return false;
        if (!ServiceExists(serviceName)) return true; // nada que desactivar: el ajuste ya se cumple

        using var service = new ServiceController(serviceName);
        string previous = GetScStartMode(service);
        if (previous != "disabled") _previousStartModes.TryAdd(serviceName, previous);

        if (!await SetStartModeAsync(serviceName, "disabled").ConfigureAwait(false)) return false;
        return await Task.Run(() => WaitForStatus(service, ServiceControllerStatus.Stopped)).ConfigureAwait(false);
    }

    public async Task<bool> EnableAndStartServiceAsync(string serviceName)
    {
        if (!ServiceExists(serviceName)) return false;

        string mode = _previousStartModes.TryRemove(serviceName, out var saved) ? saved : "auto";
        if (!await SetStartModeAsync(serviceName, mode).ConfigureAwait(false)) return false;

        using var service = new ServiceController(serviceName);
        return await Task.Run(() => WaitForStatus(service, ServiceControllerStatus.Running)).ConfigureAwait(false);
    }

    public bool IsServiceRunning(string serviceName) => Query(serviceName, s => s.Status == ServiceControllerStatus.Running);

    public bool IsServiceDisabled(string serviceName) => Query(serviceName, s => s.StartType == ServiceStartMode.Disabled);

    public bool ServiceExists(string serviceName) => Query(serviceName, s => s.Status != 0);

    public bool IsProtectedService(string serviceName) => ProtectedServices.Contains(serviceName.Trim());

    /// <summary>Tipo de inicio del servicio con la sintaxis de "sc config start=" (incluye delayed-auto).</summary>
    internal static string GetScStartMode(ServiceController service)
    {
        return service.StartType switch
        {
            ServiceStartMode.Boot => "boot",
            ServiceStartMode.System => "system",
            ServiceStartMode.Automatic => SystemUtilities.ReadHklm($@"SYSTEM\CurrentControlSet\Services\{service.ServiceName}", "DelayedAutostart") is 1
                ? "delayed-auto"
                : "auto",
            ServiceStartMode.Manual => "demand",
            _ => "disabled"
        };
    }

    private async Task<bool> SetStartModeAsync(string serviceName, string mode)
    {
        var result = await _processRunner.RunAsync("sc.exe", $"config \"{serviceName}\" start= {mode}", 15000).ConfigureAwait(false);
        return result.ExitCode == 0;
    }

    private static bool WaitForStatus(ServiceController service, ServiceControllerStatus target)
    {
        try
        {
            service.Refresh();
            if (target == ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.Stopped && service.CanStop)
            {
                service.Stop();
            }
            else if (target == ServiceControllerStatus.Running && service.Status == ServiceControllerStatus.Stopped)
            {
                service.Start();
            }
            service.WaitForStatus(target, TimeSpan.FromSeconds(15));
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }

    private static bool Query(string serviceName, Func<ServiceController, bool> read)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            return read(service);
        }
        catch (InvalidOperationException)
        {
            return false; // no existe o no se puede consultar
        }
    }
}
