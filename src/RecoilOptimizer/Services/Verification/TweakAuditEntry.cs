namespace RecoilOptimizer.Services.Verification
{
    /// <summary>
    /// Línea de auditoría de un tweak: estado esperado por el perfil frente al estado real en Windows.
    /// </summary>
    public class TweakAuditEntry
    {
        public string Category { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string EnglishName { get; set; } = string.Empty;
        public string HardwareBadge { get; set; } = string.Empty;
        public bool ExpectedCompatible { get; set; }
        public bool ExpectedEnabledInProfile { get; set; }
        public bool ActualAppliedInOs { get; set; }
        public string IncompatibilityReason { get; set; } = string.Empty;
        public TweakAuditVerdict Verdict { get; set; }
    }
}
