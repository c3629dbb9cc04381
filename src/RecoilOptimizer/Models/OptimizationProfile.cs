/*
 * Describes one selectable optimization profile. Its display text is held in a neutral form plus
 * Spanish and English variants, along with icon, badge, colour and tweak count. ApplyLanguage
 * copies one language's variants over the neutral fields in place.
 */
using System;

namespace RecoilOptimizer.Models;

public class OptimizationProfile
{
    public ProfileType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SpanishName { get; set; } = string.Empty;
    public string EnglishName { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string SpanishShortName { get; set; } = string.Empty;
    public string EnglishShortName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SpanishDescription { get; set; } = string.Empty;
    public string EnglishDescription { get; set; } = string.Empty;
    public string SafetyRationale { get; set; } = string.Empty;
    public string SpanishSafetyRationale { get; set; } = string.Empty;
    public string EnglishSafetyRationale { get; set; } = string.Empty;
    public string Icon { get; set; } = "⚡";
    public string Badge { get; set; } = string.Empty;
    public string SpanishBadge { get; set; } = string.Empty;
    public string EnglishBadge { get; set; } = string.Empty;
    /// <summary>
    /// A stored figure; nothing in this class counts tweaks to set it.
    /// </summary>
    public int IncludedTweaksCount { get; set; }
    public string ColorHex { get; set; } = "#00E5FF";

    /// <summary>
    /// Only the exact, case-sensitive "ES" selects Spanish; any other value, including "es" or
    /// null, selects English. Each neutral field is replaced only when its variant is non-empty,
    /// otherwise it keeps whatever it already held. For example, after switching to ES and then EN
    /// with an empty EnglishBadge, the Spanish badge remains.
    /// </summary>
    public void ApplyLanguage(string lang)
    {
        if (lang == "ES")
        {
            Name = !string.IsNullOrEmpty(SpanishName) ? SpanishName : Name;
            ShortName = !string.IsNullOrEmpty(SpanishShortName) ? SpanishShortName : ShortName;
            Description = !string.IsNullOrEmpty(SpanishDescription) ? SpanishDescription : Description;
            SafetyRationale = !string.IsNullOrEmpty(SpanishSafetyRationale) ? SpanishSafetyRationale : SafetyRationale;
            Badge = !string.IsNullOrEmpty(SpanishBadge) ? SpanishBadge : Badge;
        }
        else
        {
            Name = !string.IsNullOrEmpty(EnglishName) ? EnglishName : Name;
            ShortName = !string.IsNullOrEmpty(EnglishShortName) ? EnglishShortName : ShortName;
            Description = !string.IsNullOrEmpty(EnglishDescription) ? EnglishDescription : Description;
            SafetyRationale = !string.IsNullOrEmpty(EnglishSafetyRationale) ? EnglishSafetyRationale : SafetyRationale;
            Badge = !string.IsNullOrEmpty(EnglishBadge) ? EnglishBadge : Badge;
        }
    }
}
