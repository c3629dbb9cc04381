/*
 * Holds the bindable state of one device driver row: its identity, version, status, progress of
 * update, rollback and install, and recommendation texts in two languages. Change hooks raise
 * notifications for derived properties and keep HasRecommendation in step with Recommendation. The
 * GPU-related capability properties are worked out again from category, hardware id, manufacturer
 * and name on every read. A static cache shared by all instances turns the badge colour string
 * into a frozen brush. ApplyLanguage copies the chosen language's texts into the displayed fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Concurrent;

namespace RecoilOptimizer.Models;

public partial class DriverDeviceItem : ObservableObject
{
    // Visibility flags for missing drivers
    [ObservableProperty]
    private bool _isMissingDriver;

    [ObservableProperty]
    private bool _isDisabled;

    /// <summary>
    /// CanUpdateOnly reads IsDisabled, so bindings must be told to read it again whenever this flag
    /// flips, or the UI would keep showing the old value.
    /// </summary>
    partial void OnIsDisabledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUpdateOnly));
    }

    [ObservableProperty]
    private bool _canEnable;

    [ObservableProperty]
    private bool _isEnabling;

    [ObservableProperty]
    private bool _isUpdating;

    [ObservableProperty]
    private bool _isUpdated;

    [ObservableProperty]
    private bool _canUpdate;

    /// <summary>
    /// CanUpdate is the other input of CanUpdateOnly, so it needs the same notification.
    /// </summary>
    partial void OnCanUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUpdateOnly));
    }

    [ObservableProperty]
    private bool _hasBackup;

    [ObservableProperty]
    private bool _isRollingBack;

    [ObservableProperty]
    private bool _isSignatureVerified;

    [ObservableProperty]
    private double _downloadProgressPercent;

    [ObservableProperty]
    private bool _isCleanDriverInstalled;

    [ObservableProperty]
    private DriverRecommendation _recommendation;

    /// <summary>
    /// Any value other than None sets HasRecommendation to true, and None sets it to false, so the
    /// flag always matches the current recommendation.
    /// </summary>
    partial void OnRecommendationChanged(DriverRecommendation value)
    {
        HasRecommendation = value != DriverRecommendation.None;
    }

    [ObservableProperty]
    private bool _hasRecommendation;

    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private string _hardwareId = string.Empty;

    // PnP class category. Defaults to "System" when no category is set.
    [ObservableProperty]
    private string _deviceCategory = "System";

    [ObservableProperty]
    private string _manufacturer = "OEM / Genérico";

    [ObservableProperty]
    private string _currentDriverVersion = "N/A";

    [ObservableProperty]
    private string _currentDriverDate = "N/A";

    // Real PnP identifiers of the device.
    [ObservableProperty]
    private string _driverInfFile = string.Empty;

    [ObservableProperty]
    private string _deviceInstanceId = string.Empty;

    [ObservableProperty]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    private string _problemDescription = string.Empty;

    [ObservableProperty]
    private string _status = "Al Día";

    [ObservableProperty]
    private string _statusBadge = "✓ AL DÍA";

    [ObservableProperty]
    private string _statusColor = "#10B981";

    [ObservableProperty]
    private string _availableVersion = string.Empty;

    [ObservableProperty]
    private string _availableTitle = string.Empty;

    [ObservableProperty]
    private string _backupPath = string.Empty;

    [ObservableProperty]
    private string _backupDriverVersion = string.Empty;

    [ObservableProperty]
    private string _signatureStatus = "Pendiente de Verificación";

    [ObservableProperty]
    private string _downloadSpeedText = string.Empty;

    [ObservableProperty]
    private string _installStageText = string.Empty;

    [ObservableProperty]
    private bool _isCleanInstallRequested = true;

    [ObservableProperty]
    private string _cleanInstallStatus = string.Empty;

    [ObservableProperty]
    private string _recommendationReason = string.Empty;

    [ObservableProperty]
    private string _spanishRecommendationReason = string.Empty;

    [ObservableProperty]
    private string _englishRecommendationReason = string.Empty;

    [ObservableProperty]
    private string _recommendationBadgeText = string.Empty;

    [ObservableProperty]
    private string _spanishRecommendationBadge = string.Empty;

    [ObservableProperty]
    private string _englishRecommendationBadge = string.Empty;

    [ObservableProperty]
    private string _recommendationBadgeColor = "#10B981";

    /// <summary>
    /// The brush is built from this colour string, so a new colour must prompt bindings to fetch
    /// the brush again.
    /// </summary>
    partial void OnRecommendationBadgeColorChanged(string value)
    {
        OnPropertyChanged(nameof(RecommendationBadgeBrush));
    }

    // Derived element for painting the dedicated graphics card category.
    public bool IsGpuDevice => DeviceCategory.Equals("GPU", StringComparison.OrdinalIgnoreCase);

    // Clean install is exclusive to GPUs
    public bool IsDedicatedGpu => IsGpuDevice && (
        HardwareId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase) || 
        HardwareId.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase) ||
        Manufacturer.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || 
        Manufacturer.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
        DeviceName.Contains("GeForce", StringComparison.OrdinalIgnoreCase) || 
        DeviceName.Contains("Radeon", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Clean install depends only on IsDedicatedGpu. For example, category "gpu" with a hardware id
    /// containing "VEN_10DE" gives true, while a category other than GPU gives false whatever the
    /// vendor.
    /// </summary>
    public bool CanCleanInstall => IsDedicatedGpu;
    
    // Update only for non-disabled drivers
    public bool CanUpdateOnly => CanUpdate && !IsDisabled;

    // Cached thread-safe brush factory, keyed by hex colour.
    private static readonly ConcurrentDictionary<string, System.Windows.Media.SolidColorBrush> _badgeBrushCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Brushes come from the shared cache, keyed without regard to case, so "#ef4444" and "#EF4444"
    /// share one brush. Entries are never removed, so there is one entry per distinct colour
    /// string.
    /// </summary>
    public System.Windows.Media.SolidColorBrush RecommendationBadgeBrush
    {
        get
        {
            var colorHex = RecommendationBadgeColor;
            // A null, empty or whitespace colour falls back to the default green key rather than
            // failing to parse.
            if (string.IsNullOrWhiteSpace(colorHex))
            {
                // Safe fallback in case it's called before the binding resolves.
                colorHex = "#10B981";
            }

            // ConcurrentDictionary.GetOrAdd can run this factory more than once when threads race
            // on the same new key, but only one result is stored. The lambda is static, so it
            // captures no instance state.
            return _badgeBrushCache.GetOrAdd(colorHex, static (h) =>
            {
                try
                {
                    // Convert hex string like "#EF4444" to SolidColorBrush safely.
                    var hex = h.Trim().TrimStart('#');
                    System.Windows.Media.Color color;
                    // Six hex digits are read as opaque RGB. For example, "#EF4444" becomes
                    // "EF4444", which gives 239, 68, 68.
                    if (hex.Length == 6)
                    {
                        color = System.Windows.Media.Color.FromRgb(
                            Convert.ToByte(hex.Substring(0, 2), 16),
                            Convert.ToByte(hex.Substring(2, 2), 16),
                            Convert.ToByte(hex.Substring(4, 2), 16));
                    }
                    else if (hex.Length == 8)
                    {
                        // With eight digits, alpha comes first. For example, "80FF0000" gives
                        // A=128, R=255, G=0, B=0.
                        color = System.Windows.Media.Color.FromArgb(
                            Convert.ToByte(hex.Substring(0, 2), 16),
                            Convert.ToByte(hex.Substring(2, 2), 16),
                            Convert.ToByte(hex.Substring(4, 2), 16),
                            Convert.ToByte(hex.Substring(6, 2), 16));
                    }
                    else
                    {
                        // For any other length, the original untrimmed string goes to WPF's
                        // ColorConverter, which also accepts named colours such as "Red". A string
                        // it cannot read throws, and the catch below handles it.
                        color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h);
                    }

                    // The brush is frozen so that one cached instance can be used from any thread.
                    var brush = new System.Windows.Media.SolidColorBrush(color);
                    // Frozen brushes can be shared across threads.
                    if (brush.CanFreeze) brush.Freeze();
                    return brush;
                }
                catch
                {
                    // A parse failure, such as non-hex digits, yields the default green. That
                    // fallback is stored under the bad key, so later reads of the same string skip
                    // parsing.
                    var fallback = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
                    if (fallback.CanFreeze) fallback.Freeze();
                    return fallback;
                }
            });
        }
    }

    public void ApplyLanguage(string lang)
    {
        // Only "EN", in any letter case, selects English; any other value, null included, selects
        // Spanish.
        var isEn = string.Equals(lang, "EN", StringComparison.OrdinalIgnoreCase);
        // Each displayed field prefers the chosen language and takes the other one when the chosen
        // text is null or empty. For example, lang "en" with an empty English reason and Spanish
        // "Actualizar" shows "Actualizar". If both are empty, the result is empty.
        RecommendationReason = isEn ? (!string.IsNullOrEmpty(EnglishRecommendationReason) ? EnglishRecommendationReason : SpanishRecommendationReason) : (!string.IsNullOrEmpty(SpanishRecommendationReason) ? SpanishRecommendationReason : EnglishRecommendationReason);
        // Badge text follows the same preference and fallback as the reason above.
        RecommendationBadgeText = isEn ? (!string.IsNullOrEmpty(EnglishRecommendationBadge) ? EnglishRecommendationBadge : SpanishRecommendationBadge) : (!string.IsNullOrEmpty(SpanishRecommendationBadge) ? SpanishRecommendationBadge : EnglishRecommendationBadge);
    }
}
