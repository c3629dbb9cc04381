using System.Collections.Generic;

namespace RecoilOptimizer.Services.Verification
{
    /// <summary>
    /// Un escenario simulado (Windows × plantilla de hardware × perfil) y las reglas que violó.
    /// </summary>
    public class MatrixScenarioResult
    {
        public string OsName { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public int BuildNumber { get; set; }
        public string HardwareDescription { get; set; } = string.Empty;
        public string ProfileName { get; set; } = string.Empty;
        public int EnabledCount { get; set; }
        public int CompatibleCount { get; set; }
        public List<string> Violations { get; set; } = new();
        public bool Passed => Violations.Count == 0;
    }
}
