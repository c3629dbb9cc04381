using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Detecta y desinstala bloatware: paquetes AppX/MSIX con Get-AppxPackage / Remove-AppxPackage (PowerShell) y,
/// en Windows 7, los componentes opcionales preinstalados (juegos, gadgets, Media Center...) con WMI y DISM.
/// </summary>
public sealed class BloatwareManagerService : IBloatwareManagerService
{
    // Patrón = nombre del paquete o su prefijo; Name null = se deriva del nombre del paquete.
    private sealed record CatalogEntry(string Pattern, string? Name, string Category, BloatwareRiskLevel Risk);

    private const BloatwareRiskLevel Safe = BloatwareRiskLevel.Safe;
    private const BloatwareRiskLevel Moderate = BloatwareRiskLevel.Moderate;

    private static readonly CatalogEntry[] AppxCatalog =
    {
        new("Microsoft.BingNews", "Noticias (Microsoft Start)", "Microsoft Bing", Safe),
        new("Microsoft.BingWeather", "El Tiempo (MSN)", "Microsoft Bing", Safe),
        new("Microsoft.BingFinance", "Finanzas (MSN)", "Microsoft Bing", Safe),
        new("Microsoft.BingSports", "Deportes (MSN)", "Microsoft Bing", Safe),
        new("Microsoft.BingSearch", "Búsqueda de Bing", "Microsoft Bing", Safe),
        new("Microsoft.Bing", null, "Microsoft Bing", Safe),
        new("Microsoft.GetHelp", "Obtener ayuda", "Utilidades", Safe),
        new("Microsoft.Getstarted", "Consejos", "Utilidades", Safe),
        new("Microsoft.WindowsFeedbackHub", "Centro de opiniones", "Utilidades", Safe),
        new("Microsoft.WindowsMaps", "Mapas", "Utilidades", Safe),
        new("Microsoft.WindowsAlarms", "Alarmas y reloj", "Utilidades", Safe),
        new("Microsoft.WindowsSoundRecorder", "Grabadora de sonido", "Utilidades", Safe),
        new("Microsoft.Windows.DevHome", "Dev Home", "Utilidades", Safe),
        new("MicrosoftCorporationII.QuickAssist", "Asistencia rápida", "Utilidades", Safe),
        new("MicrosoftCorporationII.MicrosoftFamily", "Microsoft Family Safety", "Utilidades", Safe),
        new("Microsoft.Wallet", "Microsoft Pay", "Utilidades", Safe),
        new("Microsoft.OneConnect", "Planes móviles", "Utilidades", Safe),
        new("Microsoft.MicrosoftSolitaireCollection", "Microsoft Solitaire Collection", "Juegos", Safe),
        new("king.com.", null, "Juegos", Safe),
        new("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office)", "Productividad", Safe),
        new("Microsoft.Office.OneNote", "OneNote", "Productividad", Safe),
        new("Microsoft.Todos", "Microsoft To Do", "Productividad", Safe),
        new("Microsoft.PowerAutomateDesktop", "Power Automate", "Productividad", Safe),
        new("Microsoft.MicrosoftStickyNotes", "Notas rápidas", "Productividad", Safe),
        new("Microsoft.People", "Contactos", "Comunicación", Safe),
        new("microsoft.windowscommunicationsapps", "Correo y Calendario", "Comunicación", Safe),
        new("Microsoft.OutlookForWindows", "Outlook (nuevo)", "Comunicación", Safe),
        new("Microsoft.SkypeApp", "Skype", "Comunicación", Safe),
        new("MicrosoftTeams", "Microsoft Teams (personal)", "Comunicación", Safe),
        new("MSTeams", "Microsoft Teams", "Comunicación", Safe),
        new("Microsoft.YourPhone", "Vincular al teléfono", "Comunicación", Safe),
        new("Microsoft.Messaging", "Mensajes", "Comunicación", Safe),
        new("Microsoft.549981C3F5F10", "Cortana", "Asistentes", Safe),
        new("Microsoft.Copilot", "Copilot", "Asistentes", Safe),
        new("Microsoft.MixedReality.Portal", "Portal de realidad mixta", "Multimedia", Safe),
        new("Microsoft.Microsoft3DViewer", "Visor 3D", "Multimedia", Safe),
        new("Microsoft.MSPaint", "Paint 3D", "Multimedia", Safe),
        new("Microsoft.Print3D", "Print 3D", "Multimedia", Safe),
        new("Microsoft.ZuneVideo", "Películas y TV", "Multimedia", Safe),
        new("Clipchamp.Clipchamp", "Clipchamp", "Multimedia", Safe),
        new("SpotifyAB.SpotifyMusic", "Spotify", "Terceros", Safe),
        new("Disney.", "Disney+", "Terceros", Safe),
        new("Facebook.", null, "Terceros", Safe),
        new("BytedancePte.Ltd.TikTok", "TikTok", "Terceros", Safe),
        new("AmazonVideo.PrimeVideo", "Prime Video", "Terceros", Safe),
        new("4DF9E0F8.Netflix", "Netflix", "Terceros", Safe),
        // Útiles para juegos o de uso diario: se pueden quitar, pero no se marcan con "Seleccionar Seguras"
        new("Microsoft.GamingApp", "Xbox", "Xbox", Moderate),
        new("Microsoft.XboxApp", "Xbox Console Companion", "Xbox", Moderate),
        new("Microsoft.XboxGamingOverlay", "Xbox Game Bar", "Xbox", Moderate),
        new("Microsoft.XboxGameOverlay", "Xbox Game Bar (complemento)", "Xbox", Moderate),
        new("Microsoft.XboxSpeechToTextOverlay", "Xbox Voz a texto", "Xbox", Moderate),
        new("Microsoft.XboxIdentityProvider", "Proveedor de identidad de Xbox", "Xbox", Moderate),
        new("Microsoft.Xbox.TCUI", "Xbox TCUI", "Xbox", Moderate),
        new("Microsoft.ZuneMusic", "Reproductor multimedia", "Multimedia", Moderate),
        new("Microsoft.Windows.Photos", "Fotos", "Multimedia", Moderate),
        new("Microsoft.WindowsCamera", "Cámara", "Multimedia", Moderate),
        new("Microsoft.ScreenSketch", "Recortes", "Utilidades", Moderate),
        new("Microsoft.Paint", "Paint", "Utilidades", Moderate),
        new("Microsoft.WindowsCalculator", "Calculadora", "Utilidades", Moderate),
        new("Microsoft.WindowsNotepad", "Bloc de notas", "Utilidades", Moderate),
        new("Microsoft.WindowsTerminal", "Terminal", "Utilidades", Moderate),
        new("Microsoft.HEIFImageExtension", null, "Códecs", Moderate),
        new("Microsoft.HEVCVideoExtension", null, "Códecs", Moderate),
        new("Microsoft.VP9VideoExtensions", null, "Códecs", Moderate),
        new("Microsoft.WebMediaExtensions", null, "Códecs", Moderate),
        new("Microsoft.WebpImageExtension", null, "Códecs", Moderate),
        new("Microsoft.RawImageExtension", null, "Códecs", Moderate),
        new("Microsoft.AV1VideoExtension", null, "Códecs", Moderate),
        new("Microsoft.MPEG2VideoExtension", null, "Códecs", Moderate)
    };

