/*
 * Models one tweak as a bindable object. ApplyLanguage copies the English or Spanish text variants
 * into observable properties, IsApplied is forced false for incompatible items, and StatusText
 * follows both the applied state and the last chosen language. It also holds optional delegates to
 * apply, revert and check the tweak, plus optional registry details.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading.Tasks;

namespace RecoilOptimizer.Models;

/// <summary>
/// Define un tweak (ajuste de bajo nivel) aplicado sobre Windows o el hardware.
/// Hereda de ObservableObject para soportar propiedad IsApplied enlazada por Data Binding.
/// </summary>
public partial class TweakItem : ObservableObject
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "EN" and changes only in ApplyLanguage; OnIsAppliedChanged reads it to pick the
    /// status wording.
    /// </summary>
    private string _currentLang = "EN";

    /// <summary>
    /// Each [ObservableProperty] field generates a public property (here Name) that raises change
    /// notifications, so values must be assigned through that property for bindings to update.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _category = string.Empty;

    [ObservableProperty]
    private SupportedOsFlags _supportedOs;

    [ObservableProperty]
    private string _riskLevel = "Bajo";

    [ObservableProperty]
    private bool _isEnabled;

    private bool _isApplied;
    /// <summary>
    /// The getter reports false whenever IsCompatible is false, even if true was stored earlier.
    /// The setter coerces true to false on an incompatible item. SetProperty notifies and refreshes
    /// StatusText only when the stored value actually changes, so setting true on an incompatible
    /// item whose stored flag is already false does nothing.
    /// </summary>
    public bool IsApplied
    {
        get => _isApplied && IsCompatible;
        set
        {
            if (value && !IsCompatible)
            {
                value = false;
            }

            if (SetProperty(ref _isApplied, value))
            {
                OnIsAppliedChanged(value);
            }
        }
    }

    /// <summary>
    /// Starts with Spanish wording although _currentLang starts as "EN"; the first ApplyLanguage
    /// call or applied-state change rewrites it.
    /// </summary>
    [ObservableProperty]
    private string _statusText = "No Aplicado";

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private string _hardwareRecommendation = "Universal (AMD / Intel)";

    [ObservableProperty]
    private string _hardwareBadge = "AMD / Intel";

    [ObservableProperty]
    private bool _isCompatible = true;

    [ObservableProperty]
    private string _incompatibilityReason = string.Empty;

    public string RequiredHardwareCategory { get; set; } = "Universal";

    public string EnglishIncompatibilityReason { get; set; } = string.Empty;
    public string SpanishIncompatibilityReason { get; set; } = string.Empty;

    public string EnglishName { get; set; } = string.Empty;
    public string SpanishName { get; set; } = string.Empty;
    public string EnglishDescription { get; set; } = string.Empty;
    public string SpanishDescription { get; set; } = string.Empty;
    public string EnglishCategory { get; set; } = string.Empty;
    public string SpanishCategory { get; set; } = string.Empty;
    public string EnglishRiskLevel { get; set; } = string.Empty;
    public string SpanishRiskLevel { get; set; } = string.Empty;
    public string EnglishHardwareRecommendation { get; set; } = string.Empty;
    public string SpanishHardwareRecommendation { get; set; } = string.Empty;
    public string EnglishHardwareBadge { get; set; } = string.Empty;
    public string SpanishHardwareBadge { get; set; } = string.Empty;

    /// <summary>
    /// Records the language first so that later IsApplied changes use it. Only the exact "ES" picks
    /// Spanish, and each variant replaces its property only when non-empty. StatusText is rebuilt
    /// from the IsApplied getter, so an incompatible item reads "Not Applied" even if it was
    /// flagged applied.
    /// </summary>
    public void ApplyLanguage(string lang)
    {
        _currentLang = lang;
        if (lang == "ES")
        {
            if (!string.IsNullOrEmpty(SpanishName)) Name = SpanishName;
            if (!string.IsNullOrEmpty(SpanishDescription)) Description = SpanishDescription;
            if (!string.IsNullOrEmpty(SpanishCategory)) Category = SpanishCategory;
            if (!string.IsNullOrEmpty(SpanishRiskLevel)) RiskLevel = SpanishRiskLevel;
            if (!string.IsNullOrEmpty(SpanishHardwareRecommendation)) HardwareRecommendation = SpanishHardwareRecommendation;
            if (!string.IsNullOrEmpty(SpanishHardwareBadge)) HardwareBadge = SpanishHardwareBadge;
            if (!string.IsNullOrEmpty(SpanishIncompatibilityReason)) IncompatibilityReason = SpanishIncompatibilityReason;
            StatusText = IsApplied ? "Aplicado" : "No Aplicado";
        }
        else
        {
            if (!string.IsNullOrEmpty(EnglishName)) Name = EnglishName;
            if (!string.IsNullOrEmpty(EnglishDescription)) Description = EnglishDescription;
            if (!string.IsNullOrEmpty(EnglishCategory)) Category = EnglishCategory;
            if (!string.IsNullOrEmpty(EnglishRiskLevel)) RiskLevel = EnglishRiskLevel;
            if (!string.IsNullOrEmpty(EnglishHardwareRecommendation)) HardwareRecommendation = EnglishHardwareRecommendation;
            if (!string.IsNullOrEmpty(EnglishHardwareBadge)) HardwareBadge = EnglishHardwareBadge;
            if (!string.IsNullOrEmpty(EnglishIncompatibilityReason)) IncompatibilityReason = EnglishIncompatibilityReason;
            StatusText = IsApplied ? "Applied" : "Not Applied";
        }
    }

    /// <summary>
    /// Uses the same four status strings as ApplyLanguage, so the two must be changed together.
    /// </summary>
    private void OnIsAppliedChanged(bool value)
    {
        StatusText = value ? (_currentLang == "ES" ? "Aplicado" : "Applied") : (_currentLang == "ES" ? "No Aplicado" : "Not Applied");
    }

    /// <summary>Func async que ejecuta la aplicación del ajuste.</summary>
    public Func<Task<bool>>? ApplyAction { get; set; }

    /// <summary>Func async que revierte el ajuste.</summary>
    public Func<Task<bool>>? RevertAction { get; set; }

    /// <summary>Func que retorna el estado actual completo del sistema en el registro/servicios.</summary>
    public Func<bool>? CheckStateAction { get; set; }

    /// <summary>
    /// Null when the tweak has no registry description.
    /// </summary>
    public RegistryTweakInfo? RegTweakInfo { get; set; }
}
