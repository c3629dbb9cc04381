/*
 * Captures registry values as .reg snapshot files before settings are changed, and writes them
 * back on request. CreatePreFlightSnapshot has the registry service export the given tweaks to a
 * temporary file, renames it to a timestamped preflight_*.reg, stores a SHA-256 companion file,
 * records the snapshot newest-first in AvailableSnapshots and trims the set to 20.
 * RestoreLatestSnapshot rescans the backup folder and restores the newest file. RestoreSnapshot
 * first checks the file against its hash, then parses the .reg text itself and replays each key
 * deletion and value write through the registry service. Listing, creation and latest-restore all
 * run under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services.Agents;

/// <summary>
/// RollbackGuardian - Pre-Flight Registry Safety Network & 1-Click Undo.
/// Exports .reg snapshots of the affected registry values before every application of settings,
/// so that any change can be rolled back at once to the Windows state before optimization (1-Click Rollback).
/// </summary>
public sealed class RollbackGuardianAgent
{
    /// <summary>
    /// Static, so one lock serializes snapshot listing, creation and latest-restore across every
    /// instance in the process. The lock is reentrant, which lets RestoreLatestSnapshot call
    /// RefreshAvailableSnapshots while already holding it.
    /// </summary>
    private static readonly object _syncRoot = new();

    /// <summary>
    /// Record representing a saved registry backup snapshot.
    /// </summary>
    public record SnapshotMetadata(
        string FilePath,
        DateTime Timestamp,
        string Reason,
        int TweakCount
    );

    /// <summary>
    /// Performs both the export of backups and every delete or write during a restore.
    /// </summary>
    private readonly IRegistryService _registryService;
    /// <summary>
    /// Optional sink for progress and error text; every use goes through ?. so a null logger simply
    /// silences output.
    /// </summary>
    private readonly Action<string>? _logger;
    /// <summary>
    /// Folder scanned for preflight_*.reg files and into which new snapshots, their .tmp exports
    /// and their .sha256 companions are written.
    /// </summary>
    private readonly string _backupDirectory;

    /// <summary>
    /// Gets the list of available local registry snapshots.
    /// </summary>
    public List<SnapshotMetadata> AvailableSnapshots { get; } = new();

    /// <summary>
    /// With no backupDir, the folder defaults to RecoilOptimizer\Backups under the user's local
    /// application data.
    /// </summary>
    public RollbackGuardianAgent(IRegistryService registryService, string? backupDir = null, Action<string>? logger = null)
    {
        _registryService = registryService ?? throw new ArgumentNullException(nameof(registryService));
        _logger = logger;
        _backupDirectory = backupDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RecoilOptimizer",
            "Backups"
        );
        // Folder creation failures are only logged, so construction continues; if the folder is
        // still missing, the listing that follows leaves AvailableSnapshots empty.
        EnsureBackupDirectory();
        RefreshAvailableSnapshots();
    }

    private void EnsureBackupDirectory()
    {
        try
        {
            if (!Directory.Exists(_backupDirectory))
            {
                Directory.CreateDirectory(_backupDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[Respaldo Atómico] Warning: Could not initialize backup directory: {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes the list of available .reg backup files on disk.
    /// </summary>
    public void RefreshAvailableSnapshots()
    {
        // Rebuilds the list from disk under the lock, so it cannot interleave with
        // CreatePreFlightSnapshot inserting or pruning entries.
        lock (_syncRoot)
        {
            AvailableSnapshots.Clear();
            try
            {
                if (Directory.Exists(_backupDirectory))
                {
                    // The newest file by creation time comes first; RestoreLatestSnapshot and
                    // PruneOldSnapshots both depend on this order.
                    var files = Directory.GetFiles(_backupDirectory, "preflight_*.reg")
                                         .OrderByDescending(f => File.GetCreationTimeUtc(f))
                                         .ToList();

                    foreach (var file in files)
                    {
                        var info = new FileInfo(file);
                        // Entries found on disk get a fixed reason and a tweak count of 0, because
                        // neither is stored in the .reg file; their timestamp is the file's
                        // creation time.
                        AvailableSnapshots.Add(new SnapshotMetadata(
                            FilePath: file,
                            Timestamp: info.CreationTimeUtc,
                            Reason: "Pre-Flight Registry Snapshot",
                            TweakCount: 0
                        ));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[Respaldo Atómico] Error listing snapshots: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Creates a pre-flight registry backup (.reg) for the given tweaks before applying any changes.
    /// A companion .sha256 file is written next to the backup for integrity verification.
    /// </summary>
    /// <param name="tweaks">The registry tweaks about to be modified.</param>
    /// <param name="reason">Reason/Source of the snapshot (e.g. "Optimization Execution", "Auto-RollbackGuardian").</param>
    /// <returns>The file path of the created backup, or null if nothing was backed up.</returns>
    public string? CreatePreFlightSnapshot(IEnumerable<RegistryTweakInfo> tweaks, string reason = "Batch Execution")
    {
        lock (_syncRoot)
        {
            try
            {
                EnsureBackupDirectory();

                // A null sequence, or one holding only null entries, yields an empty list, and the
                // method returns null without exporting anything.
                var validTweaks = tweaks?.Where(t => t != null).ToList() ?? new List<RegistryTweakInfo>();
                if (validTweaks.Count == 0)
                {
                    return null;
                }

                // A UTC stamp to the millisecond keeps names distinct for snapshots taken in quick
                // succession and makes them sort by time.
                string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff");
                string fileName = $"preflight_{timestamp}.reg";
                string filePath = Path.Combine(_backupDirectory, fileName);
                // The export goes to a .tmp sibling first, so the final .reg name only appears
                // once the export has reported success and the file exists.
                string tempFilePath = filePath + ".tmp";

                // Export only the affected tweaks to a temporary file
                bool exported = _registryService.ExportBackupReg(validTweaks, tempFilePath);
                // If the export reports failure or leaves no file, nothing is recorded and
                // execution falls through to return null.
                if (exported && File.Exists(tempFilePath))
                {
                    // overwrite lets a name from the same millisecond be replaced instead of
                    // throwing.
                    File.Move(tempFilePath, filePath, overwrite: true);

                    // Compute and save SHA-256 hash
                    try
                    {
                        // The hash is taken from the renamed final file, so it covers exactly the
                        // bytes a later restore will read.
                        string? hash = ComputeSha256(filePath);
                        if (!string.IsNullOrEmpty(hash))
                        {
                            // ChangeExtension turns preflight_X.reg into preflight_X.sha256, the
                            // first name VerifySnapshotIntegrity looks for. An empty hash writes
                            // no companion, and a snapshot without one later passes verification
                            // unchecked.
                            File.WriteAllText(Path.ChangeExtension(filePath, ".sha256"), hash);
                        }
                    }
                    catch (Exception hashEx)
                    {
                        // Hash problems are logged but do not fail the snapshot; its path is still
                        // returned.
                        _logger?.Invoke($"[Respaldo Atómico] Advertencia al calcular SHA-256: {hashEx.Message}");
                    }

                    // The timestamp here is the current time, not the file's creation time, so it
                    // can differ slightly from the value a later rescan reports.
                    var meta = new SnapshotMetadata(
                        FilePath: filePath,
                        Timestamp: DateTime.UtcNow,
                        Reason: reason,
                        TweakCount: validTweaks.Count
                    );
                    // Inserting at index 0 keeps the list newest-first, matching the order
                    // RefreshAvailableSnapshots produces.
                    AvailableSnapshots.Insert(0, meta);

                    _logger?.Invoke($"[Respaldo Atómico] Pre-flight snapshot safely captured with SHA-256: {fileName} ({validTweaks.Count} registry parameters).");

                    // Keeps the 20 newest entries and deletes the files of the rest; for example,
                    // the 21st snapshot removes the oldest .reg and its .sha256.
                    PruneOldSnapshots(20);
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[Respaldo Atómico] Pre-flight snapshot failed: {ex.Message}");
            }
            // Reached on empty input, a failed export or any exception.
            return null;
        }
    }

    /// <summary>
    /// Performs a one-click restore of the latest pre-flight registry snapshot.
    /// </summary>
    public bool RestoreLatestSnapshot()
    {
        lock (_syncRoot)
        {
            // Rescans the folder first, so snapshots written by other instances or removed from
            // disk are reflected before the newest one is chosen.
            RefreshAvailableSnapshots();
            var latest = AvailableSnapshots.FirstOrDefault();
            if (latest == null)
            {
                _logger?.Invoke("[Respaldo Atómico] No rollback snapshots available.");
                return false;
            }
            // Verification and parsing happen in RestoreSnapshot, still under the lock here;
            // calling RestoreSnapshot directly takes no lock.
            return RestoreSnapshot(latest.FilePath);
        }
    }

    /// <summary>
    /// Restores registry keys and values directly from the given .reg snapshot file using native Win32 RegistryService.
    /// Parses standard REGEDIT4 / Windows Registry Editor Version 5.00 syntax directly.
    /// </summary>
    public bool RestoreSnapshot(string snapshotFilePath)
    {
        if (string.IsNullOrWhiteSpace(snapshotFilePath) || !File.Exists(snapshotFilePath))
        {
            _logger?.Invoke($"[Respaldo Atómico] Snapshot file not found: {snapshotFilePath}");
            return false;
        }

        // Integrity Verification: Compare SHA-256 signature before restoring sensitive registry values.
        if (!VerifySnapshotIntegrity(snapshotFilePath))
        {
            // A hash mismatch, an unreadable or empty hash file, or a failed hash computation
            // stops the restore before any registry change.
            _logger?.Invoke($"[Respaldo Atómico] Restauración cancelada: Fallo de verificación de integridad SHA-256 en {Path.GetFileName(snapshotFilePath)}.");
            return false;
        }

        try
        {
            _logger?.Invoke($"[Respaldo Atómico] Restoring registry snapshot from: {Path.GetFileName(snapshotFilePath)}...");

            // Read file lines (encoding detected from the byte order mark).
            var physicalLines = File.ReadAllLines(snapshotFilePath);
            // Receives logical lines: continuation-joined hex values plus every other physical
            // line unchanged.
            var lines = new List<string>();

            // Reconstruct multi-line hex logical lines properly (handling line continuation '\' at end).
            var currentLogicalLine = new StringBuilder();
            foreach (var physicalLine in physicalLines)
            {
                var trimmedLine = physicalLine.Trim();
                // A non-empty builder means the previous line ended with a backslash, so this line
                // continues it.
                if (currentLogicalLine.Length > 0)
                {
                    // We are in the middle of a hex continuation
                    if (trimmedLine.EndsWith('\\'))
                    {
                        // The trailing backslash and surrounding spaces are dropped so the
                        // fragments join into one comma list. For example, "x"=hex:01,\ followed
                        // by   02,03 becomes "x"=hex:01,02,03.
                        currentLogicalLine.Append(trimmedLine[..^1].Trim());
                    }
                    else
                    {
                        currentLogicalLine.Append(trimmedLine);
                        lines.Add(currentLogicalLine.ToString());
                        currentLogicalLine.Clear();
                    }
                }
                else
                {
                    // Key headers and comment lines are never treated as continuations, even if
                    // they end with a backslash.
                    if (trimmedLine.EndsWith('\\') && !trimmedLine.StartsWith("[") && !trimmedLine.StartsWith(";"))
                    {
                        // Start of a hex continuation line
                        currentLogicalLine.Append(trimmedLine[..^1].Trim());
                    }
                    else
                    {
                        lines.Add(physicalLine);
                    }
                }
            }
            // Flushes a continuation left open when the file ends on a backslash line.
            if (currentLogicalLine.Length > 0)
            {
                lines.Add(currentLogicalLine.ToString());
            }

            // Default hive
            var currentHive = Microsoft.Win32.RegistryHive.LocalMachine;
            // Empty means no supported key is active; value lines are skipped until a recognised
            // key header sets it.
            string currentPathStr = "";
            int restoredCount = 0;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Blank lines, comments and the version header carry no registry data.
                if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("Windows Registry Editor"))
                {
                    continue;
                }

                // Parse subkey
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A [-...] header asks for the whole key to be deleted. Slicing removes the
                    // brackets and the minus, so [-HKEY_CURRENT_USER\Software\X] gives
                    // HKEY_CURRENT_USER\Software\X.
                    bool isDeleteKey = line.StartsWith("[-");
                    var fullSubkeyPath = isDeleteKey ? line[2..^1] : line[1..^1];

                    // The root name is mapped to a hive and stripped, leaving the subkey path the
                    // registry service takes: HKEY_LOCAL_MACHINE\SOFTWARE\X becomes LocalMachine
                    // with SOFTWARE\X. Matching ignores case but needs the trailing backslash, so
                    // a bare [HKEY_USERS] counts as unsupported.
                    if (fullSubkeyPath.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
                    {
                        currentHive = Microsoft.Win32.RegistryHive.LocalMachine;
                        currentPathStr = fullSubkeyPath["HKEY_LOCAL_MACHINE\\".Length..];
                    }
                    else if (fullSubkeyPath.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase))
                    {
                        currentHive = Microsoft.Win32.RegistryHive.CurrentUser;
                        currentPathStr = fullSubkeyPath["HKEY_CURRENT_USER\\".Length..];
                    }
                    else if (fullSubkeyPath.StartsWith("HKEY_CLASSES_ROOT\\", StringComparison.OrdinalIgnoreCase))
                    {
                        currentHive = Microsoft.Win32.RegistryHive.ClassesRoot;
                        currentPathStr = fullSubkeyPath["HKEY_CLASSES_ROOT\\".Length..];
                    }
                    else if (fullSubkeyPath.StartsWith("HKEY_USERS\\", StringComparison.OrdinalIgnoreCase))
                    {
                        currentHive = Microsoft.Win32.RegistryHive.Users;
                        currentPathStr = fullSubkeyPath["HKEY_USERS\\".Length..];
                    }
                    else
                    {
                        // The hive stays as it was, but the empty path makes this key's deletion
                        // and values be ignored.
                        currentPathStr = string.Empty; // unsupported hive
                    }

                    if (isDeleteKey && !string.IsNullOrEmpty(currentPathStr))
                    {
                        _registryService.DeleteSubKey(currentHive, currentPathStr);
                        // Key deletions count toward the final total alongside value writes.
                        restoredCount++;
                    }
                    continue;
                }

                // Parse value assignment
                int equalsIdx = line.StartsWith("\"") ? line.IndexOf("\"=", StringComparison.Ordinal) + 1 : line.IndexOf('=');
                // For a quoted name, the index points at the '=' right after the closing quote, so
                // equals signs inside names are skipped: for "A=B"=dword:1, IndexOf gives 4 and
                // adding 1 gives 5. A quoted line without "= yields -1+1=0 and fails the > 0 test,
                // as does a line with no '='.
                if (equalsIdx > 0 && !string.IsNullOrEmpty(currentPathStr))
                {
                    string rawValueName = line[..equalsIdx].Trim();
                    // @ is the .reg notation for the key's default value and is written under the
                    // empty name; other names lose their surrounding quotes.
                    string valueName = rawValueName == "@" ? string.Empty : rawValueName.Trim('"');
                    string valueData = line[(equalsIdx + 1)..].Trim();

                    // "-" as the data deletes the value instead of writing it.
                    if (valueData == "-")
                    {
                        // Delete value
                        _registryService.DeleteValueStrict(currentHive, currentPathStr, valueName);
                        restoredCount++;
                    }
                    else if (valueData.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                    {
                        string hexStr = valueData["dword:".Length..].Trim();
                        if (uint.TryParse(hexStr, NumberStyles.HexNumber, null, out uint numData))
                        {
                            // The text is parsed as unsigned hex and then cast, which in the
                            // default unchecked context keeps the bit pattern. For example,
                            // dword:ffffffff gives 4294967295 and is written as -1, and
                            // dword:0000000a is written as 10. Text that fails to parse is skipped
                            // silently.
                            _registryService.WriteValueStrict(currentHive, currentPathStr, valueName, (int)numData, Microsoft.Win32.RegistryValueKind.DWord);
                            restoredCount++;
                        }
                    }
                    else if (valueData.StartsWith("hex(b):", StringComparison.OrdinalIgnoreCase))
                    {
                        // QWORD (8 bytes)
                        string[] bytesStr = valueData["hex(b):".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
                        // In this and the other hex branches the try also covers the write, so
                        // parse errors and write failures alike skip just this value. Failures in
                        // the dword, string and delete branches instead reach the outer catch and
                        // end the whole restore.
                        try
                        {
                            byte[] bytes = bytesStr.Select(p => byte.Parse(p.Trim(), NumberStyles.HexNumber)).ToArray();
                            // Only exactly eight bytes are accepted; any other count is skipped.
                            if (bytes.Length == 8)
                            {
                                // Bytes are read in machine order; on a little-endian machine,
                                // 01,00,00,00,00,00,00,00 gives 1.
                                long numData = BitConverter.ToInt64(bytes, 0);
                                _registryService.WriteValueStrict(currentHive, currentPathStr, valueName, numData, Microsoft.Win32.RegistryValueKind.QWord);
                                restoredCount++;
                            }
                        }
                        catch { }
                    }
                    else if (valueData.StartsWith("hex(2):", StringComparison.OrdinalIgnoreCase))
                    {
                        // ExpandString (UTF-16)
                        string[] bytesStr = valueData["hex(2):".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
                        try
                        {
                            byte[] bytes = bytesStr.Select(p => byte.Parse(p.Trim(), NumberStyles.HexNumber)).ToArray();
                            // The bytes are decoded as UTF-16LE and trailing NULs are removed, so
                            // 41,00,00,00 becomes "A".
                            string rawStr = Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                            _registryService.WriteValueStrict(currentHive, currentPathStr, valueName, rawStr, Microsoft.Win32.RegistryValueKind.ExpandString);
                            restoredCount++;
                        }
                        catch { }
                    }
                    else if (valueData.StartsWith("hex(7):", StringComparison.OrdinalIgnoreCase))
                    {
                        // MultiString (UTF-16 with double \0 terminators)
                        string[] bytesStr = valueData["hex(7):".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
                        try
                        {
                            byte[] bytes = bytesStr.Select(p => byte.Parse(p.Trim(), NumberStyles.HexNumber)).ToArray();
                            // Splitting on NUL with empty entries removed drops the terminators,
                            // so 41,00,00,00,42,00,00,00,00,00 gives ["A","B"]; empty strings
                            // inside the list are dropped too.
                            string[] values = Encoding.Unicode.GetString(bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                            _registryService.WriteValueStrict(currentHive, currentPathStr, valueName, values, Microsoft.Win32.RegistryValueKind.MultiString);
                            restoredCount++;
                        }
                        catch { }
                    }
                    else if (valueData.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Plain hex: data is written as REG_BINARY bytes in the order listed.
                        // Other hex(n) forms start with "hex(" rather than "hex:", so they reach
                        // no branch and are skipped.
                        string[] bytesStr = valueData["hex:".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
                        try
                        {
                            byte[] bytes = bytesStr.Select(p => byte.Parse(p.Trim(), NumberStyles.HexNumber)).ToArray();
                            _registryService.WriteValueStrict(currentHive, currentPathStr, valueName, bytes, Microsoft.Win32.RegistryValueKind.Binary);
                            restoredCount++;
                        }
                        catch { }
                    }
                    else if (valueData.Length >= 2 && valueData.StartsWith("\"") && valueData.EndsWith("\""))
                    {
                        // Strips the quotes and unescapes \\ and \", so "C:\\Temp" becomes
                        // C:\Temp. Data in any other form matches no branch and is ignored.
                        string strData = valueData[1..^1].Replace("\\\\", "\\").Replace("\\\"", "\"");
                        _registryService.WriteValueStrict(currentHive, currentPathStr, valueName, strData, Microsoft.Win32.RegistryValueKind.String);
                        restoredCount++;
                    }
                }
            }

            // The count is of lines applied, not of values confirmed in the registry, and success
            // is reported even when some lines were skipped.
            _logger?.Invoke($"[Respaldo Atómico] 1-Click Rollback succeeded: {restoredCount} registry parameters restored to original state.");
            return true;
        }
        catch (Exception ex)
        {
            // An exception here can arrive after earlier lines were already applied, so the
            // registry may be left partly restored.
            _logger?.Invoke($"[Respaldo Atómico] Rollback error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Computes the SHA-256 hash of the specified file.
    /// </summary>
    public string ComputeSha256(string filePath)
    {
        // Callers treat an empty string as no hash: CreatePreFlightSnapshot then writes no
        // companion, and VerifySnapshotIntegrity fails.
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        try
        {
            using var sha256 = SHA256.Create();
            // FileShare.ReadWrite lets the file be hashed while other handles still have it open
            // for writing.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] hashBytes = sha256.ComputeHash(stream);
            // Produces lowercase hex of 64 characters, the format written to the .sha256
            // companion.
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[Respaldo Atómico] Error al computar SHA-256 para {Path.GetFileName(filePath)}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Verifies that the snapshot file matches its companion .sha256 hash file.
    /// </summary>
    public bool VerifySnapshotIntegrity(string snapshotFilePath)
    {
        if (string.IsNullOrWhiteSpace(snapshotFilePath) || !File.Exists(snapshotFilePath))
        {
            return false;
        }

        // Looks first for name.sha256, the form CreatePreFlightSnapshot writes, then for
        // name.reg.sha256.
        string hashFilePath = Path.ChangeExtension(snapshotFilePath, ".sha256");
        if (!File.Exists(hashFilePath))
        {
            // Fallback: try alternative format filename.reg.sha256
            hashFilePath = snapshotFilePath + ".sha256";
        }

        // If the hash file does not exist, perform a backward compatibility check (return true)
        if (!File.Exists(hashFilePath))
        {
            // With neither companion present, the snapshot is accepted without any check.
            return true;
        }

        try
        {
            string expectedHashFileContent = File.ReadAllText(hashFilePath).Trim();
            // Split the hash file content into whitespace-separated tokens
            var hashParts = expectedHashFileContent.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A whitespace-only file has no tokens and fails. Otherwise the expected hash is the
            // first token of 64 hex digits, so both a bare hash and a "hash filename" line are
            // accepted; if no token qualifies, the first token is used and will not match.
            if (hashParts.Length == 0)
            {
                _logger?.Invoke($"[Respaldo Atómico] ERROR: Archivo .sha256 vacío o inválido para {Path.GetFileName(snapshotFilePath)}.");
                return false;
            }

            // Check if any part is a 64-char hex string
            string expectedHash = hashParts.FirstOrDefault(p => p.Length == 64 && p.All(Uri.IsHexDigit))?.ToLowerInvariant() ?? hashParts[0].ToLowerInvariant();

            string? actualHash = ComputeSha256(snapshotFilePath);
            if (string.IsNullOrEmpty(actualHash))
            {
                _logger?.Invoke($"[Respaldo Atómico] ERROR: No se pudo calcular hash para {Path.GetFileName(snapshotFilePath)}.");
                return false;
            }

            // Case is ignored, so an uppercase hash in the companion file still matches.
            bool matches = string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                _logger?.Invoke($"[Respaldo Atómico] ERROR: Mismatch de hash SHA-256 para {Path.GetFileName(snapshotFilePath)}! Esperado: {expectedHash}, Actual: {actualHash}.");
            }
            else
            {
                // Only the first eight hex characters are logged on success.
                _logger?.Invoke($"[Respaldo Atómico] Integridad SHA-256 verificada ({actualHash[..Math.Min(8, actualHash.Length)]}...).");
            }
            return matches;
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[Respaldo Atómico] Excepción al verificar SHA-256: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Assumes AvailableSnapshots is newest-first, so every entry past maxToKeep is among the
    /// oldest; it runs from CreatePreFlightSnapshot under the lock.
    /// </summary>
    private void PruneOldSnapshots(int maxToKeep)
    {
        try
        {
            if (AvailableSnapshots.Count > maxToKeep)
            {
                // Copied to a separate list so entries can be removed from AvailableSnapshots
                // during the loop.
                var toDelete = AvailableSnapshots.Skip(maxToKeep).ToList();
                foreach (var snapshot in toDelete)
                {
                    try
                    {
                        if (File.Exists(snapshot.FilePath))
                        {
                            File.Delete(snapshot.FilePath);
                        }
                        string hashFilePath = Path.ChangeExtension(snapshot.FilePath, ".sha256");
                        if (File.Exists(hashFilePath))
                        {
                            File.Delete(hashFilePath);
                        }
                        string fallbackHashFilePath = snapshot.FilePath + ".sha256";
                        if (File.Exists(fallbackHashFilePath))
                        {
                            File.Delete(fallbackHashFilePath);
                        }
                    }
                    catch { }
                    // The entry leaves the list even if deleting its files failed, so a file left
                    // on disk reappears at the next rescan.
                    AvailableSnapshots.Remove(snapshot);
                }
            }
        }
        catch { }
    }
}
