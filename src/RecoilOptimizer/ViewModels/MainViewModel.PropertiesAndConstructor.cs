/*
 * Holds the bindable state of the main window and sets up the services behind it. Each
 * [ObservableProperty] field becomes a generated property with change notification, so labels,
 * metrics, badges and profile details can be rebound by assignment. The constructor stores four
 * required services and builds a default for each optional one left null. It then subscribes
 * handlers to service and agent events and starts the thermal and latency services. Next it loads
 * the tweak collections and profiles. Only when autoDetectHardware is true and no test environment
 * is detected does it start hardware detection, the live metrics timer and the governor agent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.Services.Agents;
using RecoilOptimizer.Security;
using RecoilOptimizer.Engine;

#pragma warning disable MVVMTK0045

namespace RecoilOptimizer.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The CommunityToolkit generator turns each [ObservableProperty] field like this one into a
    /// public PascalCase property, here VerifiedTimerResolutionMs, that raises PropertyChanged when
    /// set. The initializer is only the starting value the view shows until something assigns the
    /// property.
    /// </summary>
    [ObservableProperty]
    private double _verifiedTimerResolutionMs = 0.500;

    [ObservableProperty]
    private string _timerResolutionStatusBadge = "0.500 ms (Bloqueado al mínimo)";

    [ObservableProperty]
    private string _timerJitterRating = "Jitter < 5 µs (Excelente)";

    [ObservableProperty]
    private string _fastestDnsName = "Cloudflare Gaming DNS";

    [ObservableProperty]
    private long _fastestDnsPingMs = 9;

    [ObservableProperty]
    private string _dnsCurrentStatusText = "DNS: Automático (DHCP)";

    /// <summary>
    /// These two address strings are plain fields, not observable ones, so changing them notifies
    /// no binding. Their starting values go with the FastestDnsName default above.
    /// </summary>
    private string _fastestDnsPrimaryIp = "1.1.1.1";
    private string _fastestDnsSecondaryIp = "1.0.0.1";
    /// <summary>
    /// Lock object handed to BindingOperations.EnableCollectionSynchronization in the constructor.
    /// Under that WPF contract, any code that changes OperationLogs off the UI thread has to take
    /// this same lock, so that WPF's reads of the collection and the writes never overlap.
    /// </summary>
    private readonly object _logsLock = new();
    public ObservableCollection<string> OperationLogs { get; } = new();

    // ── Driver Manager ──
    public ObservableCollection<DriverDeviceItem> DriverItems { get; } = new();
    /// <summary>
    /// A plain List kept apart from the bound DriverItems collection. Adding or removing items here
    /// raises no collection-changed notification, so the view only sees what is copied into
    /// DriverItems.
    /// </summary>
    private readonly List<DriverDeviceItem> _allDriverDevices = new();

    [ObservableProperty]
    private string _driverScanStatusText = "Listo para escanear controladores por Hardware ID";

    [ObservableProperty]
    private string _driverSearchText = string.Empty;

    [ObservableProperty]
    private string _selectedDriverCategory = "All";

    [ObservableProperty]
    private string _driverDownloadSpeed = string.Empty;

    [ObservableProperty]
    private string _driverDownloadDetails = string.Empty;

    // ── Session Metrics ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatencyStatusBrush))]
    private double _currentDpcLatencyMicroseconds = 18.5;

    /// <summary>
    /// Unlike CurrentDpcLatencyMicroseconds above, this field has no NotifyPropertyChangedFor, so
    /// setting the peak value refreshes only its own binding and leaves LatencyStatusBrush alone.
    /// </summary>
    [ObservableProperty]
    private double _peakDpcLatencyMicroseconds = 24.2;

    /// <summary>
    /// NotifyPropertyChangedFor makes the generated setter also raise PropertyChanged for
    /// LatencyStatusBrush. A brush computed from the status text is then re-read whenever either
    /// this text or the current DPC latency changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatencyStatusBrush))]
    private string _latencyStatus = "Excelente / Óptimo";

    [ObservableProperty]
    private string _highestLatencyDriver = "dxgkrnl.sys (DirectX GPU)";

    [ObservableProperty]
    private double _highestDriverLatencyMicroseconds = 4.5;

    [ObservableProperty]
    private double _cpuTemperatureCelsius = 42.0;

    [ObservableProperty]
    private string _thermalStatusBadge = "❄️ 42°C | ESTABLE";

    [ObservableProperty]
    private string _thermalStatusColor = "#10B981";

    /// <summary>
    /// Setting the reduction text also raises PropertyChanged for LatencyReductionDisplay. A
    /// display property derived from it refreshes without being set itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatencyReductionDisplay))]
    private string _latencyReductionText = "--";

    [ObservableProperty]
    private string _dpcBenchmarkButtonText = "⚡ BENCHMARK DPC";

    [ObservableProperty]
    private string _dpcMonitorHeadingText = "MONITOR DE LATENCIA DPC E ISR EN TIEMPO REAL";

    [ObservableProperty]
    private string _dpcMonitorSubtitleText = "Detección de interrupciones kernel y fluctuación de controladores en microsegundos (µs)";

    [ObservableProperty]
    private string _currentLatencyLabelText = "LATENCIA DPC ACTUAL";

    [ObservableProperty]
    private string _peakLatencyLabelText = "PICO MÁXIMO";

    [ObservableProperty]
    private string _driverImpactLabelText = "DRIVER CON MAYOR IMPACTO";

    [ObservableProperty]
    private string _benchmarkBeforeAfterTitleText = "BENCHMARK ANTES / DESPUÉS";

    [ObservableProperty]
    private string _resetPeakButtonText = "↺ RESET";

    [ObservableProperty]
    private string _baselineLabelText = "ANTES (LÍNEA BASE):";

    [ObservableProperty]
    private string _optimizedLabelText = "DESPUÉS (ACTUAL):";

    [ObservableProperty]
    private string _reductionLabelText = "REDUCCIÓN:";

    [ObservableProperty]
    private int _kernelJitterMicroseconds = 12;

    [ObservableProperty]
    private string _kernelJitterStatus = "⚡ 12 µs | Jitter Mínimo";

    /// <summary>
    /// Space-separated "x,y" pairs whose x values step by 20 from 0 to 300, giving 16 points. This
    /// string is the starting shape until the property is reassigned.
    /// </summary>
    [ObservableProperty]
    private string _dpcSparklinePoints = "0,32 20,28 40,24 60,30 80,18 100,26 120,22 140,24 160,20 180,22 200,25 220,18 240,20 260,22 280,18 300,20";

    /// <summary>
    /// First-in, first-out queue of latency values. Dequeue always returns the oldest entry still
    /// held, which keeps a rolling history in arrival order.
    /// </summary>
    private readonly Queue<double> _dpcHistoryQueue = new();
    public ObservableCollection<BloatwareAppItem> DetectedBloatwareApps { get; } = new();

    [ObservableProperty]
    private string _bloatwareStatusMessage = "Presiona 'Escanear Apps' para detectar el bloatware instalado en este Windows.";

    [ObservableProperty]
    private string _bloatwareSearchText = string.Empty;

    [ObservableProperty]
    private string _activePowerPlan = "Unknown";

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private string _appliedBadgeTooltip = string.Empty;

    [ObservableProperty]
    private string _successBannerText = string.Empty;

    [ObservableProperty]
    private string _optimizationScoreText = "0%";

    [ObservableProperty]
    private string _optimizationStatusBadge = "CALCULANDO...";

    [ObservableProperty]
    private string _optimizationStatusColor = "#EF4444";

    [ObservableProperty]
    private string _optimizationBottlenecksText = "Calculando cuellos de botella...";

    // ── Global Multi-Agent State ──
    [ObservableProperty]
    private string _currentThemeName = "Studio Dark";

    [ObservableProperty]
    private string _multiAgentBusStatus = "Kernel Services: 4 Online - 0.500ms Locked | Game Detection Ready | Topology Sentinel OK | Rollback Ready";

    [ObservableProperty]
    private double _liveCpuPercent = 15;

    [ObservableProperty]
    private double _liveRamPercent = 40;

    [ObservableProperty]
    private string _liveCpuUsage = "CPU: --%";

    [ObservableProperty]
    private string _liveRamUsage = "RAM: -- / -- GB";

    [ObservableProperty]
    private string _detectedRam = "Unknown";

    [ObservableProperty]
    private string _cpuModel = "Unknown CPU";

    [ObservableProperty]
    private string _gpuModel = "Unknown GPU";

    [ObservableProperty]
    private string _chassisType = "PC de Escritorio / Desktop";

    [ObservableProperty]
    private string _formFactorBadge = "🖥️ PC DE ESCRITORIO";

    [ObservableProperty]
    private string _formFactorName = "PC de Escritorio / Desktop";

    [ObservableProperty]
    private int _displayRefreshRateHz = 60;

    [ObservableProperty]
    private string _storageDriveType = "NVMe SSD";

    [ObservableProperty]
    private string _operatingSystemName = "Windows 11 Pro 24H2 (Build 26100)";

    [ObservableProperty]
    private bool _isWindows11 = true;

    [ObservableProperty]
    private int _windowsBuildNumber = 26100;

    // ── UI Multilingual & Structure State ──
    [ObservableProperty]
    private string _operatingSystemTitle = "SISTEMA OPERATIVO";

    [ObservableProperty]
    private string _windowsEditionId = string.Empty;

    [ObservableProperty]
    private double _progressMaximum = 100;

    // ── Hardware Intelligence Sentinel State ──
    [ObservableProperty]
    private string _displayResolutionText = "1920x1080";

    [ObservableProperty]
    private int _maxSupportedRefreshRateHz = 60;

    [ObservableProperty]
    private string _displayGuardianStatus = "60Hz (Sincronizado)";

    [ObservableProperty]
    private string _systemRepairStatusText = "Listo para escanear integridad del sistema";

    [ObservableProperty]
    private string _networkRepairStatusText = "Listo para sanear red y sockets TCP/IP";

    [ObservableProperty]
    private string _xboxRepairStatusText = "Listo para reparar Xbox Live y Minecraft Bedrock";

    [ObservableProperty]
    private string _currentLanguage = "EN";

    [ObservableProperty]
    private string _languageSwitcherText = "IDIOMA: ES";

    [ObservableProperty]
    private string _appSubtitleText = "Suite de Baja Latencia y Optimizaciones de Kernel";

    [ObservableProperty]
    private string _kernelEngineStatusText = "SERVICIOS KERNEL EN VIVO: ONLINE";

    [ObservableProperty]
    private string _kernelServicesTitle = "SERVICIOS KERNEL EN VIVO";

    [ObservableProperty]
    private string _kernelServicesSubtitle = "4 ACTIVOS";

    [ObservableProperty]
    private string _searchPlaceholderText = "Buscar tweak, latencia, red, GPU... (Ctrl+F)";

    [ObservableProperty]
    private string _scanButtonText = "Escanear";

    [ObservableProperty]
    private string _restoreDefaultsButtonText = "RESTORE DEFAULTS";

    [ObservableProperty]
    private string _oneClickRollbackText = "🛡️ 1-CLICK ROLLBACK";

    [ObservableProperty]
    private string _exportStandaloneBackupButtonText = "📦 RESPALDO PORTÁTIL .REG";

    [ObservableProperty]
    private string _exportTechnicalReportButtonText = "📄 REPORTE HTML";

    [ObservableProperty]
    private string _atomicSnapshotText = "● ATOMIC SNAPSHOT PROTECTED";

    [ObservableProperty]
    private string _createRestorePointText = "CREAR PUNTO DE RESTAURACIÓN";

    [ObservableProperty]
    private string _commitButtonText = "COMMIT EXECUTION →";

    [ObservableProperty]
    private string _consoleLogsButtonText = "Registro de Consola ▾";

    [ObservableProperty]
    private string _appliedLabelText = "APPLIED ";

    [ObservableProperty]
    private string _readyMessageText = "Listo para aplicar cambios";

    [ObservableProperty]
    private string _healthScoreLabelText = "SALUD:";

    // ── Pre-Flight Checklist & Restart Dialog State ──
    [ObservableProperty]
    private string _preFlightTitleText = "⚡ REVISIÓN PRE-VUELO ANTES DE APLICAR";

    [ObservableProperty]
    private string _preFlightSubtitleText = "Verifica los cambios que se inyectarán en el sistema";

    [ObservableProperty]
    private string _preFlightSelectedTweaksLabel = "Optimizaciones Seleccionadas:";

    [ObservableProperty]
    private string _preFlightBackupProtectedLabel = "Respaldo Atómico .reg:";

    [ObservableProperty]
    private string _preFlightBackupProtectedDesc = "Se creará una copia de seguridad antes de cualquier modificación.";

    [ObservableProperty]
    private string _preFlightRestorePointLabel = "Punto de Restauración:";

    [ObservableProperty]
    private string _preFlightRestorePointDesc = "Punto de restauración de Windows (VSS) protegido.";

    [ObservableProperty]
    private string _preFlightHardwareAuditLabel = "Hardware Auditado:";

    [ObservableProperty]
    private string _preFlightCancelButtonText = "✕ CANCELAR";

    [ObservableProperty]
    private string _preFlightConfirmButtonText = "APLICAR AHORA →";

    [ObservableProperty]
    private string _restartDialogTitleText = "🚀 OPTIMIZACIÓN APLICADA CON ÉXITO";

    [ObservableProperty]
    private string _restartDialogMessageText = "Se han aplicado exitosamente las optimizaciones. Para que los cambios de kernel (Modo MSI, temporizadores BCD y enrutamiento de red) tomen efecto completo en Windows, se recomienda reiniciar el equipo.";

    [ObservableProperty]
    private string _restartDialogNowButtonText = "⚡ REINICIAR AHORA";

    [ObservableProperty]
    private string _restartDialogLaterButtonText = "REINICIAR MÁS TARDE";

    // ── Dashboard Metric Chips Labels ──
    [ObservableProperty]
    private string _watchdogChipTitle = "⚡ TEMPORIZADOR: ";

    [ObservableProperty]
    private string _watchdogChipValue = "0.500ms BLOQUEADO";

    [ObservableProperty]
    private string _governorChipTitle = "🎮 DETECCIÓN DE JUEGOS: ";

    [ObservableProperty]
    private string _governorChipValue = "ACTIVA";

    [ObservableProperty]
    private string _topologyChipTitle = "🧩 TOPOLOGÍA HARDWARE: ";

    [ObservableProperty]
    private string _topologyChipValue = "VERIFICADA";

    [ObservableProperty]
    private string _guardianChipTitle = "🛡️ RESPALDO ATÓMICO: ";

    [ObservableProperty]
    private string _guardianChipValue = "PROTEGIDO";

    [ObservableProperty]
    private string _kernelSyncText = "KERNEL SYNC: ";

    [ObservableProperty]
    private string _kernelSyncLockText = "0.5ms LOCK";

    [ObservableProperty]
    private string _cpuActivityTitle = "CPU ACTIVITY";

    [ObservableProperty]
    private string _memoryLoadTitle = "MEMORY LOAD";

    [ObservableProperty]
    private string _powerProfileTitle = "POWER PROFILE";

    [ObservableProperty]
    private string _powerProfileStatus = "ACTIVE";

    [ObservableProperty]
    private string _powerPlanDetails = "DPC Core Unparked • AC Profile";

    [ObservableProperty]
    private string _kernelResolutionTitle = "KERNEL RESOLUTION";

    [ObservableProperty]
    private string _timerResolutionText = "0.500 ms Locked Resolution";

    [ObservableProperty]
    private string _timerResolutionDetail = "NtSetTimerResolution: Constant";

    [ObservableProperty]
    private string _categoryViewsHeader = "CATEGORY VIEWS";

    [ObservableProperty]
    private string _sidebarTab0Text = "System & Privacy";

    [ObservableProperty]
    private string _sidebarTab1Text = "Hardware & DPC";

    [ObservableProperty]
    private string _sidebarTab2Text = "RAM Architecture";

    [ObservableProperty]
    private string _sidebarTab3Text = "Low Latency Gaming";

    [ObservableProperty]
    private string _sidebarTab4Text = "Power & Energy";

    [ObservableProperty]
    private string _sidebarTab5Text = "Drivers & Hardware ID";

    [ObservableProperty]
    private string _sidebarTab6Text = "Shell & Customization";

    [ObservableProperty]
    private string _sidebarTab7Text = "Apps de Windows";

    [ObservableProperty]
    private string _tab7CategoryModule = "MÓDULO / APLICACIONES NATIVAS Y BLOATWARE";

    [ObservableProperty]
    private string _tab7CategoryTitle = "Desinstalador de Bloatware de Windows";

    [ObservableProperty]
    private string _tab7CategoryDesc = "Detección dinámica en tiempo real y desinstalación profunda de paquetes AppX/MSIX preinstalados.";

    [ObservableProperty]
    private string _bloatwareScanButtonText = "Escanear Apps";

    [ObservableProperty]
    private string _bloatwareSelectSafeButtonText = "Seleccionar Seguras";

    [ObservableProperty]
    private string _bloatwareDeselectAllButtonText = "Deseleccionar";

    [ObservableProperty]
    private string _bloatwareUninstallButtonText = "Desinstalar Seleccionadas";

    [ObservableProperty]
    private string _bloatwareSearchPlaceholder = "Filtrar app, categoría o paquete...";

    [ObservableProperty]
    private string _bloatwareDetectedAppsLabel = "APPS DETECTADAS";

    [ObservableProperty]
    private string _bloatwareSelectedAppsLabel = "SELECCIONADAS";

    [ObservableProperty]
    private string _bloatwareSingleUninstallText = "🗑️ Desinstalar";

    [ObservableProperty]
    private string _bloatwareProtectedBadgeText = "🔒 Protegido";

    [ObservableProperty]
    private string _bloatwarePackagePrefix = "PAQUETE: ";

    [ObservableProperty]
    private string _subTabTelemetry = "Telemetry";

    [ObservableProperty]
    private string _subTabSystemServices = "System Services";

    [ObservableProperty]
    private string _subTabCleanup = "Cleanup";

    [ObservableProperty]
    private string _subTabShell = "Shell & Ergonomics";

    [ObservableProperty]
    private string _subTabAmdRyzen = "AMD Ryzen";

    [ObservableProperty]
    private string _subTabIntelCore = "Intel Core";

    [ObservableProperty]
    private string _subTabNvidiaGpu = "NVIDIA GPU";

    [ObservableProperty]
    private string _subTabGeneralCpu = "General CPU";

    [ObservableProperty]
    private string _sidebarGuardianTitle = "ROLLBACK READY";

    [ObservableProperty]
    private string _sidebarGuardianBadge = "Pre-Flight OK";

    [ObservableProperty]
    private string _sidebarGuardianHeading = "Auto-Snapshot .reg";

    [ObservableProperty]
    private string _sidebarGuardianDesc = "Atomic registry snapshot before each commit.";

    // ── Category Card Header Labels ──
    [ObservableProperty]
    private string _tab0CategoryModule = "MÓDULO / PRIVACIDAD Y TELEMETRÍA";

    [ObservableProperty]
    private string _tab0CategoryTitle = "Control del Sistema y Telemetría";

    [ObservableProperty]
    private string _tab0CategoryDesc = "Elimina analíticas en segundo plano, diagnósticos superfluos y telemetría.";

    [ObservableProperty]
    private string _tab1CategoryModule = "MÓDULO / HARDWARE Y LATENCIA DPC";

    [ObservableProperty]
    private string _tab1CategoryTitle = "Optimización de Hardware y Latencia DPC";

    [ObservableProperty]
    private string _tab1CategoryDesc = "Afinidad de núcleos CPU, enrutamiento de interrupciones MSI y políticas de hilos.";

    [ObservableProperty]
    private string _tab2CategoryModule = "MÓDULO / ARQUITECTURA DE RAM";

    [ObservableProperty]
    private string _tab2CategoryTitle = "Arquitectura de Memoria y Caché";

    [ObservableProperty]
    private string _tab2CategoryDesc = "Perfiles de LargeSystemCache adaptados a capacidad, PagedPool y fijación en RAM.";

    [ObservableProperty]
    private string _tab3CategoryModule = "MÓDULO / JUEGOS Y BAJA LATENCIA";

    [ObservableProperty]
    private string _tab3CategoryTitle = "Motor de Respuesta en Juegos y Baja Latencia";

    [ObservableProperty]
    private string _tab3CategoryDesc = "DirectDraw queue, MMCSS audio scheduling, Fullscreen Exclusive (FSE) y BCD timers.";

    [ObservableProperty]
    private string _tab4CategoryModule = "MÓDULO / PLANES DE ENERGÍA";

    [ObservableProperty]
    private string _tab4CategoryTitle = "Planes de Energía de Ultra Baja Latencia";

    [ObservableProperty]
    private string _tab4CategoryDesc = "Importación de planes VeldeLin Extreme y deshabilitación de estrangulamiento térmico.";

    [ObservableProperty]
    private string _tab5CategoryModule = "MÓDULO / CONTROLADORES Y BUS PLUG & PLAY";

    [ObservableProperty]
    private string _tab5CategoryTitle = "Controladores Oficiales por Hardware ID";

    [ObservableProperty]
    private string _tab5CategoryDesc = "Auditoría de identificadores PNP, detección de errores (Código 28) y descarga oficial WHQL.";

    [ObservableProperty]
    private string _tab6CategoryModule = "MODULE / WINDOWS SHELL & UX";

    [ObservableProperty]
    private string _tab6CategoryTitle = "Ergonomics, Shell & Taskbar Tuning";

    [ObservableProperty]
    private string _tab6CategoryDesc = "Persistent OS adjustments without background memory: classic menu, taskbar end task, visible extensions and zero menu lag.";

    [ObservableProperty]
    private string _scanDriversButtonText = "⚡ ESCANEAR CONTROLADORES";

    [ObservableProperty]
    private string _updateAllDriversButtonText = "📥 INSTALAR FALTANTES WHQL";

    [ObservableProperty]
    private string _totalDevicesLabelText = "DISPOSITIVOS DETECTADOS";

    [ObservableProperty]
    private string _missingDriversLabelText = "DRIVERS FALTANTES (CÓDIGO 28)";

    [ObservableProperty]
    private string _availableUpdatesLabelText = "ACTUALIZACIONES WHQL";

    [ObservableProperty]
    private string _disabledDriversLabelText = "DRIVERS DESACTIVADOS";

    [ObservableProperty]
    private string _driverSearchPlaceholderText = "Filtrar por dispositivo, proveedor o Hardware ID (VEN/DEV)...";

    [ObservableProperty]
    private string _catAllText = "Todos";

    [ObservableProperty]
    private string _catGpuText = "GPU / Gráficos";

    [ObservableProperty]
    private string _catNetworkText = "Red / WiFi";

    [ObservableProperty]
    private string _catAudioText = "Audio";

    [ObservableProperty]
    private string _catStorageText = "Almacenamiento";

    [ObservableProperty]
    private string _catSystemText = "Chipset / Sistema";

    [ObservableProperty]
    private string _catDisabledText = "⛔ Desactivados";

    [ObservableProperty]
    private string _catRecommendedDisableText = "⚡ Recomendados Desactivar";

    [ObservableProperty]
    private string _recommendedDisableLabelText = "RECOMENDADOS DESACTIVAR";

    [ObservableProperty]
    private string _driverRecommendationHeader = "💡 RECOMENDACIÓN:";

    [ObservableProperty]
    private string _smartTuneButtonText = "⚡ AUTO-OPTIMIZAR";

    /// <summary>
    /// The starting profile state is consistent across fields: Gaming type, IsGamingProfileActive
    /// true, and the Gaming name, icon, badge and colour strings. The constructor calls
    /// UpdateProfileUiState after InitializeProfiles and may replace these values.
    /// </summary>
    [ObservableProperty]
    private ProfileType _selectedProfileType = ProfileType.Gaming;

    [ObservableProperty]
    private string _activeProfileName = "Gaming Extremo & Latencia Mínima";

    [ObservableProperty]
    private string _activeProfileShortName = "Gaming Extremo";

    [ObservableProperty]
    private string _activeProfileIcon = "🚀";

    [ObservableProperty]
    private string _activeProfileBadge = "LATENCIA MÍNIMA COMPETITIVA";

    [ObservableProperty]
    private string _activeProfileDescription = "Activa todos los ajustes competitivos: temporizador de kernel a 0.500ms, purga ISLC, máxima prioridad MMCSS, inyección MSI Mode, desaparcamiento de núcleos, TCP_NODELAY y bypass Nagle.";

    [ObservableProperty]
    private string _activeProfileSafety = "Optimizado para eSports y shooters competitivos (CS2, Valorant, Apex, Warzone). Máximos FPS y menor retraso de entrada.";

    [ObservableProperty]
    private string _activeProfileColor = "#A855F7";

    /// <summary>
    /// A literal starting count, not computed here from the tweak collections below.
    /// </summary>
    [ObservableProperty]
    private int _activeProfileTweaksCount = 31;

    [ObservableProperty]
    private bool _isGamingProfileActive = true;

    public ObservableCollection<OptimizationProfile> AvailableProfiles { get; } = new();

    [ObservableProperty]
    private string _profileOfficeButtonText = "Oficina";

    [ObservableProperty]
    private string _profileBalancedButtonText = "Equilibrado";

    [ObservableProperty]
    private string _profileGamingButtonText = "Gaming Extremo";

    [ObservableProperty]
    private string _applyActiveProfileButtonText = "⚡ Aplicar Perfil";

    // ── Presets Popup Fields ──
    [ObservableProperty]
    private string _presetsPopupTitle = "PERFILES DE OPTIMIZACIÓN";

    [ObservableProperty]
    private string _presetsPopupSubtitle = "Selecciona el modo preconfigurado adaptado a tu flujo de trabajo";

    [ObservableProperty]
    private string _presetsHeaderBadge = "3 MODOS DISPONIBLES";

    [ObservableProperty]
    private string _presetsDetectedOsBadge = "CALIBRADO PARA WINDOWS";

    [ObservableProperty]
    private string _presetOfficeTitle = "Oficina & Productividad";

    [ObservableProperty]
    private string _presetOfficeBadge = "100% ESTABLE & SEGURO";

    [ObservableProperty]
    private string _presetOfficeDesc = "Impresión (Spooler), Bluetooth, audio y búsqueda 100% activos. Elimina telemetría sin overclock ni consumo de batería en laptops.";

    [ObservableProperty]
    private string _presetBalancedTitle = "Equilibrado / Diario";

    [ObservableProperty]
    private string _presetBalancedBadge = "USO DIARIO ÓPTIMO";

    [ObservableProperty]
    private string _presetBalancedDesc = "Elimina telemetría y acelera respuesta general para uso diario sin tocar mitigaciones CPU ni límites térmicos.";

    [ObservableProperty]
    private string _presetGamingTitle = "Gaming Extremo & Latencia Mínima";

    [ObservableProperty]
    private string _presetGamingBadge = "LATENCIA MÍNIMA";

    [ObservableProperty]
    private string _presetGamingDesc = "Temporizador 0.500ms, ISLC, MMCSS High, MSI Mode, núcleos sin aparcar, TCP_NODELAY y bypass Nagle.";

    [ObservableProperty]
    private string _presetLoadButtonText = "Cargar Perfil";

    /// <summary>
    /// Per-category counts start as literals. The constructor runs UpdateTotalCount after the
    /// tweaks are loaded, so these initializers are only what exists before that call.
    /// </summary>
    [ObservableProperty]
    private int _tab0TweaksCount = 5;

    [ObservableProperty]
    private int _tab1TweaksCount = 11;

    [ObservableProperty]
    private int _ramTweaksCount = 6;

    [ObservableProperty]
    private int _gamingTweaksCount = 8;

    [ObservableProperty]
    private int _energyTweaksCount = 2;

    [ObservableProperty]
    private int _shellTweaksCount = 16;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Eleven bound tweak collections, one per sub-tab or category. The constructor fills them
    /// through InitializeTweaks and then walks every item returned by GetAllTweaks to attach a
    /// PropertyChanged handler.
    /// </summary>
    public ObservableCollection<TweakItem> TelemetryTweaks { get; } = new();
    public ObservableCollection<TweakItem> SystemServicesTweaks { get; } = new();
    public ObservableCollection<TweakItem> CleanupTweaks { get; } = new();
    public ObservableCollection<TweakItem> ShellTweaks { get; } = new();
    public ObservableCollection<TweakItem> AmdCpuTweaks { get; } = new();
    public ObservableCollection<TweakItem> IntelCpuTweaks { get; } = new();
    public ObservableCollection<TweakItem> NvidiaGpuTweaks { get; } = new();
    public ObservableCollection<TweakItem> GeneralCpuTweaks { get; } = new();
    public ObservableCollection<TweakItem> RamTweaks { get; } = new();
    public ObservableCollection<TweakItem> GamingTweaks { get; } = new();
    public ObservableCollection<TweakItem> EnergyTweaks { get; } = new();

    /// <summary>
    /// A SemaphoreSlim with initial count 1 and maximum 1 acts as an async-capable mutex. Once one
    /// caller holds it, a second Wait or WaitAsync waits until Release. A Release without a
    /// matching wait would push the count past 1 and throw SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _applyBatchLock = new(1, 1);

    /// <summary>
    /// The first four parameters are required and are stored as given. Every later service or agent
    /// parameter defaults to null and is replaced by a newly built implementation, which lets tests
    /// inject fakes. Passing autoDetectHardware false still wires all events and starts the thermal
    /// and latency services, but skips hardware detection, the metrics timer and the governor
    /// start.
    /// </summary>
    public MainViewModel(
        IRegistryService registryService,
        IProcessRunner processRunner,
        IServiceManager serviceManager,
        ISystemUtilities systemUtilities,
        LatencyWatchdogAgent? watchdogAgent = null,
        ProcessGovernorAgent? governorAgent = null,
        HardwareTopologyAgent? topologyAgent = null,
        RollbackGuardianAgent? rollbackGuardian = null,
        ILatencyDiagnosticService? latencyDiagnosticService = null,
        bool autoDetectHardware = true,
        IDriverManagerService? driverManagerService = null,
        IThermalSentinelService? thermalSentinelService = null,
        IDisplayGuardianService? displayGuardianService = null,
        IDnsBenchmarkService? dnsBenchmarkService = null,
        ISecuritySentinel? securitySentinel = null,
        IAntiAnalysisSentinel? antiAnalysisSentinel = null,
        IApiIntegrityGuard? apiIntegrityGuard = null,
        IPayloadVault? payloadVault = null,
        IOptimizationEngine? optimizationEngine = null,
        IProfilePortabilityService? profilePortabilityService = null,
        IBloatwareManagerService? bloatwareManagerService = null)
    {
        // The required services are assigned without a null check. Later default constructions
        // read these fields, so the four assignments have to come first.
        _registryService = registryService;
        _processRunner = processRunner;
        _serviceManager = serviceManager;
        _systemUtilities = systemUtilities;
        // The null-coalescing pattern used from here on builds a default implementation only when
        // no instance was injected.
        _optimizationEngine = optimizationEngine ?? new OptimizationEngine();
        // AddLog is passed as a method group, so the service writes into this view model's log
        // through a callback rather than holding the view model.
        _profilePortabilityService = profilePortabilityService ?? new ProfilePortabilityService(AddLog);

        // The default bloatware service is built from _processRunner and _systemUtilities. Those
        // fields must already be assigned above, or it would receive nulls.
        _bloatwareManagerService = bloatwareManagerService ?? new BloatwareManagerService(_processRunner, _systemUtilities);

        // Mission-critical safety & security sentinels
        SecuritySentinel = securitySentinel ?? new SecuritySentinel();
        AntiAnalysisSentinel = antiAnalysisSentinel ?? new AntiAnalysisSentinel(AddLog);
        ApiIntegrityGuard = apiIntegrityGuard ?? new ApiIntegrityGuard();
        PayloadVault = payloadVault ?? new PayloadVault(null);

        // The sentinel is always constructed but only started when TestEnvironmentDetector does
        // not report a test environment. Under tests it exists but stays inactive.
        if (!Security.TestEnvironmentDetector.IsTestEnvironment)
        {
            AntiAnalysisSentinel.Start();
        }

        try
        {
            // The try/catch swallows any exception from the synchronization setup, so construction
            // always continues. If the call fails, OperationLogs is not synchronized, and later
            // changes to it from another thread would have to go through the UI dispatcher
            // instead.
            BindingOperations.EnableCollectionSynchronization(OperationLogs, _logsLock);
        }
        catch (Exception)
        {
            // Thread-safe log bindings unavailable in unit tests with null UI dispatcher
        }

        // High-frequency latency monitoring
        _latencyDiagnosticService = latencyDiagnosticService ?? new LatencyDiagnosticService();

        // The default driver service shares the same process runner as the other services. Its
        // second argument is passed as null.
        _driverManagerService = driverManagerService ?? new DriverManagerService(_processRunner, null);
        _thermalSentinelService = thermalSentinelService ?? new ThermalSentinelService(AddLog);
        _displayGuardianService = displayGuardianService ?? new DisplayGuardianService();
        _dnsBenchmarkService = dnsBenchmarkService ?? new DnsBenchmarkService(_processRunner);

        // A single delegate instance is subscribed to both ScanProgress and OperationLog. Keeping
        // it in a field is what allows a later -= on each event to detach exactly this handler,
        // since a fresh lambda would not match.
        _bloatwareLogHandler = msg => AddLog(msg);
        _bloatwareManagerService.ScanProgress += _bloatwareLogHandler;
        _bloatwareManagerService.OperationLog += _bloatwareLogHandler;

        _driverScanProgressHandler = msg => AddLog(msg);
        // Maps a download progress report onto four bound properties. IsDriverDownloading is true
        // only strictly between 0 and 100: 0 gives false, 45 gives true, and 100 gives false. A
        // speed of 12.345 shows as "12.3 MB/s", and any speed of 0 or less blanks the text. The
        // details line joins the device name and status with " — ".
        _driverDownloadProgressHandler = progress =>
        {
            // The assignments go through DispatchIfNecessary, the same wrapper used by the thermal
            // and jitter handlers, because the service raises this event from its own code path
            // rather than from a view binding.
            DispatchIfNecessary(() =>
            {
                IsDriverDownloading = progress.Percentage < 100 && progress.Percentage > 0;
                DriverDownloadPercentage = progress.Percentage;
                DriverDownloadSpeed = progress.SpeedMbPerSec > 0 ? $"{progress.SpeedMbPerSec:0.0} MB/s" : string.Empty;
                DriverDownloadDetails = progress.DeviceName + " — " + progress.StatusMessage;
            });
        };

        // Subscription happens before any scan or download can be started from this view model, so
        // the first progress messages are not missed.
        _driverManagerService.ScanProgress += _driverScanProgressHandler;
        _driverManagerService.DownloadProgressChanged += _driverDownloadProgressHandler;

        // The branches are checked in a fixed order. A negative temperature wins first and shows
        // N/A whatever the throttling flag says. Throttling comes next, then anything above 80.
        // For example, -1 gives the grey N/A badge, 85 with throttling gives red THROTTLING, 85
        // without it gives amber ELEVADA, and exactly 80 stays green ESTABLE because the test is
        // strict. The "0" format rounds, so 42.6 shows as 43.
        _thermalStatusHandler = (temp, throttling) =>
        {
            DispatchIfNecessary(() =>
            {
                CpuTemperatureCelsius = temp;
                IsThermalThrottling = throttling;
                if (temp < 0)
                {
                    ThermalStatusBadge = "🌡️ N/A | WMI No Disponible";
                    ThermalStatusColor = "#6B7280";
                }
                else if (throttling)
                {
                    ThermalStatusBadge = $"🔥 {temp:0}°C | THROTTLING";
                    ThermalStatusColor = "#EF4444";
                }
                else if (temp > 80)
                {
                    ThermalStatusBadge = $"⚠️ {temp:0}°C | ELEVADA";
                    ThermalStatusColor = "#F59E0B";
                }
                else
                {
                    ThermalStatusBadge = $"❄️ {temp:0}°C | ESTABLE";
                    ThermalStatusColor = "#10B981";
                }
            });
        };

        // The handler is attached before Start, so a status event raised as soon as the service
        // starts still reaches it.
        _thermalSentinelService.ThermalStatusChanged += _thermalStatusHandler;
        _thermalSentinelService.Start();

        // Initialize proactive multi-agent systems
        WatchdogAgent = watchdogAgent ?? new LatencyWatchdogAgent(_systemUtilities, AddLog);
        // Copies the current language string once, at construction time; the default is "EN". A
        // later change to CurrentLanguage does not reach the agent through this line.
        WatchdogAgent.CurrentLanguage = CurrentLanguage;

        // Unlike the one-time copy above, this handler reads CurrentLanguage each time an event
        // arrives. The status text therefore follows the language in effect at that moment.
        _jitterUpdatedHandler = (jitter, status) =>
        {
            DispatchIfNecessary(() =>
            {
                KernelJitterMicroseconds = jitter;
                KernelJitterStatus = LatencyWatchdogAgent.FormatJitterStatus(jitter, CurrentLanguage);
            });
        };

        WatchdogAgent.JitterUpdated += _jitterUpdatedHandler;
        // Zero or a negative agent reading falls back to 12, which matches the field's starting
        // value. For example, a reading of 0 shows 12 µs, while a reading of 7 shows 7 µs. The
        // status text is then rebuilt from whichever value was kept.
        KernelJitterMicroseconds = WatchdogAgent.KernelJitterMicroseconds > 0 ? WatchdogAgent.KernelJitterMicroseconds : 12;
        KernelJitterStatus = LatencyWatchdogAgent.FormatJitterStatus(KernelJitterMicroseconds, CurrentLanguage);
        // Creation order matters. The topology agent and the watchdog agent must exist before the
        // default governor is built, because it takes both as constructor arguments.
        TopologyAgent = topologyAgent ?? new HardwareTopologyAgent(AddLog);
        GovernorAgent = governorAgent ?? new ProcessGovernorAgent(_systemUtilities, TopologyAgent, WatchdogAgent, AddLog);
        // The default rollback agent is built on the same registry service passed into this
        // constructor. Its second argument is null.
        RollbackGuardian = rollbackGuardian ?? new RollbackGuardianAgent(_registryService, null, AddLog);

        // The sample handler is attached before Start, so no early sample is raised without a
        // listener.
        _latencyDiagnosticService.SampleUpdated += OnLatencySampleUpdated;
        _latencyDiagnosticService.Start();

        // These three calls replace the hard-coded operating system defaults declared above with
        // values reported by the injected system utilities.
        OperatingSystemName = _systemUtilities.GetOperatingSystemName();
        WindowsBuildNumber = _systemUtilities.GetWindowsBuildNumber();
        IsWindows11 = _systemUtilities.IsWindows11();

        // InitializeTweaks has to run before this loop, because the loop attaches
        // OnTweakPropertyChanged only to the tweaks present at this point. A tweak added to a
        // collection later is not subscribed by this code.
        InitializeTweaks();
        foreach (var tweak in GetAllTweaks())
        {
            tweak.PropertyChanged += OnTweakPropertyChanged;
        }

        // Profiles, totals, hardware compatibility and profile UI state are brought up in this
        // order, after the tweaks exist, because each step works on state set up by the ones
        // before it.
        InitializeProfiles();
        UpdateTotalCount();
        EvaluateHardwareCompatibility();
        UpdateProfileUiState();

        // Start asynchronous hardware detection
        DetectedRam = "Detectando hardware...";
        // Placeholder text shown while detection is pending. If the auto-detect branch below is
        // skipped, these placeholders and the power plan text stay as set here.
        CpuModel = "Detectando hardware...";
        GpuModel = "Detectando hardware...";
        ActivePowerPlan = "Balanced (Default)";

        // Both conditions must hold. Passing autoDetectHardware false, or running where
        // TestEnvironmentDetector reports a test, leaves all three background activities below
        // unstarted.
        if (autoDetectHardware && !Security.TestEnvironmentDetector.IsTestEnvironment)
        {
            // Called without await, so the constructor returns while detection may still be
            // running. Results arrive through later property assignments rather than before the
            // view model is handed out.
            DetectHardwareAsync();
            StartLiveMetricsTimer();
            // The governor agent is started only on this path, even though it is always
            // constructed above.
            GovernorAgent.Start();

        }
    }

}
