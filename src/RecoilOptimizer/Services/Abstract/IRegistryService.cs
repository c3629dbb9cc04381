using System.Collections.Generic;
using Microsoft.Win32;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Acceso al registro de Windows con respaldo por valor y exportación .reg.
/// </summary>
public interface IRegistryService
{
    object? ReadValue(RegistryHive hive, string subKeyPath, string valueName);
    bool WriteValue(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind);
    void WriteValueStrict(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind = RegistryValueKind.DWord);
    void DeleteValueStrict(RegistryHive hive, string subKeyPath, string valueName);
    bool DeleteValue(RegistryHive hive, string subKeyPath, string valueName);
    string[] GetSubKeyNames(RegistryHive hive, string subKeyPath);
    bool DeleteSubKey(RegistryHive hive, string subKeyPath);
    bool RestoreValue(RegistryHive hive, string subKeyPath, string valueName);
    bool IsDwordValueSet(RegistryHive hive, string subKeyPath, string valueName, int expectedValue);
    bool ExportBackupReg(IEnumerable<RegistryTweakInfo> tweaks, string filePath);
}
