/*
 * Identifies one registry value a tweak changes, by hive, subkey and value name, with its default
 * and tweaked data and the value kind.
 */
using Microsoft.Win32;

namespace RecoilOptimizer.Models;

public class RegistryTweakInfo
{
    public RegistryHive Hive { get; set; } = RegistryHive.LocalMachine;
    public string SubKeyPath { get; set; } = string.Empty;
    public string ValueName { get; set; } = string.Empty;
    public object DefaultValue { get; set; } = null!;
    public object TweakedValue { get; set; } = 0;
    public RegistryValueKind ValueKind { get; set; } = RegistryValueKind.DWord;
}
