/*
 * Handles the optimization profiles for the main view model: it builds the three built-in
 * profiles, shows the selected one in the interface, and moves tweak settings to and from profile
 * files. InitializeProfiles fills AvailableProfiles. UpdateProfileUiState then reads
 * SelectedProfileType and CurrentLanguage and rewrites the ActiveProfile* properties, the three
 * Is*ProfileActive flags, the OS badge and the enabled-tweak count. Export and import both work on
 * the flat tweak sequence from GetAllTweaks and hand the file work to _profilePortabilityService.
 * The two relay commands only open a file dialog and pass the chosen path on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rebuilds every profile-dependent display property from SelectedProfileType and
    /// CurrentLanguage, so it needs to run again whenever either of them changes. It also refreshes
    /// the enabled-tweak count, so it should run after tweaks are toggled.
    /// </summary>
    public void UpdateProfileUiState()
    {
        // Only the exact, case-sensitive value "ES" selects Spanish. Any other value, including
        // null, gives English text.
        bool isSpanish = CurrentLanguage == "ES";
        // Any enum value other than Office or Balanced falls through to the Gaming branch, so the
        // properties are always filled.
        switch (SelectedProfileType)
        {
            case ProfileType.Office:
                ActiveProfileShortName = isSpanish ? "Oficina" : "Office";
                ActiveProfileName = isSpanish ? "Oficina & Productividad" : "Office & Productivity";
                ActiveProfileBadge = isSpanish ? "100% ESTABLE & SEGURO" : "100% SAFE & STABLE";
                ActiveProfileIcon = "💼";
                ActiveProfileColor = "#10B981";
                ActiveProfileDescription = isSpanish 
                    ? "Mantiene al 100% la funcionalidad de impresión (Spooler), Bluetooth, audio, búsqueda de Windows y sincronización en la nube. Elimina telemetría no esencial, publicidad y diagnósticos sin alterar frecuencias ni gastar batería."
                    : "Maintains 100% functionality for printing (Spooler), Bluetooth, audio, Windows Search indexing, and cloud sync. Eliminates non-essential telemetries and diagnostics without touching CPU clocks or draining battery.";
                ActiveProfileSafety = isSpanish
                    ? "Compatibilidad total garantizada para suites Office, impresoras y portátiles. Cero ruido de ventilador y máxima duración de batería."
                    : "Guaranteed compatibility for Office suites, printers, and enterprise workflows. Zero excess fan noise and protected battery life.";
                // In each branch exactly one of the three Is*ProfileActive flags ends up true,
                // which keeps a single profile highlighted.
                IsOfficeProfileActive = true;
                IsBalancedProfileActive = false;
                IsGamingProfileActive = false;
                break;
            case ProfileType.Balanced:
                ActiveProfileShortName = isSpanish ? "Equilibrado" : "Balanced";
                ActiveProfileName = isSpanish ? "Equilibrado / Diario" : "Balanced / Daily Driver";
                ActiveProfileBadge = isSpanish ? "USO DIARIO ÓPTIMO" : "OPTIMAL DAILY USE";
                ActiveProfileIcon = "⚖\uFE0F";
                ActiveProfileColor = "#00E5FF";
                ActiveProfileDescription = isSpanish
                    ? "Elimina telemetría y diagnósticos de Windows y optimiza la capacidad de respuesta general para uso diario sin tocar mitigaciones del procesador ni parámetros críticos de kernel."
                    : "Strips Windows telemetry and improves general responsiveness for everyday computing without compromising CPU mitigations or low-level kernel limits.";
                ActiveProfileSafety = isSpanish
                    ? "Recomendado para trabajo diario, navegación y ocio. Equilibrio ideal entre velocidad, fluidez y estabilidad sin riesgos."
                    : "Recommended for day-to-day multitasking and media consumption. Optimal balance of speed and stability.";
                IsOfficeProfileActive = false;
                IsBalancedProfileActive = true;
                IsGamingProfileActive = false;
                break;
            case ProfileType.Gaming:
            default:
                ActiveProfileShortName = isSpanish ? "Gaming Extremo" : "Extreme Gaming";
                ActiveProfileName = isSpanish ? "Gaming Extremo & Latencia Mínima" : "Extreme Gaming & Minimal Latency";
                ActiveProfileBadge = isSpanish ? "LATENCIA MÍNIMA COMPETITIVA" : "COMPETITIVE LOW LATENCY";
                ActiveProfileIcon = "🚀";
                ActiveProfileColor = "#A855F7";
                ActiveProfileDescription = isSpanish
                    ? "Activa todos los ajustes competitivos: temporizador de kernel a 0.500ms, purga ISLC, máxima prioridad MMCSS, inyección MSI Mode, desaparcamiento de núcleos, TCP_NODELAY y bypass Nagle."
                    : "Activates all competitive optimizations: 0.500ms kernel timer lock, ISLC standby purge, MMCSS high priority, MSI Mode injection, unparked cores, TCP_NODELAY, Nagle bypass, and direct display pipeline.";
                ActiveProfileSafety = isSpanish
                    ? "Optimizado para eSports y shooters competitivos (CS2, Valorant, Apex, Warzone). Máximos FPS y menor retraso de entrada."
                    : "Tuned for competitive eSports titles (CS2, Valorant, Apex, Warzone). Maximum frame rate stability and lowest input latency.";
                IsOfficeProfileActive = false;
                IsBalancedProfileActive = false;
                IsGamingProfileActive = true;
                break;
        }

        // A WindowsBuildNumber of zero or less counts as not yet known, and the build is asked
        // from _systemUtilities instead. That result is not stored back, so the query repeats on
        // each call until WindowsBuildNumber is set.
        int buildNumber = WindowsBuildNumber > 0 ? WindowsBuildNumber : _systemUtilities.GetWindowsBuildNumber();
        // Maps build ranges to a label from the lowest range upward. For example, 7601 gives
        // "WINDOWS 7", 19045 gives "WINDOWS 10", 22631 gives "WINDOWS 11", and 26100 or higher
        // gives "WINDOWS 11 24H2".
        string osName = buildNumber < 9200 ? "WINDOWS 7" : (buildNumber < 10240 ? "WINDOWS 8.1" : (buildNumber < 22000 ? "WINDOWS 10" : (buildNumber >= 26100 ? "WINDOWS 11 24H2" : "WINDOWS 11")));
        PresetsDetectedOsBadge = isSpanish
            ? "CALIBRADO PARA: " + osName
            : "CALIBRATED FOR: " + osName;

        // GetAllTweaks returns a lazy concatenation, so this count reflects the IsEnabled state of
        // every category at this moment, not only the tweaks tied to the profile.
        var allTweaks = GetAllTweaks();
        ActiveProfileTweaksCount = allTweaks.Count(t => t.IsEnabled);

        // If InitializeProfiles has not run, or the list holds no entry of the selected type, the
        // result is null and no profile count is updated.
        var profileObj = AvailableProfiles.FirstOrDefault(p => p.Type == SelectedProfileType);
        if (profileObj != null)
        {
            // Only the selected profile gets the new count; the other entries keep whatever value
            // they were last given.
            profileObj.IncludedTweaksCount = ActiveProfileTweaksCount;
        }
    }

    /// <summary>
    /// Fills AvailableProfiles in the fixed order Office, Balanced, Gaming. Each entry carries both
    /// the Spanish and English text, plus Name, ShortName, Badge, Description and SafetyRationale
    /// picked for CurrentLanguage at the time of the call.
    /// </summary>
    private void InitializeProfiles()
    {
        // Clearing first means repeated calls, for example after a language change, replace the
        // entries instead of adding duplicates.
        AvailableProfiles.Clear();

        // The texts here match those in UpdateProfileUiState, which sets the ActiveProfile*
        // properties from its own copies rather than from these objects. A wording change has to
        // be made in both places to stay consistent.
        AvailableProfiles.Add(new OptimizationProfile
        {
            Type = ProfileType.Office,
            Name = CurrentLanguage == "ES" ? "Oficina & Productividad" : "Office & Productivity",
            SpanishName = "Oficina & Productividad",
            EnglishName = "Office & Productivity",
            ShortName = CurrentLanguage == "ES" ? "Oficina" : "Office",
            SpanishShortName = "Oficina",
            EnglishShortName = "Office",
            Badge = CurrentLanguage == "ES" ? "100% ESTABLE & SEGURO" : "100% SAFE & STABLE",
            SpanishBadge = "100% ESTABLE & SEGURO",
            EnglishBadge = "100% SAFE & STABLE",
            Icon = "💼",
            ColorHex = "#10B981",
            Description = CurrentLanguage == "ES"
                ? "Mantiene al 100% la funcionalidad de impresión (Spooler), Bluetooth, audio, búsqueda de Windows y sincronización en la nube. Elimina telemetría no esencial, publicidad y diagnósticos sin alterar frecuencias ni gastar batería."
                : "Maintains 100% functionality for printing (Spooler), Bluetooth, audio, Windows Search indexing, and cloud sync. Eliminates non-essential telemetries and diagnostics without touching CPU clocks or draining battery.",
            SpanishDescription = "Mantiene al 100% la funcionalidad de impresión (Spooler), Bluetooth, audio, búsqueda de Windows y sincronización en la nube. Elimina telemetría no esencial, publicidad y diagnósticos sin alterar frecuencias ni gastar batería.",
            EnglishDescription = "Maintains 100% functionality for printing (Spooler), Bluetooth, audio, Windows Search indexing, and cloud sync. Eliminates non-essential telemetries and diagnostics without touching CPU clocks or draining battery.",
            SafetyRationale = CurrentLanguage == "ES"
                ? "Compatibilidad total garantizada para suites Office, impresoras y portátiles. Cero ruido de ventilador y máxima duración de batería."
                : "Guaranteed compatibility for Office suites, printers, and enterprise workflows. Zero excess fan noise and protected battery life.",
            SpanishSafetyRationale = "Compatibilidad total garantizada para suites Office, impresoras y portátiles. Cero ruido de ventilador y máxima duración de batería.",
            EnglishSafetyRationale = "Guaranteed compatibility for Office suites, printers, and enterprise workflows. Zero excess fan noise and protected battery life."
        });

        // Balanced profile. Its Icon uses the variation selector U+FE0F so the scale character is
        // drawn in emoji style.
        AvailableProfiles.Add(new OptimizationProfile
        {
            Type = ProfileType.Balanced,
            Name = CurrentLanguage == "ES" ? "Equilibrado / Diario" : "Balanced / Daily Driver",
            SpanishName = "Equilibrado / Diario",
            EnglishName = "Balanced / Daily Driver",
            ShortName = CurrentLanguage == "ES" ? "Equilibrado" : "Balanced",
            SpanishShortName = "Equilibrado",
            EnglishShortName = "Balanced",
            Badge = CurrentLanguage == "ES" ? "USO DIARIO ÓPTIMO" : "OPTIMAL DAILY USE",
            SpanishBadge = "USO DIARIO ÓPTIMO",
            EnglishBadge = "OPTIMAL DAILY USE",
            Icon = "⚖\uFE0F",
            ColorHex = "#00E5FF",
            Description = CurrentLanguage == "ES"
                ? "Elimina telemetría y diagnósticos de Windows y optimiza la capacidad de respuesta general para uso diario sin tocar mitigaciones del procesador ni parámetros críticos de kernel."
                : "Strips Windows telemetry and improves general responsiveness for everyday computing without compromising CPU mitigations or low-level kernel limits.",
            SpanishDescription = "Elimina telemetría y diagnósticos de Windows y optimiza la capacidad de respuesta general para uso diario sin tocar mitigaciones del procesador ni parámetros críticos de kernel.",
            EnglishDescription = "Strips Windows telemetry and improves general responsiveness for everyday computing without compromising CPU mitigations or low-level kernel limits.",
            SafetyRationale = CurrentLanguage == "ES"
                ? "Recomendado para trabajo diario, navegación y ocio. Equilibrio ideal entre velocidad, fluidez y estabilidad sin riesgos."
                : "Recommended for day-to-day multitasking and media consumption. Optimal balance of speed and stability.",
            SpanishSafetyRationale = "Recomendado para trabajo diario, navegación y ocio. Equilibrio ideal entre velocidad, fluidez y estabilidad sin riesgos.",
            EnglishSafetyRationale = "Recommended for day-to-day multitasking and media consumption. Optimal balance of speed and stability."
        });

        // Gaming profile. It is also what UpdateProfileUiState falls back to for any profile type
        // it does not list.
        AvailableProfiles.Add(new OptimizationProfile
        {
            Type = ProfileType.Gaming,
            Name = CurrentLanguage == "ES" ? "Gaming Extremo & Latencia Mínima" : "Extreme Gaming & Minimal Latency",
            SpanishName = "Gaming Extremo & Latencia Mínima",
            EnglishName = "Extreme Gaming & Minimal Latency",
            ShortName = CurrentLanguage == "ES" ? "Gaming Extremo" : "Extreme Gaming",
            SpanishShortName = "Gaming Extremo",
            EnglishShortName = "Extreme Gaming",
            Badge = CurrentLanguage == "ES" ? "LATENCIA MÍNIMA COMPETITIVA" : "COMPETITIVE LOW LATENCY",
            SpanishBadge = "LATENCIA MÍNIMA COMPETITIVA",
            EnglishBadge = "COMPETITIVE LOW LATENCY",
            Icon = "🚀",
            ColorHex = "#A855F7",
            Description = CurrentLanguage == "ES"
                ? "Activa todos los ajustes competitivos: temporizador de kernel a 0.500ms, purga ISLC, máxima prioridad MMCSS, inyección MSI Mode, desaparcamiento de núcleos, TCP_NODELAY y bypass Nagle."
                : "Activates all competitive optimizations: 0.500ms kernel timer lock, ISLC standby purge, MMCSS high priority, MSI Mode injection, unparked cores, TCP_NODELAY, Nagle bypass, and direct display pipeline.",
            SpanishDescription = "Activa todos los ajustes competitivos: temporizador de kernel a 0.500ms, purga ISLC, máxima prioridad MMCSS, inyección MSI Mode, desaparcamiento de núcleos, TCP_NODELAY y bypass Nagle.",
            EnglishDescription = "Activates all competitive optimizations: 0.500ms kernel timer lock, ISLC standby purge, MMCSS high priority, MSI Mode injection, unparked cores, TCP_NODELAY, Nagle bypass, and direct display pipeline.",
            SafetyRationale = CurrentLanguage == "ES"
                ? "Optimizado para eSports y shooters competitivos (CS2, Valorant, Apex, Warzone). Máximos FPS y menor retraso de entrada."
                : "Tuned for competitive eSports titles (CS2, Valorant, Apex, Warzone). Maximum frame rate stability and lowest input latency.",
            SpanishSafetyRationale = "Optimizado para eSports y shooters competitivos (CS2, Valorant, Apex, Warzone). Máximos FPS y menor retraso de entrada.",
            EnglishSafetyRationale = "Tuned for competitive eSports titles (CS2, Valorant, Apex, Warzone). Maximum frame rate stability and lowest input latency."
        });
    }

    /// <summary>
    /// Writes the current tweak states, the localized ActiveProfileName and a hardware snapshot to
    /// filePath through the portability service, and returns the service's result. Any exception is
    /// logged and turned into false, so callers never see it thrown.
    /// </summary>
    public async Task<bool> ExportProfileToFileAsync(string filePath)
    {
        try
        {
            // The snapshot is built from the CPU, GPU and RAM values already detected by the view
            // model, not from a new scan.
            var scanResult = new HardwareScanResult
            {
                CpuModel = CpuModel,
                GpuModel = GpuModel,
                Ram = DetectedRam
            };

            var tweaks = GetAllTweaks();
            // ActiveProfileName is the localized display name, so a file exported in Spanish
            // carries the Spanish name.
            bool success = await _profilePortabilityService.ExportProfileAsync(filePath, ActiveProfileName, tweaks, scanResult);

            // A false result from the service gets neither a log line nor a banner; the caller
            // only receives false.
            if (success)
            {
                AddLog($"[PORTABILITY] Perfil exportado exitosamente a: {filePath}");
                SuccessBannerText = CurrentLanguage == "ES"
                    ? "Perfil exportado exitosamente."
                    : "Profile exported successfully.";
                ShowSuccessBanner = true;
            }

            return success;
        }
        catch (Exception ex)
        {
            AddLog($"[PORTABILITY] Error exportando perfil: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads a profile package from filePath, applies it to the live tweak items, and reports the
    /// applied and skipped counts in the log and the banner. Success, failure and exceptions all
    /// end in a banner shown through SuccessBannerText.
    /// </summary>
    public async Task<bool> ImportProfileFromFileAsync(string filePath)
    {
        try
        {
            var package = await _profilePortabilityService.ImportProfileAsync(filePath);
            // A null package means the file could not be read as a profile. That case shows an
            // error message in the success banner and does not touch any tweak.
            if (package != null)
            {
                var tweaks = GetAllTweaks();
                // The service sets the states on the same TweakItem objects held in the category
                // collections, because GetAllTweaks passes those instances through without copying
                // them.
                bool applied = _profilePortabilityService.ApplyImportedProfile(package, tweaks, out int appliedCount, out int skippedCount);

                // The score is recalculated right after applying, so it matches the newly set
                // IsEnabled values before the banner appears.
                UpdateOptimizationScore(null);

                AddLog($"[PORTABILITY] Perfil '{package.ProfileName}' cargado: {appliedCount} ajustes activados, {skippedCount} incompatibles omitidos.");
                SuccessBannerText = CurrentLanguage == "ES"
                    ? $"Perfil cargado: {appliedCount} ajustes aplicados ({skippedCount} omitidos)."
                    : $"Profile loaded: {appliedCount} tweaks configured ({skippedCount} skipped).";
                ShowSuccessBanner = true;

                // The returned flag is the service's result, and the banner is shown whether it is
                // true or false.
                return applied;
            }
            else
            {
                SuccessBannerText = CurrentLanguage == "ES"
                    ? "El archivo .recoil está dañado o no contiene un formato de perfil válido."
                    : "The .recoil file is damaged or does not contain a valid profile format.";
                ShowSuccessBanner = true;
                return false;
            }
        }
        catch (Exception ex)
        {
            AddLog($"[PORTABILITY] Error importando perfil: {ex.Message}");
            SuccessBannerText = CurrentLanguage == "ES"
                ? "Error al importar archivo .recoil: " + ex.Message
                : "Failed to import .recoil profile: " + ex.Message;
            ShowSuccessBanner = true;
            return false;
        }
    }

    /// <summary>
    /// The CommunityToolkit generator turns this into an async ExportCurrentProfileCommand for the
    /// view to bind.
    /// </summary>
    [RelayCommand]
    public async Task ExportCurrentProfileAsync()
    {
        // Headless runs have no window to own a dialog, so the command does nothing there.
        if (IsHeadless) return;
        try
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Recoil Profile (*.recoil)|*.recoil|JSON (*.json)|*.json",
                DefaultExt = ".recoil",
                FileName = (ActiveProfileShortName ?? "Perfil").Replace(" ", "_") + "_Export.recoil"
            };

            // ShowDialog returns a nullable bool, and only an explicit true counts as confirmed,
            // so a cancel or a null result skips the export.
            if (saveFileDialog.ShowDialog() == true)
            {
                // The boolean result is ignored here, because ExportProfileToFileAsync already
                // logs and shows its own banner.
                await ExportProfileToFileAsync(saveFileDialog.FileName);
            }
        }
        catch (Exception ex)
        {
            AddLog($"[PORTABILITY] Error en diálogo de exportación: {ex.Message}");
        }
    }

    /// <summary>
    /// Generated as ImportProfileFileCommand. It mirrors the export command: it opens a file picker
    /// and passes the chosen path to ImportProfileFromFileAsync.
    /// </summary>
    [RelayCommand]
    public async Task ImportProfileFileAsync()
    {
        if (IsHeadless) return;
        try
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Recoil Profile (*.recoil)|*.recoil|JSON (*.json)|*.json",
                DefaultExt = ".recoil"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Feedback for the user comes from ImportProfileFromFileAsync, which already sets
                // the banner for success, an unreadable file, or an exception.
                await ImportProfileFromFileAsync(openFileDialog.FileName);
            }
        }
        catch (Exception ex)
        {
            AddLog($"[PORTABILITY] Error en diálogo de importación: {ex.Message}");
        }
    }

    /// <summary>
    /// Chains the eleven tweak collections in a fixed order without copying them. The sequence is
    /// lazy, so each enumeration walks the collections as they stand at that moment, and callers
    /// change the original TweakItem objects.
    /// </summary>
    public IEnumerable<TweakItem> GetAllTweaks()
    {
        return TelemetryTweaks
            .Concat(SystemServicesTweaks)
            .Concat(CleanupTweaks)
            .Concat(ShellTweaks)
            .Concat(AmdCpuTweaks)
            .Concat(IntelCpuTweaks)
            .Concat(NvidiaGpuTweaks)
            .Concat(GeneralCpuTweaks)
            .Concat(RamTweaks)
            .Concat(GamingTweaks)
            .Concat(EnergyTweaks);
    }
}
