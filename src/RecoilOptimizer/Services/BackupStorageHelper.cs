using System;
using System.Diagnostics;
using System.IO;

namespace RecoilOptimizer.Services;

/// <summary>
/// Small helper shared by the service implementations to resolve a writable,
/// user-visible Backups folder so users can find their files easily.
/// </summary>
public static class BackupStorageHelper
{
    /// <summary>
    /// Resolved on the first call and reused for the rest of the process, so later permission
    /// changes are never re-probed.
    /// </summary>
    private static string _cachedSafeBackupDir;

    public static string GetBackupsDirectory(string subFolder = "")
    {
        if (_cachedSafeBackupDir == null)
        {
            _cachedSafeBackupDir = ResolveRootBackupDirectory();
        }

        string fullPath = string.IsNullOrEmpty(subFolder)
            ? _cachedSafeBackupDir
            : Path.Combine(_cachedSafeBackupDir, subFolder);

        try
        {
            // Creation failures are swallowed, so the returned path may not exist.
            if (!Directory.Exists(fullPath))
            {
                Directory.CreateDirectory(fullPath);
            }
        }
        catch (Exception)
        {
            // Ignore folder creation failures; callers will handle missing directories.
        }

        return fullPath;
    }

    private static string ResolveRootBackupDirectory()
    {
        // Try Executable Directory first (Installed & Portable)
        try
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;

            string driveRoot = Path.GetPathRoot(exeDir);
            bool isCdRom = false;
            if (!string.IsNullOrEmpty(driveRoot))
            {
                var drive = new DriveInfo(driveRoot);
                isCdRom = drive.DriveType == DriveType.CDRom;
            }

            // When no drive root is found, the folder is treated as not CD-ROM and still probed.
            if (!isCdRom)
            {
                // assume writable if not CD-ROM
                string safePath = Path.Combine(exeDir, "Backups");
                Directory.CreateDirectory(safePath);

                // Probe for write access specifically, in case Exe Dir is Read-Only (e.g. Program Files)
                string testFile = Path.Combine(safePath, $".write_probe_{Guid.NewGuid():N}");
                // Creating the directory succeeds even when it already exists read-only, so only a
                // real write proves access. Any failure falls through to the next candidate.
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);

                return safePath;
            }
        }
        catch
        {
        }

        // Fallback to ProgramData for Installed versions (Program Files is read-only)
        try
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(programData))
            {
                string safePath = Path.Combine(programData, "RecoilOptimizer", "Backups");
                Directory.CreateDirectory(safePath);

                // La carpeta compartida puede existir sin permiso de escritura para este usuario
                string testFile = Path.Combine(safePath, $".write_probe_{Guid.NewGuid():N}");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);

                return safePath;
            }
        }
        catch
        {
        }

        // Fallback to the local user data folder
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                string safePath = Path.Combine(localAppData, "RecoilOptimizer", "Backups");
                Directory.CreateDirectory(safePath);
                // Unlike the earlier candidates, this folder is returned without a write probe.
                return safePath;
            }
        }
        catch
        {
        }

        // This last resort is not created here. GetBackupsDirectory creates it, or the subfolder,
        // on each call.
        return Path.Combine(Path.GetTempPath(), "RecoilOptimizer", "Backups");
    }

    /// <summary>
    /// All three aliases resolve to the same root, so "User" and "Desktop" share one folder.
    /// </summary>
    public static string GetUserBackupsDirectory(string subFolder = "") => GetBackupsDirectory(subFolder);
    public static string GetDesktopBackupsDirectory(string subFolder = "") => GetBackupsDirectory(subFolder);
    public static string GetDesktopBackupsDirectory() => GetBackupsDirectory("");

    public static void OpenFolderInExplorer(string folderPath)
    {
        try
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // The quotes keep paths with spaces as a single explorer argument.
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folderPath}\"",
                UseShellExecute = true
            };

            Process.Start(psi);
        }
        catch (Exception)
        {
            // silent fail preferred over crashing the app because explorer couldn't open
        }
    }
}
