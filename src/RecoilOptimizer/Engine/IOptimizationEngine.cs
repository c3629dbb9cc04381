using System.Collections.Generic;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Engine;

/// <summary>
/// Computes the system health / optimization score of the current tweak set.
/// </summary>
public interface IOptimizationEngine
{
    OptimizationScoreResult CalculateScore(IEnumerable<TweakItem> tweaks, string language);
}
