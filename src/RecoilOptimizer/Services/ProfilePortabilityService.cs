using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Exporta e importa perfiles de ajustes como archivos .recoil (JSON) y los aplica a la lista de ajustes actual por Id.
/// </summary>
public sealed class ProfilePortabilityService : IProfilePortabilityService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly Action<string> _logger;

    public ProfilePortabilityService(Action<string> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> ExportProfileAsync(string filePath, string profileName, IEnumerable<TweakItem> tweaks, HardwareScanResult? hardware = null)
    {
        var package = new RecoilExportPackage
        {
            ProfileName = profileName,
            EnabledTweakIds = tweaks.Where(t => t.IsEnabled && !string.IsNullOrEmpty(t.Id)).Select(t => t.Id).ToList(),
            Hardware = hardware
        };

        try
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            await using var stream = File.Create(filePath);
            await JsonSerializer.SerializeAsync(stream, package, JsonOptions);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger($"[PORTABILITY] No se pudo escribir el perfil '{filePath}': {ex.Message}");
            return false;
        }
    }

    public async Task<RecoilExportPackage?> ImportProfileAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _logger($"[PORTABILITY] El archivo de perfil no existe: {filePath}");
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(filePath);
            var package = await JsonSerializer.DeserializeAsync<RecoilExportPackage>(stream, JsonOptions);
            if (package == null || string.IsNullOrWhiteSpace(package.ProfileName) || package.EnabledTweakIds == null)
            {
                _logger($"[PORTABILITY] El archivo no contiene un perfil .recoil válido: {filePath}");
                return null;
            }
            return package;
        }
        catch (JsonException ex)
        {
            _logger($"[PORTABILITY] El archivo no contiene un perfil .recoil válido: {ex.Message}");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger($"[PORTABILITY] No se pudo leer el perfil '{filePath}': {ex.Message}");
            return null;
        }
    }

    public bool ApplyImportedProfile(RecoilExportPackage package, IEnumerable<TweakItem> destinationTweaks, out int appliedCount, out int skippedCount)
    {
        appliedCount = 0;
        skippedCount = 0;

        var byId = new Dictionary<string, TweakItem>(StringComparer.Ordinal);
        foreach (var tweak in destinationTweaks)
        {
            // Igual que los presets: el perfil sustituye la selección actual.
            tweak.IsEnabled = false;
            if (!string.IsNullOrEmpty(tweak.Id)) byId.TryAdd(tweak.Id, tweak);
        }

        foreach (string id in (package.EnabledTweakIds ?? new List<string>()).Distinct(StringComparer.Ordinal))
        {
            if (byId.TryGetValue(id, out var tweak) && tweak.IsCompatible)
            {
                tweak.IsEnabled = true;
                appliedCount++;
            }
            else
            {
                skippedCount++;
            }
        }

        return appliedCount > 0;
    }
}
