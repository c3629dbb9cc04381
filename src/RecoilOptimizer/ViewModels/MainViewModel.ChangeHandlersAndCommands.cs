/*
 * Reacts to changes in observable properties and exposes the view's relay commands. Search text
 * sets tweak visibility, and the first visit to a tab can start a driver or bloatware scan. Theme
 * and iSLC toggles push their state into theme application and the watchdog agent. The operating
 * system name, the Windows 11 flag and the build number each update the others, so setting one can
 * cascade until they agree. The cascade stops because the toolkit's generated setters raise change
 * notifications only when the value actually differs. The commands are thin wrappers that forward
 * to the matching logic methods.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RecoilOptimizer.Models;
using RecoilOptimizer.Security;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    // ---- Search Query ----

    /// <summary>
    /// Partial method triggered when SearchQuery changes.
    /// Iterates over all tweaks and updates their IsVisible property.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        var allTweaks = GetAllTweaks();
        bool isEmptyQuery = string.IsNullOrWhiteSpace(value);

        foreach (var tweak in allTweaks)
        {
            // An empty or whitespace-only query makes every tweak visible. IsNullOrWhiteSpace also
            // short-circuits before Contains, so Contains never receives a null query. Otherwise a
            // tweak stays visible when its name or description contains the text, ignoring case;
            // for example "game" matches "Game Mode".
            tweak.IsVisible = isEmptyQuery ||
                              tweak.Name.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                              tweak.Description.Contains(value, StringComparison.OrdinalIgnoreCase);
        }
    }

    partial void OnBloatwareSearchTextChanged(string value)
    {
        FilterBloatwareList(value);
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Headless runs and test environments never auto-start scans, so switching tabs there has
        // no background side effects.
        if (IsHeadless || TestEnvironmentDetector.IsTestEnvironment || TestEnvironmentDetector.IsTestFrameworkLoaded)
        {
            return;
        }

        // Scans start only while their result list is empty and no scan of that kind is running.
        // Returning to a tab that already has results, or one still scanning, does not start a
        // second scan.
        if (value == 5 && _allDriverDevices.Count == 0 && !IsDriverScanning)
        {
            // Automatically kick off driver scanning in the background when first opening the Drivers tab
            _ = ScanDriversAsync();
        }
        else if (value == 7 && DetectedBloatwareApps.Count == 0 && !IsScanningBloatware)
        {
            // Automatically kick off bloatware scanning when first opening the Privacy & Bloatware tab
            _ = ScanBloatwareAppsAsync();
        }
    }

    // ==========================================
    // Visual Themes & HUD (Phantom Recoil Edition)
    // ==========================================
    partial void OnIsCyberThemeEnabledChanged(bool value)
    {
        // Both branches clear the Graphite flag, so either toggling direction leaves Graphite off.
        // Turning Cyber off always falls back to "Studio Dark" rather than any earlier theme.
        if (value)
        {
            IsGraphiteThemeEnabled = false;
            CurrentThemeName = "Cyber HUD";
            ApplyThemeByName("Cyber HUD");
        }
        else
        {
            IsGraphiteThemeEnabled = false;
            CurrentThemeName = "Studio Dark";
            ApplyThemeByName("Studio Dark");
        }
    }

    // ==========================================
    // Phantom Recoil Overlay & iSLC Controls
    // ==========================================
    partial void OnIsIslcEnabledChanged(bool value)
    {
        // Link Watchdog background agent to iSLC engine state
        WatchdogAgent.IsEnabled = value;

        if (value)
        {
            // Run immediate memory handling purge on enable
            WatchdogAgent.TriggerManualPurge();
        }

        // Runs after the watchdog state and any purge, so the bus status reflects the new iSLC
        // state.
        UpdateMultiAgentBusStatus();
    }

    // ==========================================
    // Hardware Drivers Scanning Operations
    // ==========================================
    partial void OnDriverSearchTextChanged(string value)
    {
        FilterDriversList();
    }

    partial void OnIsLaptopChanged(bool value)
    {
        UpdateFormFactorBadge();
    }

    partial void OnOperatingSystemNameChanged(string value)
    {
        // Empty names are ignored. A name that mentions none of the listed versions leaves
        // IsWindows11 as it was.
        if (!string.IsNullOrEmpty(value))
        {
            if (value.Contains("Windows 11", StringComparison.OrdinalIgnoreCase))
            {
                IsWindows11 = true;
            }
            else if (value.Contains("Windows 10", StringComparison.OrdinalIgnoreCase) ||
                     value.Contains("Windows 8", StringComparison.OrdinalIgnoreCase) ||
                     value.Contains("Windows 7", StringComparison.OrdinalIgnoreCase))
            {
                IsWindows11 = false;
            }
        }
    }

    partial void OnIsWindows11Changed(bool value)
    {
        // Setting IsWindows11 back to a value consistent with the new build or name does not
        // re-enter this handler, because an unchanged value raises no notification.
        if (!value)
        {
            // Switching to Windows 10 View: Synchronize layout elements to Win 10 metrics
            if (WindowsBuildNumber >= 22000)
            {
                // For example, build 22631 becomes 19045. That change fires
                // OnWindowsBuildNumberChanged, which sets IsWindows11 to false, matching the
                // current value.
                WindowsBuildNumber = 19045; // Latest Win10 Patch (22H2)
            }

            if (OperatingSystemName.Contains("Windows 11", StringComparison.OrdinalIgnoreCase))
            {
                OperatingSystemName = "Windows 10 Pro 22H2 (Build 19045)";
            }
        }
        else
        {
            // Switching to Windows 11 View: Synchronize layout elements to modern Win 11 metrics
            if (WindowsBuildNumber < 22000 && WindowsBuildNumber > 0)
            {
                WindowsBuildNumber = 26100; // Win11 Gold Build
            }

            if (OperatingSystemName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase) ||
                OperatingSystemName.Contains("Windows 8", StringComparison.OrdinalIgnoreCase) ||
                OperatingSystemName.Contains("Windows 7", StringComparison.OrdinalIgnoreCase))
            {
                OperatingSystemName = "Windows 11 Pro 24H2 (Build 26100)";
            }
        }
    }

    partial void OnWindowsBuildNumberChanged(int value)
    {
        // Non-positive builds are ignored. Otherwise 22000 and above count as Windows 11, so 22000
        // gives true and 19045 gives false.
        if (value > 0)
        {
            IsWindows11 = value >= 22000;
        }
    }

    // ==========================================
    // Delegated Commands
    // ==========================================
    [RelayCommand]
    private void ResetDpcPeak()
    {
        TrackDpcStats(-1.0, -1.0, true);
        // The log entry is written after the stats reset so it reports a completed action.
        AddLog("DPC latency peak metrics and maximum timer kernel stats have been reset.");
    }

    [RelayCommand]
    private async Task RunDpcBenchmarkAsync()
    {
        await RunDpcBenchmarkLogicAsync();
    }

    [RelayCommand]
    private async Task VerifyKernelLatencyAsync()
    {
        await VerifyKernelLatencyLogicAsync();
    }

    [RelayCommand]
    private async Task RunDnsBenchmarkAsync()
    {
        await RunDnsBenchmarkLogicAsync();
    }

    [RelayCommand]
    private async Task ApplyFastestDnsAsync()
    {
        await ApplyFastestDnsLogicAsync();
    }

    [RelayCommand]
    private async Task RevertDnsAsync()
    {
        await RevertDnsLogicAsync();
    }

    [RelayCommand]
    private async Task ScanBloatwareAppsAsync()
    {
        await ExecuteBloatwareScanAsync();
    }

    [RelayCommand]
    private void SelectSafeBloatwareApps()
    {
        SelectSafeBloatwareAppsLogic();
    }

    [RelayCommand]
    private void DeselectAllBloatwareApps()
    {
        DeselectAllBloatwareAppsLogic();
    }

    [RelayCommand]
    private async Task UninstallSelectedBloatwareAsync()
    {
        await UninstallSelectedBloatwareLogicAsync();
    }

    [RelayCommand]
    private async Task UninstallSingleBloatwareAsync(BloatwareAppItem? app)
    {
        // The command parameter may be null; it is passed through unchanged to the uninstall
        // logic.
        await UninstallSingleBloatwareLogicAsync(app);
    }

    [RelayCommand]
    private void ToggleTheme() => ToggleThemeLogic();

    [RelayCommand]
    private void SelectTheme(string? themeName) => SelectThemeLogic(themeName);

    [RelayCommand]
    private void CycleTheme() => CycleThemeLogic();

    [RelayCommand]
    private void ToggleLogs() => ToggleLogsLogic();

    [RelayCommand]
    private async Task DisableBitLockerAsync() => await DisableBitLockerLogicAsync();

    [RelayCommand]
    private void OpenBackupsFolder()
    {
        // Opens the directory returned by the backup helper in Explorer.
        BackupStorageHelper.OpenFolderInExplorer(BackupStorageHelper.GetBackupsDirectory());
    }
}