    // Tienda, shell, cuentas, seguridad y frameworks/runtimes de los que dependen otras apps
    private static readonly string[] ProtectedAppxPrefixes =
    {
        "Microsoft.WindowsStore", "Microsoft.StorePurchaseApp", "Microsoft.DesktopAppInstaller", "Microsoft.Services.Store.Engagement",
        "Microsoft.Windows.ShellExperienceHost", "Microsoft.Windows.StartMenuExperienceHost", "Microsoft.Windows.CloudExperienceHost",
        "MicrosoftWindows.Client.", "windows.immersivecontrolpanel", "Microsoft.LockApp", "Microsoft.AAD.BrokerPlugin",
        "Microsoft.AccountsControl", "Microsoft.SecHealthUI", "Microsoft.Windows.SecHealthUI", "Microsoft.MicrosoftEdge",
        "Microsoft.Win32WebViewHost", "Microsoft.VCLibs", "Microsoft.UI.Xaml", "Microsoft.NET.Native", "Microsoft.WindowsAppRuntime"
    };

    // Características opcionales de Windows 7 (Win32_OptionalFeature.Name)
    private static readonly CatalogEntry[] LegacyCatalog =
    {
        new("InboxGames", "Juegos", "Juegos", Safe),
        new("More Games", "Más juegos", "Juegos", Safe),
        new("Internet Games", "Juegos de Internet", "Juegos", Safe),
        new("Solitaire", "Solitario", "Juegos", Safe),
        new("SpiderSolitaire", "Carta Blanca Spider", "Juegos", Safe),
        new("FreeCell", "FreeCell", "Juegos", Safe),
        new("Hearts", "Corazones", "Juegos", Safe),
        new("Minesweeper", "Buscaminas", "Juegos", Safe),
        new("Chess", "Chess Titans", "Juegos", Safe),
        new("Shanghai", "Mahjong Titans", "Juegos", Safe),
        new("PurblePlace", "Purble Place", "Juegos", Safe),
        new("Internet Backgammon", "Backgammon por Internet", "Juegos", Safe),
        new("Internet Checkers", "Damas por Internet", "Juegos", Safe),
        new("Internet Spades", "Picas por Internet", "Juegos", Safe),
        new("WindowsGadgetPlatform", "Plataforma de gadgets de Windows", "Gadgets", Safe),
        new("MediaCenter", "Windows Media Center", "Multimedia", Safe),
        new("OpticalMediaDisc", "Windows DVD Maker", "Multimedia", Safe),
        new("TabletPCOC", "Componentes de Tablet PC", "Componentes", Safe),
        new("Xps-Foundation-Xps-Viewer", "Visor de XPS", "Componentes", Safe),
        new("FaxServicesClientPackage", "Fax y Escáner de Windows", "Componentes", Safe),
        new("WindowsMediaPlayer", "Reproductor de Windows Media", "Multimedia", Moderate),
        new("MediaPlayback", "Características de multimedia", "Multimedia", Moderate),
        new("Printing-XPSServices-Features", "Servicios XPS", "Componentes", Moderate),
        new("SearchEngine-Client-Package", "Windows Search", "Componentes", Moderate),
        new("Internet-Explorer-Optional-amd64", "Internet Explorer", "Sistema", BloatwareRiskLevel.Critical),
        new("Internet-Explorer-Optional-x86", "Internet Explorer", "Sistema", BloatwareRiskLevel.Critical),
        new("NetFx3", "Microsoft .NET Framework 3.5.1", "Sistema", BloatwareRiskLevel.Critical)
    };

