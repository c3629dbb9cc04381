/*
 * Reads, writes and deletes Windows registry values on four hives through base keys opened once
 * with the OS-native view, and keeps an in-memory snapshot of each value before its first change
 * so that it can be put back later. WriteValue, DeleteValue and their strict variants each call
 * BackupValue first. BackupValue stores the original data, kind and existence under a
 * hive|path|name key, and keeps only the first snapshot until RestoreValue removes it or
 * ClearBackups empties the map. ApplyTweaks writes tweaks in order and, on the first failure,
 * restores the already applied ones in reverse order, falling back to each tweak's DefaultValue.
 * RevertTweaks prefers DefaultValue over the snapshot, and ExportBackupReg writes current values
 * as .reg text through a temporary file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Microsoft.Win32;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

public class RegistryService : IRegistryService
{
    /// <summary>
    /// Claves base abiertas directamente sobre cada hive con la vista nativa del sistema operativo.
    /// Esto evita depender de OpenSubKey para atravesar views de 32-bit.
    /// </summary>
    private static readonly RegistryKey BaseLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
    /// <summary>
    /// Like the local-machine key, these base keys are shared by every method; only the subkeys
    /// opened from them are disposed, through using declarations.
    /// </summary>
    private static readonly RegistryKey BaseCurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
    private static readonly RegistryKey BaseClassesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
    private static readonly RegistryKey BaseUsers = RegistryKey.OpenBaseKey(RegistryHive.Users,
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

    /// <summary>
    /// Any hive outside these four throws ArgumentException. The non-strict methods catch it and
    /// return null, false or an empty array, while the strict ones wrap it in
    /// RegistryOperationException.
    /// </summary>
    private static RegistryKey GetBaseKey(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => BaseLocalMachine,
        RegistryHive.CurrentUser => BaseCurrentUser,
        RegistryHive.ClassesRoot => BaseClassesRoot,
        RegistryHive.Users => BaseUsers,
        _ => throw new ArgumentException($"Unsupported registry hive: {hive}"),
    };

    /// <summary>
    /// Holds the state a value had before this instance first changed it. The concurrent dictionary
    /// lets several threads add and remove entries without extra locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, RegistryBackup> _backups = new();

    /// <summary>
    /// For example LocalMachine, "SOFTWARE\X" and "Y" give "LocalMachine|SOFTWARE\X|Y"; the
    /// dictionary compares these strings with letter case, so paths differing only in case get
    /// separate entries.
    /// </summary>
    private static string MakeBackupKey(RegistryHive hive, string subKeyPath, string valueName) =>
        $"{hive}|{subKeyPath}|{valueName}";

    /// <summary>
    /// Lee un valor de registro. Retorna null si no existe.
    /// </summary>
    public object? ReadValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        // Any exception, such as denied access or an unsupported hive, yields null, the same as a
        // missing key or value. Unlike ReadValueWithKind, this GetValue overload expands
        // environment variables in expandable strings.
        try
        {
            using RegistryKey? key = GetBaseKey(hive).OpenSubKey(subKeyPath, writable: false);
            return key?.GetValue(valueName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Lee un valor de registro junto con su tipo de dato.
    /// </summary>
    public (object? Value, RegistryValueKind Kind, bool Exists) ReadValueWithKind(RegistryHive hive, string subKeyPath, string valueName)
    {
        try
        {
            using RegistryKey? key = GetBaseKey(hive).OpenSubKey(subKeyPath, writable: false);
            if (key is null)
                return (null, RegistryValueKind.None, false);
            // Keeps raw %VAR% text so that a restore writes back the unexpanded string, not the
            // machine-specific expansion.
            object? val = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (val is null)
                return (null, RegistryValueKind.None, false);
            // A second lookup; if the value disappears between the two calls, the exception lands
            // in the catch and the value is reported as absent.
            RegistryValueKind kind = key.GetValueKind(valueName);
            return (val, kind, true);
        }
        catch
        {
            return (null, RegistryValueKind.None, false);
        }
    }

    /// <summary>
    /// Escribe un valor en el registro. Crea la subclave si no existe.
    /// </summary>
    public bool WriteValue(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind)
    {
        try
        {
            // The snapshot is taken before the write, and it stays in the map even if the write
            // below fails.
            BackupValue(hive, subKeyPath, valueName);

            using RegistryKey? key = GetBaseKey(hive).CreateSubKey(subKeyPath, writable: true);
            // CreateSubKey also creates any missing intermediate keys in the path.
            if (key is null)
                return false;
            key.SetValue(valueName, value, kind);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Escribe un valor y lanza excepcion si falla.
    /// </summary>
    public void WriteValueStrict(RegistryHive hive, string subKeyPath, string valueName, object value, RegistryValueKind kind = RegistryValueKind.DWord)
    {
        try
        {
            BackupValue(hive, subKeyPath, valueName);
            using RegistryKey key = GetBaseKey(hive).CreateSubKey(subKeyPath, writable: true)
                ?? throw new InvalidOperationException($"No se pudo abrir la clave '{subKeyPath}'.");

            key.SetValue(valueName, value, kind);
        }
        catch (RegistryOperationException)
        {
            // Lets an already wrapped RegistryOperationException pass through unchanged instead of
            // being wrapped a second time.
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure, including a null key from CreateSubKey, is wrapped with the
            // operation label and the original exception.
            throw new RegistryOperationException(hive, subKeyPath, valueName, "escritura", ex);
        }
    }

    /// <summary>
    /// Elimina un valor y lanza excepcion si falla.
    /// </summary>
    public void DeleteValueStrict(RegistryHive hive, string subKeyPath, string valueName)
    {
        try
        {
            BackupValue(hive, subKeyPath, valueName);
            using RegistryKey? key = GetBaseKey(hive).OpenSubKey(subKeyPath, writable: true);
            // A missing key is not an error here, but the snapshot above has already recorded the
            // value as not existing.
            if (key is null)
                return;
            key.DeleteValue(valueName, throwOnMissingValue: false);
        }
        catch (RegistryOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new RegistryOperationException(hive, subKeyPath, valueName, "eliminacion", ex);
        }
    }

    /// <summary>
    /// Elimina un valor del registro.
    /// </summary>
    public bool DeleteValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        try
        {
            BackupValue(hive, subKeyPath, valueName);

            using RegistryKey? key = GetBaseKey(hive).OpenSubKey(subKeyPath, writable: true);
            // Deleting from a missing key counts as success, as does deleting a missing value
            // below.
            if (key is null)
                return true; // Ya no existe
            key.DeleteValue(valueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Lista las subclaves de una clave dada.
    /// </summary>
    public string[] GetSubKeyNames(RegistryHive hive, string subKeyPath)
    {
        try
        {
            using RegistryKey? key = GetBaseKey(hive).OpenSubKey(subKeyPath, writable: false);
            // A missing key and a read failure both give an empty array, so callers cannot tell
            // them apart.
            return key?.GetSubKeyNames() ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Elimina una subclave completa del registro.
    /// </summary>
    public bool DeleteSubKey(RegistryHive hive, string subKeyPath)
    {
        try
        {
            // Needs at least one backslash: "SOFTWARE\Vendor\App" splits into parent
            // "SOFTWARE\Vendor" and child "App", while a top-level name such as "Software" returns
            // false without deleting anything.
            int lastSlash = subKeyPath.LastIndexOf('\\');
            if (lastSlash < 0)
                return false;

            string parentPath = subKeyPath[..lastSlash];
            string childName = subKeyPath[(lastSlash + 1)..];

            using RegistryKey? parentKey = GetBaseKey(hive).OpenSubKey(parentPath, writable: true);
            // A missing parent or child still returns true. No snapshot is taken of the tree, so
            // RestoreValue cannot bring it back.
            parentKey?.DeleteSubKeyTree(childName, throwOnMissingSubKey: false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Realiza una copia de seguridad en memoria del valor antes de modificarlo.
    /// Solo guarda el primer backup por clave+valor.
    /// </summary>
    private void BackupValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        string mapKey = MakeBackupKey(hive, subKeyPath, valueName);

        // The factory runs only when no entry exists yet, so later writes to the same value leave
        // the original snapshot in place. Under concurrent first calls the factory may run more
        // than once, but only one result is stored.
        _ = _backups.GetOrAdd(mapKey, _ =>
        {
            var (val, kind, exists) = ReadValueWithKind(hive, subKeyPath, valueName);
            return new RegistryBackup(hive, subKeyPath, valueName, val, kind, exists);
        });
    }

    /// <summary>
    /// Limpia los backups acumulados.
    /// </summary>
    public void ClearBackups() => _backups.Clear();

    /// <summary>
    /// Restaura un valor a su estado original desde el backup en memoria.
    /// </summary>
    public bool RestoreValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        string mapKey = MakeBackupKey(hive, subKeyPath, valueName);

        // Without a snapshot, nothing in the registry is touched and the result is false.
        if (!_backups.TryGetValue(mapKey, out RegistryBackup? backup))
            return false;

        try
        {
            // The value did not exist before the first change, so restoring means deleting it; a
            // missing key is left as it is.
            if (!backup.ValueExisted)
            {
                // El valor no existia originalmente, eliminarlo
                using RegistryKey? delKey = GetBaseKey(hive).OpenSubKey(subKeyPath, writable: true);
                delKey?.DeleteValue(valueName, throwOnMissingValue: false);
            }
            else
            {
                // Restaurar valor original
                using RegistryKey? key = GetBaseKey(hive).CreateSubKey(subKeyPath, writable: true);
                if (key is not null && backup.OriginalValue is not null)
                    key.SetValue(valueName, backup.OriginalValue, backup.OriginalKind);
            }

            // The entry is removed only after a successful restore, so a second RestoreValue
            // returns false, and a later write takes a fresh snapshot. On failure the entry is
            // kept for a retry.
            _backups.TryRemove(mapKey, out _);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Aplica un lote de tweaks. Si falla alguno, revierte todos los aplicados.
    /// </summary>
    public bool ApplyTweaks(IEnumerable<RegistryTweakInfo> tweaks)
    {
        // Only tweaks whose write succeeded are added, so a rollback touches exactly those. The
        // snapshot that WriteValue took for the failing tweak itself stays in the map.
        var appliedTweaks = new List<RegistryTweakInfo>();

        try
        {
            foreach (RegistryTweakInfo tweak in tweaks)
            {
                bool success = WriteValue(tweak.Hive, tweak.SubKeyPath, tweak.ValueName,
                    tweak.TweakedValue, tweak.ValueKind);

                if (!success)
                {
                    // Rollback: revertir todos los aplicados hasta ahora
                    RollbackBatch(appliedTweaks);
                    return false;
                }

                appliedTweaks.Add(tweak);
            }

            // On success the snapshots remain, so RestoreValue or RevertTweaks can undo the batch
            // later.
            return true;
        }
        catch (Exception)
        {
            // Reached when enumerating the tweaks throws, for example, since WriteValue itself
            // reports failures as false.
            RollbackBatch(appliedTweaks);
            return false;
        }
    }

    private void RollbackBatch(List<RegistryTweakInfo> appliedTweaks)
    {
        // Walks backwards, so the most recent change is undone first. If RestoreValue returns
        // false, for example because an earlier restore of the same value already removed its
        // snapshot, the tweak's DefaultValue is written when it has one, and that write records a
        // new snapshot.
        for (int i = appliedTweaks.Count - 1; i >= 0; i--)
        {
            RegistryTweakInfo tweak = appliedTweaks[i];
            if (!RestoreValue(tweak.Hive, tweak.SubKeyPath, tweak.ValueName))
            {
                // Fallback: restaurar al DefaultValue
                if (tweak.DefaultValue is not null)
                    _ = WriteValue(tweak.Hive, tweak.SubKeyPath, tweak.ValueName,
                        tweak.DefaultValue, tweak.ValueKind);
            }
        }
    }

    /// <summary>
    /// Revierte un lote de tweaks a su estado original.
    /// Usa el DefaultValue cuando existe; si no, restaura desde el backup en memoria.
    /// </summary>
    public bool RevertTweaks(IEnumerable<RegistryTweakInfo> tweaks)
    {
        // Keeps going after a failure so that every tweak is attempted; the result is false if any
        // one of them failed.
        bool allSuccess = true;

        foreach (RegistryTweakInfo tweak in tweaks)
        {
            // DefaultValue wins over the snapshot. Because BackupValue keeps the first entry, the
            // snapshot from the original apply stays in the map after this write.
            if (tweak.DefaultValue is not null)
            {
                if (!WriteValue(tweak.Hive, tweak.SubKeyPath, tweak.ValueName,
                    tweak.DefaultValue, tweak.ValueKind))
                    allSuccess = false;
            }
            else
            {
                // Sin valor por defecto: restaurar desde backup
                if (!RestoreValue(tweak.Hive, tweak.SubKeyPath, tweak.ValueName))
                    allSuccess = false;
            }
        }

        return allSuccess;
    }

    /// <summary>
    /// Verifica si un valor DWORD esta establecido en un valor esperado.
    /// </summary>
    public bool IsDwordValueSet(RegistryHive hive, string subKeyPath, string valueName, int expectedValue)
    {
        object? val = ReadValue(hive, subKeyPath, valueName);
        // Only a boxed int matches, so a missing value, a QWord read as long, or a string "1" all
        // give false.
        return val is int intVal && intVal == expectedValue;
    }

    /// <summary>
    /// Numero de entradas de backup guardadas.
    /// </summary>
    public int BackupCount => _backups.Count;

    /// <summary>
    /// Exporta los valores actuales del registro afectados por los tweaks al formato estandar .reg.
    /// </summary>
    public bool ExportBackupReg(IEnumerable<RegistryTweakInfo> tweaks, string filePath)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // Header line that regedit expects for version 5 .reg files, followed by a blank line.
            sb.AppendLine("Windows Registry Editor Version 5.00");
            sb.AppendLine();

            foreach (RegistryTweakInfo tweak in tweaks)
            {
                // Any hive outside these four is written with its enum name, which regedit does
                // not recognise as a root key.
                string hiveString = tweak.Hive switch
                {
                    RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
                    RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
                    RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
                    RegistryHive.Users => "HKEY_USERS",
                    _ => tweak.Hive.ToString(),
                };
                // One key header per tweak, so tweaks sharing a path repeat the same header.
                sb.AppendLine($"[{hiveString}\\{tweak.SubKeyPath}]");

                // Leer el valor actual del registro
                var (val, kind, exists) = ReadValueWithKind(tweak.Hive, tweak.SubKeyPath, tweak.ValueName);

                // A value missing from the registry is exported as the tweak's DefaultValue when
                // one exists; otherwise it is exported as a deletion.
                if (!exists || val is null)
                {
                    if (tweak.DefaultValue is not null)
                    {
                        val = tweak.DefaultValue;
                        kind = tweak.ValueKind;
                        exists = true;
                    }
                }

                // An empty value name stands for the key's default value, which .reg syntax writes
                // as @.
                string nameStr = string.IsNullOrEmpty(tweak.ValueName) ? "@" : $"\"{tweak.ValueName}\"";

                if (!exists)
                {
                    // "=-" tells regedit to delete the value on import.
                    sb.AppendLine($"{nameStr}=-");
                }
                else if (kind == RegistryValueKind.DWord && val is int intVal)
                {
                    // Eight hex digits with zero padding: 1 becomes dword:00000001, and -1 becomes
                    // ffffffff.
                    sb.AppendLine($"{nameStr}=dword:{intVal:x8}");
                }
                else if (kind == RegistryValueKind.QWord && val is long longVal)
                {
                    // BitConverter uses machine byte order, which is little-endian on Windows, so
                    // 1 becomes hex(b):01,00,00,00,00,00,00,00.
                    byte[] bytes = BitConverter.GetBytes(longVal);
                    string hexStr = string.Join(",", bytes.Select(b => $"{b:x2}"));
                    sb.AppendLine($"{nameStr}=hex(b):{hexStr}");
                }
                else if (kind == RegistryValueKind.String && val is string strVal)
                {
                    // Backslashes are doubled before quotes are escaped; the reverse order would
                    // also double the backslashes added for the quotes.
                    string escaped = strVal.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    sb.AppendLine($"{nameStr}=\"{escaped}\"");
                }
                else if (kind == RegistryValueKind.Binary && val is byte[] binVal)
                {
                    string hexStr = string.Join(",", binVal.Select(b => $"{b:x2}"));
                    sb.AppendLine($"{nameStr}=hex:{hexStr}");
                }
                else if (kind == RegistryValueKind.ExpandString && val is string pathVal)
                {
                    // UTF-16LE bytes plus a terminating null character, so "A" becomes
                    // 41,00,00,00.
                    byte[] bytes = System.Text.Encoding.Unicode.GetBytes(pathVal + "\0");
                    string hexStr = string.Join(",", bytes.Select(b => $"{b:x2}"));
                    sb.AppendLine($"{nameStr}=hex(2):{hexStr}");
                }
                else if (kind == RegistryValueKind.MultiString && val is string[] strArr)
                {
                    var bytesList = new List<byte>();
                    foreach (string s in strArr)
                    {
                        bytesList.AddRange(System.Text.Encoding.Unicode.GetBytes(s + "\0"));
                    }
                    // Each string already ends in its own null, and these two extra zero bytes
                    // mark the end of the list.
                    bytesList.AddRange(new byte[] { 0, 0 }); // Doble null terminator
                    string hexStr = string.Join(",", bytesList.Select(b => $"{b:x2}"));
                    sb.AppendLine($"{nameStr}=hex(7):{hexStr}");
                }
                else
                {
                    // Fallbacks seguros: cualquier otro tipo se representa
                    // de forma compatible con .reg.
                    if (kind == RegistryValueKind.DWord && val is long unknownLong)
                    {
                        // A long stored under the DWord kind is cast to uint, keeping only the low
                        // 32 bits.
                        sb.AppendLine($"{nameStr}=dword:{(uint)unknownLong:x8}");
                    }
                    else if (val is not null)
                    {
                        // Para tipos primitivos o desconocidos usamos la representacion textual compatible
                        string escaped = val.ToString()?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") ?? "";
                        // Other values are written as a quoted string built from ToString, with
                        // carriage returns dropped and line feeds written as \n.
                        sb.AppendLine($"{nameStr}=\"{escaped}\"");
                    }
                }
                sb.AppendLine();
            }

            // Escritura atomica: primero a un archivo temporal, luego mover al destino
            string tempPath = filePath + ".tmp";
            // Writes to filePath plus ".tmp" with WriteThrough, then moves it over the target, so
            // an interrupted write leaves any earlier file at filePath in place. Encoding.Unicode
            // writes UTF-16LE with a byte-order mark, the encoding version 5 files use.
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(fs, System.Text.Encoding.Unicode))
            {
                writer.Write(sb.ToString());
                writer.Flush();
            }
            File.Move(tempPath, filePath, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// When ValueExisted is false, ReadValueWithKind has set OriginalValue to null and OriginalKind
    /// to None.
    /// </summary>
    private record RegistryBackup(
        RegistryHive Hive,
        string SubKeyPath,
        string ValueName,
        object? OriginalValue,
        RegistryValueKind OriginalKind,
        bool ValueExisted);
}
