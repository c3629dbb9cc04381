using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Centinela térmico: lee cada 3 s la temperatura de la CPU (zonas térmicas ACPI por WMI) y si la zona térmica
/// está limitando el rendimiento (enfriamiento pasivo / motivos de estrangulamiento). Temperatura negativa = no disponible.
/// </summary>
public sealed class ThermalSentinelService : IThermalSentinelService
{
    private const int PollIntervalMs = 3000;

    private readonly Action<string>? _logger;
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private bool _unavailableLogged;

    public ThermalSentinelService(Action<string>? logger = null)
    {
        _logger = logger;
    }

    public double CurrentCpuTemperatureCelsius { get; private set; } = -1;
    public bool IsThermalThrottling { get; private set; }
    public string ThermalStatusBadge { get; private set; } = "🌡️ N/A | WMI No Disponible";
    public string ThermalStatusMessage { get; private set; } = "Sensores térmicos aún sin leer.";
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    public event Action<double, bool>? ThermalStatusChanged;

    public void Start()
    {
        lock (_sync)
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    Sample();
                    try
                    {
                        await Task.Delay(PollIntervalMs, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, token);
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }

    public Task RefreshAsync() => Task.Run(Sample);

    public void Dispose() => Stop();

    private void Sample()
    {
        // Contador de zona térmica (décimas de kelvin, sin elevación) y MSAcpi_ThermalZoneTemperature (requiere administrador)
        var zones = SystemUtilities.QueryWmi(@"root\CIMV2",
            "SELECT HighPrecisionTemperature, PercentPassiveLimit, ThrottleReasons FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation");
        var acpi = SystemUtilities.QueryWmi(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
        var readings = zones.Select(mo => mo["HighPrecisionTemperature"])
            .Concat(acpi.Select(mo => mo["CurrentTemperature"]))
            .Where(value => value != null)
            .Select(value => Convert.ToDouble(value, CultureInfo.InvariantCulture) / 10.0 - 273.15)
            .Where(celsius => celsius > 0 && celsius < 125) // descarta zonas vacías (0 K) y lecturas imposibles
            .ToList();

        double temperature = readings.Count > 0 ? Math.Round(readings.Max(), 1) : -1;
        bool throttling = zones.Any(mo =>
            Convert.ToUInt32(mo["PercentPassiveLimit"] ?? 100u, CultureInfo.InvariantCulture) < 100
            || Convert.ToUInt32(mo["ThrottleReasons"] ?? 0u, CultureInfo.InvariantCulture) != 0);

        bool throttlingChanged;
        lock (_sync)
        {
            throttlingChanged = throttling != IsThermalThrottling;
            CurrentCpuTemperatureCelsius = temperature;
            IsThermalThrottling = throttling;
            (ThermalStatusBadge, ThermalStatusMessage) = temperature < 0 && !throttling
                ? ("🌡️ N/A | WMI No Disponible", "El firmware no expone zonas térmicas ACPI por WMI en este equipo.")
                : throttling
                    ? ($"🔥 {FormatTemp(temperature)} | THROTTLING", "La zona térmica está limitando la frecuencia de la CPU (enfriamiento pasivo).")
                    : temperature > 80
                        ? ($"⚠️ {temperature:0}°C | ELEVADA", "Temperatura elevada: revisa la refrigeración y el flujo de aire.")
                        : ($"❄️ {temperature:0}°C | ESTABLE", "Temperatura de CPU dentro del rango seguro.");
        }

        if (throttlingChanged)
        {
            _logger?.Invoke(throttling
                ? $"[Centinela Térmico] ¡Estrangulamiento térmico detectado! CPU a {FormatTemp(temperature)}."
                : "[Centinela Térmico] Estrangulamiento térmico finalizado.");
        }
        if (temperature < 0 && !_unavailableLogged)
        {
            _unavailableLogged = true;
            _logger?.Invoke("[Centinela Térmico] Temperatura de CPU no disponible por WMI (zonas térmicas ACPI no expuestas o sin permisos).");
        }

        ThermalStatusChanged?.Invoke(temperature, throttling);
    }

    private static string FormatTemp(double temperature) => temperature < 0 ? "N/A" : $"{temperature:0}°C";
}
