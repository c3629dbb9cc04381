using Microsoft.Win32;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Tests;

/// <summary>Registro en memoria que anota cada escritura y borrado.</summary>
public sealed class RecordingRegistry : IRegistryService
{
    public List<string> Calls { get; } = new();
    public Dictionary<string, object> Values { get; } = new();

    private static string Key(RegistryHive hive, string path, string name) => $"{hive}\\{path}\\{name}";

    public object? ReadValue(RegistryHive hive, string subKeyPath, string valueName) =>
        Values.TryGetValue(Key(hive, subKeyPath, valueName), out var v) ? v : null;
    public bool WriteValue(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind)
    {
        WriteValueStrict(hive, subKeyPath, valueName, value, kind);
        return true;
    }
    public void WriteValueStrict(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind = RegistryValueKind.DWord)
    {
        string shown = value is string[] arr ? string.Join("|", arr) : value is byte[] b ? Convert.ToHexString(b) : value.ToString()!;
        Calls.Add($"write {kind} {Key(hive, subKeyPath, valueName)}={shown}");
        Values[Key(hive, subKeyPath, valueName)] = value;
    }
    public void DeleteValueStrict(RegistryHive hive, string subKeyPath, string valueName) => DeleteValue(hive, subKeyPath, valueName);
    public bool DeleteValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        Calls.Add($"delete {Key(hive, subKeyPath, valueName)}");
        return Values.Remove(Key(hive, subKeyPath, valueName));
    }
    public string[] GetSubKeyNames(RegistryHive hive, string subKeyPath) => Array.Empty<string>();
    public bool DeleteSubKey(RegistryHive hive, string subKeyPath)
    {
        Calls.Add($"deletekey {hive}\\{subKeyPath}");
        return true;
    }
    public bool RestoreValue(RegistryHive hive, string subKeyPath, string valueName) => DeleteValue(hive, subKeyPath, valueName);
    public bool IsDwordValueSet(RegistryHive hive, string subKeyPath, string valueName, int expectedValue) =>
        ReadValue(hive, subKeyPath, valueName) is int v && v == expectedValue;
    public bool ExportBackupReg(IEnumerable<RegistryTweakInfo> tweaks, string filePath) => false;
}

/// <summary>Ejecutor de procesos que anota cada llamada y responde con la función dada.</summary>
public sealed class ScriptedProcessRunner : IProcessRunner
{
    private readonly Func<string, string, ProcessRunResult> _respond;
    public List<string> Calls { get; } = new();

    public ScriptedProcessRunner(Func<string, string, ProcessRunResult>? respond = null) =>
        _respond = respond ?? ((_, _) => new ProcessRunResult(0, string.Empty, string.Empty));

    public Task<ProcessRunResult> RunAsync(string fileName, string arguments, int timeoutMs = 10000, CancellationToken cancellationToken = default) =>
        Task.FromResult(Run(fileName, arguments, timeoutMs));

    public ProcessRunResult Run(string fileName, string arguments, int timeoutMs = 10000)
    {
        Calls.Add($"{fileName} {arguments}");
        return _respond(fileName, arguments);
    }
}
