using RecoilOptimizer.Engine;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Tests;

public class OptimizationEngineTests
{
    private static TweakItem Tweak(string en, string es, bool applied, bool compatible = true)
    {
        var t = new TweakItem { EnglishCategory = en, SpanishCategory = es, Category = en, IsApplied = applied };
        t.IsCompatible = compatible;
        return t;
    }

    [Fact]
    public void CalculateScore_CountsOnlyCompatibleTweaks()
    {
        var tweaks = new[]
        {
            Tweak("Gaming", "Juegos", true), Tweak("Gaming", "Juegos", true), Tweak("Energy", "Energía", true),
            Tweak("Energy", "Energía", false),
            Tweak("Gaming", "Juegos", false, compatible: false), Tweak("Gaming", "Juegos", true, compatible: false),
        };

        var r = new OptimizationEngine().CalculateScore(tweaks, "EN");

        Assert.Equal(new OptimizationScoreResult(75, "75%", "WARNING", "#F59E0B", "Bottlenecks: Energy (1)", 4, 3, 1), r);
    }

    [Theory]
    [InlineData(4, 100, "OPTIMIZED", "#10B981", "No bottlenecks: all compatible optimizations are applied.")]
    [InlineData(1, 25, "CRITICAL", "#EF4444", "Bottlenecks: Gaming (3)")]
    public void CalculateScore_BadgeFollowsTheScoreBand(int applied, int score, string badge, string color, string bottlenecks)
    {
        var tweaks = Enumerable.Range(0, 4).Select(i => Tweak("Gaming", "Juegos", i < applied));

        var r = new OptimizationEngine().CalculateScore(tweaks, "EN");

        Assert.Equal((score, badge, color, bottlenecks), (r.Score, r.StatusBadge, r.StatusColor, r.BottlenecksText));
    }

    [Theory]
    [InlineData("ES", "CRÍTICO", "Cuellos de botella: Juegos (2), Energía (1)")]
    public void CalculateScore_WritesTheBottlenecksInTheGivenLanguage(string lang, string badge, string bottlenecks)
    {
        var tweaks = new[] { Tweak("Energy", "Energía", false), Tweak("Gaming", "Juegos", false), Tweak("Gaming", "Juegos", false) };

        var r = new OptimizationEngine().CalculateScore(tweaks, lang);

        Assert.Equal((badge, bottlenecks), (r.StatusBadge, r.BottlenecksText));
    }
}