    private const string AppxScanScript =
        "Get-AppxPackage | Select-Object Name, PackageFullName, Publisher, Version, IsFramework, NonRemovable, SignatureKind | ConvertTo-Json -Compress";
    private const string LegacyScanScript =
        "Get-WmiObject Win32_OptionalFeature -Filter 'InstallState=1' | ForEach-Object { $_.Name + '|' + $_.Caption }";

    private readonly IProcessRunner _processRunner;
    private readonly ISystemUtilities _systemUtilities;

    public event Action<string>? ScanProgress;
    public event Action<string>? OperationLog;

    public BloatwareManagerService(IProcessRunner processRunner, ISystemUtilities systemUtilities)
    {
        _processRunner = processRunner;
        _systemUtilities = systemUtilities;
    }

    public async Task<List<BloatwareAppItem>> ScanInstalledAppsAsync(Action<int, string>? progress = null)
    {
        void Step(int percent, string status)
        {
            progress?.Invoke(percent, status);
            ScanProgress?.Invoke($"[Bloatware] {status}");
        }

        bool isWin7 = WindowsVersionGuard.AuditCurrentEnvironment().IsWindows7;
        Step(5, isWin7 ? "Consultando componentes preinstalados, juegos y gadgets de Windows 7..." : "Consultando paquetes AppX/MSIX instalados...");

        var result = await _processRunner.RunAsync("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -Command \"{(isWin7 ? LegacyScanScript : AppxScanScript)}\"", 120000).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            string detail = FirstLine(result.StandardError) ?? $"código {result.ExitCode}";
            Step(100, $"Error al consultar las aplicaciones instaladas: {detail}");
            throw new InvalidOperationException($"PowerShell no pudo listar las aplicaciones instaladas ({detail}).");
        }

