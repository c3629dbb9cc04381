using System;
using System.Collections.Generic;
using System.Linq;

namespace RecoilOptimizer.Services.Verification
{
    /// <summary>
    /// Resultado de auditar un perfil de optimización contra el sistema vivo:
    /// datos detectados del equipo y un veredicto por cada tweak.
    /// Los contadores se calculan a partir de <see cref="Entries"/>.
    /// </summary>
    public class SystemAuditReport
    {
        public DateTime Timestamp { get; } = DateTime.Now;
        public string TestedProfileName { get; set; } = string.Empty;
        public string DetectedOsName { get; set; } = string.Empty;
        public string DetectedOsEdition { get; set; } = string.Empty;
        public int DetectedBuild { get; set; }
        public string Architecture { get; set; } = string.Empty;
        public string DetectedCpu { get; set; } = string.Empty;
        public string DetectedGpu { get; set; } = string.Empty;
        public string DetectedRam { get; set; } = string.Empty;
        public string DetectedStorage { get; set; } = string.Empty;
        public bool IsLaptop { get; set; }
        public int RefreshRateHz { get; set; }

        public List<TweakAuditEntry> Entries { get; } = new();

        public int TotalTweaks => Entries.Count;
        public int CorrectAppliedCount => CountOf(TweakAuditVerdict.CorrectApplied);
        public int CorrectOmittedCount => CountOf(TweakAuditVerdict.CorrectOmitted);
        public int MissingCount => CountOf(TweakAuditVerdict.MissingNotApplied);
        public int ForbiddenIntruderCount => CountOf(TweakAuditVerdict.ForbiddenIntruder);
        public int ProfileMismatchCount => CountOf(TweakAuditVerdict.ProfileMismatchActive);

        private int CountOf(TweakAuditVerdict verdict) => Entries.Count(e => e.Verdict == verdict);
    }
}
