/*
 * Narrows the full driver device list into the bound DriverItems collection using a selected
 * category and a free-text search. It also exports every device, whatever the filter, as an
 * indented JSON report. Filtering reads _allDriverDevices, builds the result on the calling
 * thread, and then swaps it into DriverItems through DispatchIfNecessary. Category labels are
 * accepted in both English and Spanish forms.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.ViewModels;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public void FilterDriversList()
    {
        string cat = SelectedDriverCategory ?? (CurrentLanguage == "NEUTRAL" ? "All" : "Todos");
        // A null search text becomes empty, which turns the text filter off; matching below
        // ignores case anyway.
        string query = DriverSearchText?.ToLowerInvariant() ?? "";

        var filtered = _allDriverDevices.Where(d =>
        {
            // The special labels test disabled state or recommendation instead of DeviceCategory,
            // and a device is judged only by the first branch that matches the label.
            if (cat.Equals("Disabled", System.StringComparison.OrdinalIgnoreCase) || cat.Equals("Desactivados", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!d.IsDisabled) return false;
            }
            else if (cat.Equals("RecommendedDisable", System.StringComparison.OrdinalIgnoreCase))
            {
                if (d.Recommendation != DriverRecommendation.RecommendedDisable) return false;
            }
            else if (cat.Equals("KeepDisabled", System.StringComparison.OrdinalIgnoreCase) || cat.Equals("Optimized", System.StringComparison.OrdinalIgnoreCase))
            {
                if (d.Recommendation != DriverRecommendation.RecommendedKeepDisabled) return false;
            }
            else if (cat != "All" && cat != "Todos")
            {
                // An exact category name is tried first; failing that, the upper-cased label picks
                // a keyword list, so "Network" accepts a DeviceCategory of "Adaptadores de red"
                // through "Red". An unknown label without an exact match rejects the device.
                bool match = d.DeviceCategory.Equals(cat, System.StringComparison.OrdinalIgnoreCase);
                if (!match)
                {
                    switch (cat.ToUpperInvariant())
                    {
                        case "GPU": match = d.DeviceCategory.Contains("GPU", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Display", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Pantalla", System.StringComparison.OrdinalIgnoreCase); break;
                        case "NETWORK": match = d.DeviceCategory.Contains("Net", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Red", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Wi-Fi", System.StringComparison.OrdinalIgnoreCase); break;
                        case "AUDIO": match = d.DeviceCategory.Contains("Audio", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Sound", System.StringComparison.OrdinalIgnoreCase); break;
                        case "STORAGE": match = d.DeviceCategory.Contains("Storage", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Almacenamiento", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("NVMe", System.StringComparison.OrdinalIgnoreCase); break;
                        case "SYSTEM": match = d.DeviceCategory.Contains("System", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("Sistema", System.StringComparison.OrdinalIgnoreCase) || d.DeviceCategory.Contains("USB", System.StringComparison.OrdinalIgnoreCase); break;
                        default: match = false; break;
                    }
                }
                if (!match) return false;
            }

            // The device passes if any one of name, hardware ID or manufacturer contains the text,
            // e.g. "nvidia" matches a Manufacturer of "NVIDIA".
            if (!string.IsNullOrEmpty(query))
            {
                if (!d.DeviceName.Contains(query, System.StringComparison.OrdinalIgnoreCase) &&
                    !d.HardwareId.Contains(query, System.StringComparison.OrdinalIgnoreCase) &&
                    !d.Manufacturer.Contains(query, System.StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }).ToList();

        // ToList materializes the result first, so the UI thread only clears and refills
        // DriverItems.
        DispatchIfNecessary(() =>
        {
            DriverItems.Clear();
            foreach (var d in filtered) DriverItems.Add(d);
        });
    }

    /// <summary>
    /// A null or blank path falls back to a fixed file name in the backups directory, which each
    /// such export overwrites.
    /// </summary>
    [RelayCommand]
    public async Task ExportDriversReportAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) path = Path.Combine(BackupStorageHelper.GetBackupsDirectory(), "RecoilOptimizer_Drivers_Report.json");
        try
        {
            // Every device is included, not just the filtered DriverItems, and IsDisabled is
            // written as DISABLED or ACTIVE.
            var report = _allDriverDevices.Select(d => new
            {
                d.DeviceName,
                d.HardwareId,
                d.ServiceName,
                d.Status,
                State = d.IsDisabled ? "DISABLED" : "ACTIVE",
                d.Recommendation,
                d.RecommendationReason
            }).ToList();

            string json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(path, json);

            // Headless runs skip the blocking dialog; the log entry is written either way.
            if (!IsHeadless)
            {
                System.Windows.MessageBox.Show($"Reporte de drivers exportado en JSON:\n{path}", "Export Drivers Report", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            AddLog($"[OK] Reporte de drivers exportado: {path}");
        }
        catch (Exception ex)
        {
            // Serialization and write failures are only logged, so the command never throws to its
            // caller.
            AddLog($"[ERROR] Falló exportación de reporte: {ex.Message}");
        }
    }
}
