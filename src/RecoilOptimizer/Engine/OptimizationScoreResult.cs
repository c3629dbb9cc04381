namespace RecoilOptimizer.Engine;

/// <summary>
/// Represents the result of the optimization score calculation.
/// </summary>
public record OptimizationScoreResult(int Score, string ScoreText, string StatusBadge, string StatusColor, string BottlenecksText, int TotalCompatible, int AppliedCount, int PendingCount);
