using System;
using System.Collections.Generic;
using System.Linq;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Engine;

/// <summary>
/// Score = share of the compatible tweaks that are applied; the categories with most pending
/// compatible tweaks are reported as bottlenecks.
/// </summary>
public sealed class OptimizationEngine : IOptimizationEngine
{
    private const int MaxBottlenecks = 3;

    public OptimizationScoreResult CalculateScore(IEnumerable<TweakItem> tweaks, string language)
    {
        bool isEs = string.Equals(language, "ES", StringComparison.OrdinalIgnoreCase);
        var compatible = tweaks.Where(t => t.IsCompatible).ToList();
        int applied = compatible.Count(t => t.IsApplied);
        int pending = compatible.Count - applied;

        // Floor: 100 only when nothing compatible is pending.
        int score = compatible.Count == 0 ? 0 : (int)Math.Floor(applied * 100.0 / compatible.Count);

        (string badge, string color) = score switch
        {
            >= 80 => (isEs ? "OPTIMIZADO" : "OPTIMIZED", "#10B981"),
            >= 50 => (isEs ? "ADVERTENCIA" : "WARNING", "#F59E0B"),
            _ => (isEs ? "CRÍTICO" : "CRITICAL", "#EF4444")
        };

        string bottlenecks;
        if (compatible.Count == 0)
        {
            bottlenecks = isEs ? "Sin ajustes compatibles que evaluar." : "No compatible tweaks to evaluate.";
        }
        else if (pending == 0)
        {
            bottlenecks = isEs
                ? "Sin cuellos de botella: todas las optimizaciones compatibles están aplicadas."
                : "No bottlenecks: all compatible optimizations are applied.";
        }
        else
        {
            var worst = compatible
                .Where(t => !t.IsApplied)
                .GroupBy(t => CategoryOf(t, isEs))
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.CurrentCulture)
                .Take(MaxBottlenecks)
                .Select(g => $"{g.Key} ({g.Count()})");
            bottlenecks = (isEs ? "Cuellos de botella: " : "Bottlenecks: ") + string.Join(", ", worst);
        }

        return new OptimizationScoreResult(score, $"{score}%", badge, color, bottlenecks, compatible.Count, applied, pending);
    }

    private static string CategoryOf(TweakItem tweak, bool isEs)
    {
        string localized = isEs ? tweak.SpanishCategory : tweak.EnglishCategory;
        if (!string.IsNullOrWhiteSpace(localized)) return localized;
        if (!string.IsNullOrWhiteSpace(tweak.Category)) return tweak.Category;
        return "General";
    }
}
