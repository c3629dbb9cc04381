/*
 * Summarizes one optimization run: applied, failed and skipped counts, elapsed time, restart need,
 * resulting score, string-keyed errors and the ids of modified tweaks.
 */
using System;
using System.Collections.Generic;

namespace RecoilOptimizer.Models;

public class OptimizationResult
{
    public bool Success { get; set; }
    public int AppliedCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public TimeSpan Elapsed { get; set; }
    public bool RequiresRestart { get; set; }
    public int ScoreAfter { get; set; }
    public Dictionary<string, string> Errors { get; set; } = new();
    public List<string> ModifiedTweakIds { get; set; } = new();
}
