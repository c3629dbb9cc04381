using System.Collections.Generic;
using System.Threading.Tasks;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Services.Abstract
{
    /// <summary>
    /// Service for exporting and importing performance profile configurations.
    /// </summary>
    public interface IProfilePortabilityService
    {
        /// <summary>
        /// Exports a performance profile to a portable package file.
        /// </summary>
        /// <param name="filePath">The path to save the package.</param>
        /// <param name="profileName">The name of the custom profile.</param>
        /// <param name="tweaks">The tweaks to include in the package.</param>
        /// <param name="hardware">Optional hardware snapshot.</param>
        Task<bool> ExportProfileAsync(string filePath, string profileName, IEnumerable<TweakItem> tweaks, HardwareScanResult? hardware = null);

        /// <summary>
        /// Imports a performance profile package from a file.
        /// </summary>
        /// <param name="filePath">The package file path to load.</param>
        Task<RecoilExportPackage?> ImportProfileAsync(string filePath);

        /// <summary>
        /// Applies an imported package to a target list of tweaks.
        /// </summary>
        bool ApplyImportedProfile(RecoilExportPackage package, IEnumerable<TweakItem> destinationTweaks, out int appliedCount, out int skippedCount);
    }
}