        Step(60, "Clasificando aplicaciones por riesgo de desinstalación...");
        var items = (isWin7 ? ParseLegacyFeatures(result.StandardOutput) : ParseAppxPackages(result.StandardOutput))
            .OrderBy(a => a.IsProtected)
            .ThenBy(a => a.RiskLevel)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        Step(100, $"Escaneo completado: {items.Count} aplicaciones ({items.Count(a => a.RiskLevel == Safe && !a.IsProtected)} seguras de quitar, {items.Count(a => a.IsProtected)} protegidas).");
        return items;
    }

    public async Task<bool> UninstallAppAsync(BloatwareAppItem app)
    {
        if (app == null) return false;
        if (app.IsProtected)
        {
            OperationLog?.Invoke($"[Bloatware] {app.Name} es un componente protegido del sistema; no se desinstala.");
            return false;
        }

        app.IsProcessing = true;
        try
        {
            OperationLog?.Invoke($"[Bloatware] Desinstalando {app.Name} ({app.FullPackageName})...");
            ProcessRunResult result;
            if (WindowsVersionGuard.AuditCurrentEnvironment().IsWindows7)
            {
                result = await _processRunner.RunAsync("dism.exe", $"/online /disable-feature /featurename:\"{app.PackageName}\" /norestart", 600000).ConfigureAwait(false);
            }
            else
            {
                // Quita el paquete del usuario y, con permisos de administrador, también su copia aprovisionada
                // para que Windows no lo reinstale en cuentas nuevas.
                string script = $"Remove-AppxPackage -Package '{app.FullPackageName.Replace("'", "''")}' -ErrorAction Stop";
                if (_systemUtilities.IsAdministrator())
                {
                    script += $"; Get-AppxProvisionedPackage -Online | Where-Object {{ $_.DisplayName -eq '{app.PackageName.Replace("'", "''")}' }} | Remove-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue | Out-Null";
                }
                result = await _processRunner.RunAsync("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"", 180000).ConfigureAwait(false);
            }

            // 3010 = DISM terminó y pide reiniciar
            if (result.ExitCode is 0 or 3010)
            {
                app.IsInstalled = false;
                app.IsRemoved = true;
                app.IsSelected = false;
                OperationLog?.Invoke($"[Bloatware OK] {app.Name} desinstalado{(result.ExitCode == 3010 ? " (requiere reiniciar)" : string.Empty)}.");
                return true;
            }

            OperationLog?.Invoke($"[Bloatware FAIL] {app.Name}: {FirstLine(result.StandardError) ?? FirstLine(result.StandardOutput) ?? $"código {result.ExitCode}"}");
            return false;
        }
        catch (Exception ex)
        {
            OperationLog?.Invoke($"[Bloatware FAIL] {app.Name}: {ex.Message}");
            return false;
        }
        finally
        {
            app.IsProcessing = false;
        }
    }

    public async Task<(int SuccessCount, int FailureCount)> UninstallBatchAsync(List<BloatwareAppItem> apps)
    {
        int success = 0, failure = 0;
        foreach (var app in apps)
        {
            if (await UninstallAppAsync(app).ConfigureAwait(false)) success++;
            else failure++;
        }
        OperationLog?.Invoke($"[Bloatware] Lote finalizado: {success} desinstaladas, {failure} con error.");
        return (success, failure);
    }

    private static List<BloatwareAppItem> ParseAppxPackages(string json)
    {
        var items = new List<BloatwareAppItem>();
        if (string.IsNullOrWhiteSpace(json)) return items;

        using var doc = JsonDocument.Parse(json);
        // ConvertTo-Json devuelve un objeto suelto cuando solo hay un paquete
        var packages = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
        foreach (var package in packages)
        {
            string name = Text(package, "Name");
            if (name.Length == 0) continue;

            var entry = FindEntry(AppxCatalog, name, exact: false);
            string signature = Text(package, "SignatureKind");
            bool isProtected = Flag(package, "IsFramework") || Flag(package, "NonRemovable") || signature is "System" or "4" ||
                               ProtectedAppxPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            string publisher = Text(package, "Publisher");
            var publisherCn = Regex.Match(publisher, @"CN=([^,]+)");
            string version = Text(package, "Version");

            items.Add(CreateItem(entry?.Name ?? FriendlyName(name), name, Text(package, "PackageFullName"),
                publisherCn.Success ? publisherCn.Groups[1].Value.Trim() : publisher, version.Length > 0 ? version : "N/A",
                isProtected ? "Sistema" : entry?.Category ?? "General", isProtected ? BloatwareRiskLevel.Critical : entry?.Risk ?? Moderate));
        }
        return items;
    }

    private static List<BloatwareAppItem> ParseLegacyFeatures(string output)
    {
        var items = new List<BloatwareAppItem>();
        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = line.Split('|', 2);
            var entry = FindEntry(LegacyCatalog, parts[0], exact: true);
            if (entry == null) continue; // solo los componentes catalogados como prescindibles o críticos

            string caption = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            items.Add(CreateItem(caption.Length > 0 ? caption : entry.Name!, parts[0], parts[0], "Microsoft Corporation", "N/A", entry.Category, entry.Risk));
        }
        return items;
    }

    private static BloatwareAppItem CreateItem(string name, string packageName, string fullPackageName, string publisher, string version, string category, BloatwareRiskLevel risk)
    {
        return new BloatwareAppItem
        {
            Name = name,
            PackageName = packageName,
            FullPackageName = fullPackageName.Length > 0 ? fullPackageName : packageName,
            Publisher = publisher.Length > 0 ? publisher : "N/A",
            Version = version,
            Category = category,
            RiskLevel = risk,
            RiskBadge = risk switch { BloatwareRiskLevel.Safe => "SEGURO", BloatwareRiskLevel.Moderate => "MODERADO", _ => "CRÍTICO" },
            RiskColor = risk switch { BloatwareRiskLevel.Safe => "#10B981", BloatwareRiskLevel.Moderate => "#F59E0B", _ => "#EF4444" },
            IsProtected = risk == BloatwareRiskLevel.Critical
        };
    }

    private static CatalogEntry? FindEntry(IEnumerable<CatalogEntry> catalog, string name, bool exact) =>
        catalog.FirstOrDefault(e => exact ? name.Equals(e.Pattern, StringComparison.OrdinalIgnoreCase) : name.StartsWith(e.Pattern, StringComparison.OrdinalIgnoreCase));

    // "Microsoft.WindowsAppRuntime.1.5" -> "Windows App Runtime.1.5"; "king.com.CandyCrushSaga" -> "Candy Crush Saga"
    private static string FriendlyName(string packageName)
    {
        int firstDot = packageName.IndexOf('.');
        string shown = firstDot > 0 && packageName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
            ? packageName[(firstDot + 1)..]
            : packageName[(packageName.LastIndexOf('.') + 1)..];
        if (shown.Length == 0) shown = packageName;
        return Regex.Replace(shown, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }

    private static string Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? (value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText())
            : string.Empty;

    private static bool Flag(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? FirstLine(string? text) =>
        text?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
}
