/*
 * Assigns each detected hardware device a gaming-oriented recommendation (keep disabled, disable,
 * keep enabled or optional), together with a badge, a badge color and reason text in Spanish and
 * English. EvaluateRecommendations reads the optional context once and turns it into three machine
 * flags. For each device it then runs EvaluateDevice and afterwards calls the device's
 * ApplyLanguage. EvaluateDevice tests a fixed sequence of tiers through the static Is... helpers,
 * and the first tier that matches writes the result and returns, so tier order decides every
 * device that fits several tiers. Nearly all matching is a case-insensitive substring test on
 * hardware id, instance id, service name, display name or category.
 */
using System;
using System.Collections.Generic;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services
{
    /// <summary>
    /// Stateless apart from constants: every helper is static and all results are written straight
    /// onto the DriverDeviceItem objects passed in, so the same engine can evaluate any number of
    /// device lists.
    /// </summary>
    public class DriverRecommendationEngine : IDriverRecommendationEngine
    {
        /// <summary>
        /// Badge colors written to RecommendationBadgeColor. The optimized color marks both "keep
        /// disabled" and "keep enabled" results, the disable color marks "recommend disable", and
        /// the optional color marks the optional peripheral tier.
        /// </summary>
        private const string COLOR_OPTIMIZED = "#10B981";
        private const string COLOR_DISABLE = "#F59E0B";
        private const string COLOR_CRITICAL = "#10B981";
        private const string COLOR_OPTIONAL = "#3B82F6";

        /// <summary>
        /// Mutates the given devices in place and returns nothing. A null context is allowed and
        /// yields the most conservative flags: not low-end CPU, not low RAM, desktop, Spanish.
        /// </summary>
        public void EvaluateRecommendations(IEnumerable<DriverDeviceItem> devices, DriverEvaluationContext context)
        {
            // A null list is a silent no-op. An empty list just skips the loop.
            if (devices == null) return;

            // A null context or null CpuModel gives false here, because IsLowCoreOrPowerCpu
            // returns false for null or whitespace before reaching its core-count fallback.
            bool isLowEndCpu = IsLowCoreOrPowerCpu(context?.CpuModel);
            // RamGb of zero or below is treated as unknown rather than low. For example, 7.9 gives
            // true, while 8.0 and 0 both give false.
            bool isLowRam = context != null && context.RamGb > 0 && context.RamGb < 8.0;
            // A missing context means desktop, so sensor and battery devices then receive the
            // desktop "disable" advice.
            bool isLaptop = context?.IsLaptop ?? false;
            // Falls back to "ES" when either the context or its CurrentLanguage is null.
            string lang = context?.CurrentLanguage ?? "ES";

            foreach (var dev in devices)
            {
                // The flags are computed once outside the loop, so every device in one call is
                // judged against the same machine profile.
                EvaluateDevice(dev, isLowEndCpu, isLowRam, isLaptop);
                // Called for every device, including devices that no tier matched and whose
                // recommendation fields were therefore left as they were.
                dev.ApplyLanguage(lang);
            }
        }

        /// <summary>
        /// Runs the tiers top to bottom and stops at the first match. A device matching no tier
        /// gets no writes at all.
        /// </summary>
        private static void EvaluateDevice(DriverDeviceItem dev, bool isLowEndCpu, bool isLowRam, bool isLaptop)
        {
            // Coalescing to empty lets the direct string.Contains calls in tiers 2 to 3.3 run
            // without null checks. ContainsIgnoreCase then treats the empty strings as no match.
            string hwId = dev.HardwareId ?? string.Empty;
            string instId = dev.DeviceInstanceId ?? string.Empty;
            string svc = dev.ServiceName ?? string.Empty;
            string name = dev.DeviceName ?? string.Empty;
            string cat = dev.DeviceCategory ?? string.Empty;

            // 1. TIER 1: VIRTUALIZATION / HYPERVISOR (Disable)
            if (IsHypervisorOrVirtualizationDevice(hwId, instId, svc, name))
            {
                // The split on IsDisabled only changes wording and badge: both branches steer
                // toward the device being off, so "keep disabled" is the optimized state and an
                // enabled device gets the disable advice.
                if (dev.IsDisabled)
                {
                    dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                    dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                    dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    string es = "Recomendado mantener desactivado. Mantiene el hipervisor y servicios de virtualización inactivos para latencia DPC ultrabaja en gaming.";
                    string en = "Recommended to keep disabled. Keeps hypervisor and virtualization services inactive for ultra-low DPC latency in gaming.";
                    // The CPU alert is appended to both languages together so the two reasons stay
                    // parallel. It applies to every hypervisor-tier device, not only the
                    // VBS-related ones.
                    if (isLowEndCpu) { es += " [Alerta Hardware: En procesadores de gama de entrada o <=4 núcleos, VBS/Hipervisor degrada entre un 15% y 30% los 1% Low FPS. Mantenerlo inactivo es crucial.]"; en += " [Hardware Alert: On entry-level or <=4 core CPUs, VBS/Hypervisor causes a 15% to 30% penalty on 1% Low FPS. Keeping it inactive is crucial.]"; }
                    // The memory alert needs low RAM plus a narrower match. SPACEPORT is checked
                    // in the hardware or instance id, but VDRVROOT and VMBUS only in the hardware
                    // id. A low-RAM machine's RDPBUS or ROOT\NET virtual adapter therefore gets no
                    // memory note.
                    if (isLowRam && (hwId.Contains("SPACEPORT", StringComparison.OrdinalIgnoreCase) || instId.Contains("SPACEPORT", StringComparison.OrdinalIgnoreCase) ||
                                     hwId.Contains("VDRVROOT", StringComparison.OrdinalIgnoreCase) || hwId.Contains("VMBUS", StringComparison.OrdinalIgnoreCase)))
                    { es += " [Alerta Memoria: Sistema con menos de 8GB RAM. Desactivado libera memoria Non-Paged Pool esencial para juegos.]"; en += " [Memory Alert: System with less than 8GB RAM. Keeping disabled frees essential Non-Paged Pool memory for gaming.]"; }
                    // The reasons are assigned only after both optional alerts have been appended,
                    // so the stored text carries zero, one or both bracketed notes.
                    dev.SpanishRecommendationReason = es;
                    dev.EnglishRecommendationReason = en;
                }
                else
                {
                    // Same alerts as the disabled branch, with the wording shifted from "keep
                    // disabled" to "disable".
                    dev.Recommendation = DriverRecommendation.RecommendedDisable;
                    dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                    dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                    dev.RecommendationBadgeColor = COLOR_DISABLE;
                    string es = "Recomendado desactivar. Desactiva el hipervisor y servicios de virtualización para reducir la latencia DPC en gaming.";
                    string en = "Recommended to disable. Disables hypervisor and virtualization services to reduce DPC latency in gaming.";
                    if (isLowEndCpu) { es += " [Alerta Hardware: En procesadores de gama de entrada o <=4 núcleos, VBS/Hipervisor degrada entre un 15% y 30% los 1% Low FPS. Mantenerlo inactivo es crucial.]"; en += " [Hardware Alert: On entry-level or <=4 core CPUs, VBS/Hypervisor causes a 15% to 30% penalty on 1% Low FPS. Keeping it inactive is crucial.]"; }
                    if (isLowRam && (hwId.Contains("SPACEPORT", StringComparison.OrdinalIgnoreCase) || instId.Contains("SPACEPORT", StringComparison.OrdinalIgnoreCase) ||
                                     hwId.Contains("VDRVROOT", StringComparison.OrdinalIgnoreCase) || hwId.Contains("VMBUS", StringComparison.OrdinalIgnoreCase)))
                    { es += " [Alerta Memoria: Sistema con menos de 8GB RAM. Desactivar libera memoria Non-Paged Pool esencial para juegos.]"; en += " [Memory Alert: System with less than 8GB RAM. Disabling frees essential Non-Paged Pool memory for gaming.]"; }
                    dev.SpanishRecommendationReason = es;
                    dev.EnglishRecommendationReason = en;
                }
                // Returning here keeps virtual devices out of later tiers. For example, a ROOT\NET
                // adapter named "Hyper-V Virtual Ethernet" never reaches the physical network
                // test, and a Storage Spaces device never reaches the storage tier.
                return;
            }

            // 2. TIER 2: HPET TIMER (Disable to force use of native CPU TSC clock)
            if (hwId.Contains("PNP0103", StringComparison.OrdinalIgnoreCase) ||
                instId.Contains("PNP0103", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("High Precision Event Timer", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("HPET", StringComparison.OrdinalIgnoreCase))
            {
                // Matches on the identifier in either id, or on the name. Any name merely
                // containing "HPET" also lands here.
                if (dev.IsDisabled)
                {
                    dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                    dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                    dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    dev.SpanishRecommendationReason = "Recomendado mantener desactivado. El temporizador HPET permanece inactivo; el kernel utiliza el reloj nativo TSC de la CPU para evitar micro-stuttering.";
                    dev.EnglishRecommendationReason = "Recommended to keep disabled. HPET timer remains inactive; the kernel uses native CPU TSC clock to prevent micro-stuttering.";
                }
                else
                {
                    dev.Recommendation = DriverRecommendation.RecommendedDisable;
                    dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                    dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                    dev.RecommendationBadgeColor = COLOR_DISABLE;
                    dev.SpanishRecommendationReason = "Recomendado desactivar. El temporizador HPET genera micro-stuttering e interrupciones innecesarias frente al reloj nativo TSC de la CPU.";
                    dev.EnglishRecommendationReason = "Recommended to disable. HPET timer causes micro-stuttering and unnecessary interrupts compared to the native CPU TSC clock.";
                }
                // HPET devices stop here, so no later tier can mark them keep-enabled.
                return;
            }

            // 3. TIER 3: KERNEL DEBUGGER NETWORK ADAPTER (Disable)
            if (hwId.Contains("ROOT\\KDNIC", StringComparison.OrdinalIgnoreCase) ||
                instId.Contains("ROOT\\KDNIC", StringComparison.OrdinalIgnoreCase) ||
                svc.Contains("kdnic", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Kernel Debugger", StringComparison.OrdinalIgnoreCase))
            {
                // Besides the identifier and the name, the service name containing "kdnic" is
                // enough to match. IsPhysicalNetworkDevice also rejects KDNIC ids, so such an
                // adapter is never classed as physical.
                if (dev.IsDisabled)
                {
                    dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                    dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                    dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    dev.SpanishRecommendationReason = "Recomendado mantener desactivado. Adaptador de depuración de kernel inactivo para latencia DPC ultrabaja en gaming.";
                    dev.EnglishRecommendationReason = "Recommended to keep disabled. Kernel debugger adapter inactive for ultra-low DPC latency in gaming.";
                }
                else
                {
                    dev.Recommendation = DriverRecommendation.RecommendedDisable;
                    dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                    dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                    dev.RecommendationBadgeColor = COLOR_DISABLE;
                    dev.SpanishRecommendationReason = "Recomendado desactivar. El adaptador de depuración de kernel de red no es necesario en entornos de producción/gaming y consume ciclos DPC.";
                    dev.EnglishRecommendationReason = "Recommended to disable. Kernel debugger network adapter is unnecessary in production/gaming environments and consumes DPC cycles.";
                }
                return;
            }

            // 3.2 TIER 3.2: WAN MINIPORTS & MSRRAS (Disable - unnecessary network overhead for gaming)
            if (hwId.Contains("SWD\\MSRRAS", StringComparison.OrdinalIgnoreCase) ||
                instId.Contains("SWD\\MSRRAS", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("WAN Miniport", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Miniporte WAN", StringComparison.OrdinalIgnoreCase))
            {
                // Names are checked in both English and Spanish ("Miniporte WAN") because the
                // display name follows the system language.
                if (dev.IsDisabled)
                {
                    dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                    dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                    dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    dev.SpanishRecommendationReason = "Recomendado mantener desactivado. Miniportes WAN/MSRRAS inactivos para evitar sondeo innecesario de red.";
                    dev.EnglishRecommendationReason = "Recommended to keep disabled. Inactive WAN/MSRRAS miniports to prevent unnecessary network polling.";
                }
                else
                {
                    dev.Recommendation = DriverRecommendation.RecommendedDisable;
                    dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                    dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                    dev.RecommendationBadgeColor = COLOR_DISABLE;
                    dev.SpanishRecommendationReason = "Recomendado desactivar. Los miniportes WAN/MSRRAS no se utilizan para juego directo y generan sondeo innecesario de red.";
                    dev.EnglishRecommendationReason = "Recommended to disable. WAN/MSRRAS miniports are not used for direct gaming and generate unnecessary network polling.";
                }
                return;
            }

            // 3.3 TIER 3.3: DEVICE ASSOCIATION ROOT (MSDAS) (Disable - unnecessary background platform discovery)
            if (hwId.Contains("SWD\\MSDAS", StringComparison.OrdinalIgnoreCase) ||
                instId.Contains("SWD\\MSDAS", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Device Association Root", StringComparison.OrdinalIgnoreCase))
            {
                // Matched by the SWD\MSDAS id in either field, or by the English name only.
                if (dev.IsDisabled)
                {
                    dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                    dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                    dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    dev.SpanishRecommendationReason = "Recomendado mantener desactivado. Raíz de asociación de dispositivos MSDAS inactiva.";
                    dev.EnglishRecommendationReason = "Recommended to keep disabled. MSDAS device association root inactive.";
                }
                else
                {
                    dev.Recommendation = DriverRecommendation.RecommendedDisable;
                    dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                    dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                    dev.RecommendationBadgeColor = COLOR_DISABLE;
                    dev.SpanishRecommendationReason = "Recomendado desactivar. Servicio raíz de asociación de dispositivos superfluo en sesiones de juego competitivo.";
                    dev.EnglishRecommendationReason = "Recommended to disable. Device association root is superfluous in competitive gaming sessions.";
                }
                return;
            }

            // 3.4 TIER 3.4: SENSOR DEVICES (Laptop vs Desktop context-sensitive)
            if (IsSensorDevice(hwId, instId, name, cat))
            {
                // On a desktop, or with no context at all, sensors follow the same keep-disabled /
                // disable split as the earlier tiers.
                if (!isLaptop) // Desktop PC - Disable polling overhead
                {
                    if (dev.IsDisabled)
                    {
                        dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                        dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                        dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                        dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                        dev.SpanishRecommendationReason = "Recomendado mantener desactivado. Sensores inactivos en equipo de escritorio (Desktop); sondeo innecesario eliminado.";
                        dev.EnglishRecommendationReason = "Recommended to keep disabled. Sensors inactive on desktop PC; unnecessary polling eliminated.";
                    }
                    else
                    {
                        dev.Recommendation = DriverRecommendation.RecommendedDisable;
                        dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                        dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                        dev.RecommendationBadgeColor = COLOR_DISABLE;
                        dev.SpanishRecommendationReason = "Recomendado desactivar. Los sensores de orientación y luminosidad en equipos de escritorio causan overhead innecesario de sondeo.";
                        dev.EnglishRecommendationReason = "Recommended to disable. Orientation and light sensors on desktop PCs cause unnecessary polling overhead.";
                    }
                }
                else
                {
                    // On a laptop the advice is keep enabled whether or not the device is
                    // currently disabled. No branch on IsDisabled exists here.
                    dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                    dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                    dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    dev.SpanishRecommendationReason = "Dispositivo de sensores requerido en ordenadores portátiles (Laptop) para orientación y gestión térmica de pantalla.";
                    dev.EnglishRecommendationReason = "Sensor device required on laptops for screen orientation and thermal management.";
                }
                // Sensor matching sits before the GPU and network tiers, so any device whose name
                // or category contains "Sensor" is decided here first.
                return;
            }

            // 3.5 TIER 3.5: BATTERY SUBSYSTEM (Laptop vs Desktop context-sensitive)
            if (IsBatteryDevice(hwId, instId, name))
            {
                // Mirrors the sensor tier: only the desktop path distinguishes already-disabled
                // devices.
                if (!isLaptop) // Desktop PC - Disable polling overhead
                {
                    if (dev.IsDisabled)
                    {
                        dev.Recommendation = DriverRecommendation.RecommendedKeepDisabled;
                        dev.SpanishRecommendationBadge = "✓ OPTIMIZADO";
                        dev.EnglishRecommendationBadge = "✓ OPTIMIZED";
                        dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                        dev.SpanishRecommendationReason = "Recomendado mantener desactivado. Subsistema de batería inactivo en equipo de escritorio (Desktop).";
                        dev.EnglishRecommendationReason = "Recommended to keep disabled. Battery subsystem inactive on desktop PC.";
                    }
                    else
                    {
                        dev.Recommendation = DriverRecommendation.RecommendedDisable;
                        dev.SpanishRecommendationBadge = "⚡ RECOMENDADO DESACTIVAR";
                        dev.EnglishRecommendationBadge = "⚡ RECOMMEND DISABLE";
                        dev.RecommendationBadgeColor = COLOR_DISABLE;
                        dev.SpanishRecommendationReason = "Recomendado desactivar. Dispositivo de batería en un equipo de escritorio (Desktop); sondeo innecesario de energía.";
                        dev.EnglishRecommendationReason = "Recommended to disable. Battery device on a desktop PC; unnecessary power polling.";
                    }
                }
                else
                {
                    // Laptop batteries always get keep enabled, regardless of current state.
                    dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                    dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                    dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                    dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                    dev.SpanishRecommendationReason = "Batería esencial en ordenadores portátiles (Laptop) para la gestión del estado de carga y apagado seguro.";
                    dev.EnglishRecommendationReason = "Essential battery subsystem on laptops for charge monitoring and safe power management.";
                }
                return;
            }

            // 4. TIER 4: CRITICAL GRAPHICS (GPU’s) - Keep enabled & Update
            if (IsGpuDevice(hwId, cat, name, dev))
            {
                // From this tier on, IsDisabled is no longer consulted, so a disabled GPU still
                // receives the keep-enabled advice and badge.
                dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                dev.SpanishRecommendationReason = "Crítico para rendimiento gráfico y renderizado en tiempo real. Mantener activo con el controlador WHQL más reciente.";
                dev.EnglishRecommendationReason = "Critical for graphics performance and real-time rendering. Keep enabled with the latest WHQL driver.";
                return;
            }

            // 5. TIER 4: CRITICAL STORAGE & AUDIO - Keep enabled & Update
            if (IsStorageDevice(hwId, svc, cat, name))
            {
                // Storage is tested before audio, so a device matching both helpers gets the
                // storage text.
                dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                dev.SpanishRecommendationReason = "Crítico para el subsistema de almacenamiento y paginación del sistema operativo. Mantener activo.";
                dev.EnglishRecommendationReason = "Critical for the operating system storage subsystem and paging. Keep enabled.";
                return;
            }

            // Reached only by devices that failed every earlier tier, including storage.
            if (IsAudioDevice(hwId, svc, cat, name))
            {
                dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                dev.SpanishRecommendationReason = "Crítico para la salida de audio directa de baja latencia. Mantener activo.";
                dev.EnglishRecommendationReason = "Critical for direct low-latency audio output. Keep enabled.";
                return;
            }

            // 6. TIER 4.5: USB XHCI HOST CONTROLLER (Keep enabled - critical for peripheral polling rates)
            if (IsUsbXhciDevice(hwId, svc, cat, name))
            {
                // Runs after the physical network tier would be too late for USB controllers named
                // with network words, so placing it first decides those as USB.
                dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                dev.SpanishRecommendationReason = "Controlador USB Host crítico para periféricos de entrada (ratón, teclado) de alta tasa de sondeo (1000Hz+). Mantener activo.";
                dev.EnglishRecommendationReason = "Critical USB Host controller for high polling rate input peripherals (mouse, keyboard). Keep enabled.";
                return;
            }

            // 7. TIER 5: PHYSICAL NETWORK - Keep enabled
            if (IsPhysicalNetworkDevice(hwId, cat, name, svc))
            {
                // IsPhysicalNetworkDevice does its own exclusion of virtual and miniport names,
                // which backs up the earlier tiers that already returned for most of those
                // devices.
                dev.Recommendation = DriverRecommendation.RecommendedKeepEnabled;
                dev.SpanishRecommendationBadge = "✓ MANTENER ACTIVO";
                dev.EnglishRecommendationBadge = "✓ KEEP ENABLED";
                dev.RecommendationBadgeColor = COLOR_OPTIMIZED;
                dev.SpanishRecommendationReason = "Adaptador de red física esencial para la conectividad y juego en línea de baja latencia. Mantener activo.";
                dev.EnglishRecommendationReason = "Physical network adapter essential for connectivity and low-latency online gaming. Keep enabled.";
                return;
            }

            // 8. TIER 6: OPTIONAL PERIPHERALS (Bluetooth, Camera, Printer)
            if (IsBluetoothDevice(hwId, cat, name))
            {
                // Optional results use a separate badge color and always say the device may be
                // disabled at the user's discretion, without checking IsDisabled.
                dev.Recommendation = DriverRecommendation.Optional;
                dev.SpanishRecommendationBadge = "⚖️ OPCIONAL";
                dev.EnglishRecommendationBadge = "⚖️ OPTIONAL";
                dev.RecommendationBadgeColor = COLOR_OPTIONAL;
                dev.SpanishRecommendationReason = "Opcional. Si no utilizas mandos o auriculares inalámbricos Bluetooth, puede desactivarse para reducir interrupciones de radio.";
                dev.EnglishRecommendationReason = "Optional. If not using wireless Bluetooth controllers or headsets, can be disabled to reduce radio interrupts.";
                return;
            }

            // Bluetooth is tested first, so a device whose name has both "Bluetooth" and "Camera"
            // gets the Bluetooth text.
            if (IsCameraDevice(hwId, cat, name))
            {
                dev.Recommendation = DriverRecommendation.Optional;
                dev.SpanishRecommendationBadge = "⚖️ OPCIONAL";
                dev.EnglishRecommendationBadge = "⚖️ OPTIONAL";
                dev.RecommendationBadgeColor = COLOR_OPTIONAL;
                dev.SpanishRecommendationReason = "Opcional. Dispositivo de captura de vídeo/cámara web. Desactivable si no se realizan videollamadas o streaming.";
                dev.EnglishRecommendationReason = "Optional. Video capture/webcam device. Can be disabled if not making video calls or streaming.";
                return;
            }

            // If this last test fails too, the method falls through without writing, and the
            // device keeps whatever recommendation fields it already had.
            if (IsPrinterDevice(hwId, instId, cat, name))
            {
                dev.Recommendation = DriverRecommendation.Optional;
                dev.SpanishRecommendationBadge = "⚖️ OPCIONAL";
                dev.EnglishRecommendationBadge = "⚖️ OPTIONAL";
                dev.RecommendationBadgeColor = COLOR_OPTIONAL;
                dev.SpanishRecommendationReason = "Opcional. Soporte de cola de impresión. Desactivable en equipos exclusivos para gaming sin impresoras locales.";
                dev.EnglishRecommendationReason = "Optional. Print spooler support. Can be disabled on gaming-exclusive rigs without local printers.";
                return;
            }
        }

        // --- Detection Keywords & Hardware Helpers ---

        private static bool ContainsIgnoreCase(string source, string target)
        {
            // Returns false for a null or empty source even when the target is empty, unlike
            // string.Contains, which returns true for an empty target. The comparison is ordinal
            // with case ignored.
            return !string.IsNullOrEmpty(source) && source.Contains(target, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true on the first matching group. Each group is a set of alternatives, so one
        /// hit in any field is enough.
        /// </summary>
        private static bool IsHypervisorOrVirtualizationDevice(string hwId, string instId, string svc, string name)
        {
            // Both the English and the Spanish spelling of the name are accepted, since device
            // names are localized.
            if (ContainsIgnoreCase(hwId, "ROOT\\HVSERVICE") || ContainsIgnoreCase(instId, "ROOT\\HVSERVICE") ||
                ContainsIgnoreCase(name, "Hypervisor") || ContainsIgnoreCase(name, "Hipervisor"))
                return true;

            // A substring test, so any id containing ROOT\VID as a prefix of a longer segment also
            // matches.
            if (ContainsIgnoreCase(hwId, "ROOT\\VID") || ContainsIgnoreCase(instId, "ROOT\\VID"))
                return true;

            if (ContainsIgnoreCase(hwId, "ROOT\\VMBUS") || ContainsIgnoreCase(instId, "ROOT\\VMBUS") || ContainsIgnoreCase(svc, "vmbus"))
                return true;

            // Storage Spaces is grouped with virtualization here, so it is decided in tier 1 and
            // never reaches IsStorageDevice.
            if (ContainsIgnoreCase(hwId, "ROOT\\SPACEPORT") || ContainsIgnoreCase(instId, "ROOT\\SPACEPORT") ||
                ContainsIgnoreCase(svc, "spaceport") || ContainsIgnoreCase(name, "Espacios de almacenamiento") || ContainsIgnoreCase(name, "Storage Spaces"))
                return true;

            if (ContainsIgnoreCase(hwId, "ROOT\\VDRVROOT") || ContainsIgnoreCase(instId, "ROOT\\VDRVROOT") ||
                ContainsIgnoreCase(name, "Virtual Drive Root"))
                return true;

            if (ContainsIgnoreCase(hwId, "ROOT\\RDPBUS") || ContainsIgnoreCase(instId, "ROOT\\RDPBUS") ||
                ContainsIgnoreCase(name, "Remote Desktop Device Redirector"))
                return true;

            // ROOT\NET alone is not enough, because other root-enumerated network devices share
            // it. The name must also show a virtual or tunnel adapter.
            if (ContainsIgnoreCase(hwId, "ROOT\\NET") || ContainsIgnoreCase(instId, "ROOT\\NET"))
            {
                // "Virtual" is broad: any ROOT\NET device whose name contains it qualifies, which
                // already covers names such as "Hyper-V Virtual Ethernet".
                if (ContainsIgnoreCase(name, "Hyper-V") || ContainsIgnoreCase(name, "Virtual") ||
                    ContainsIgnoreCase(name, "TAP-") || ContainsIgnoreCase(name, "VMware") || ContainsIgnoreCase(name, "VirtualBox"))
                    return true;
            }

            // Anything else falls through to the HPET and later tiers.
            return false;
        }

        /// <summary>
        /// The category or name test comes first and is the broadest: any name containing "Sensor",
        /// in any case, is enough.
        /// </summary>
        private static bool IsSensorDevice(string hwId, string instId, string name, string cat)
        {
            if (ContainsIgnoreCase(cat, "Sensor") || ContainsIgnoreCase(name, "Sensor"))
                return true;

            // Identifier match in either the hardware id or the instance id.
            if (ContainsIgnoreCase(hwId, "ACPI\\MSFT0001") || ContainsIgnoreCase(instId, "ACPI\\MSFT0001"))
                return true;

            // Only the hardware id is checked for these two patterns. The "SENSOR" test also
            // overlaps the name test above when ids repeat the word.
            if (ContainsIgnoreCase(hwId, "HID_DEVICE_UP:0020") || ContainsIgnoreCase(hwId, "SENSOR"))
                return true;

            return false;
        }

        /// <summary>
        /// Matches battery devices by identifier in either id field, or by English or Spanish
        /// display names.
        /// </summary>
        private static bool IsBatteryDevice(string hwId, string instId, string name)
        {
            if (ContainsIgnoreCase(hwId, "ACPI\\PNP0C0A") || ContainsIgnoreCase(instId, "ACPI\\PNP0C0A"))
                return true;

            // "COMPBATT" is looked for only in the hardware id, while the names cover both
            // languages.
            if (ContainsIgnoreCase(hwId, "COMPBATT") || ContainsIgnoreCase(name, "Composite Battery") || ContainsIgnoreCase(name, "Batería compuesta"))
                return true;

            // Name-only fallback for control method batteries whose ids did not match above.
            if (ContainsIgnoreCase(name, "Control Method Battery") || ContainsIgnoreCase(name, "Batería con método de control"))
                return true;

            return false;
        }

        /// <summary>
        /// The device's own IsGpuDevice flag is checked first, so a flag set elsewhere classifies
        /// it as a GPU even with no matching id or name.
        /// </summary>
        private static bool IsGpuDevice(string hwId, string cat, string name, DriverDeviceItem dev)
        {
            if (dev.IsGpuDevice || ContainsIgnoreCase(cat, "GPU") || ContainsIgnoreCase(cat, "Display"))
                return true;

            // These two vendor ids alone are enough, with no name check.
            if (ContainsIgnoreCase(hwId, "PCI\\VEN_10DE") || ContainsIgnoreCase(hwId, "PCI\\VEN_1002"))
                return true;

            // This vendor id is also checked in IsPhysicalNetworkDevice, so here it counts only
            // together with a graphics-like name. A network adapter with the same vendor id falls
            // through.
            if (ContainsIgnoreCase(hwId, "PCI\\VEN_8086"))
            {
                // "Arc" is a plain substring, so any name containing those three letters under
                // this vendor id matches.
                if (ContainsIgnoreCase(name, "Graphics") || ContainsIgnoreCase(name, "HD Graphics") ||
                    ContainsIgnoreCase(name, "Iris") || ContainsIgnoreCase(name, "Arc"))
                    return true;
            }

            // Name keywords apply to any vendor or bus. For example, a name containing "RTX"
            // matches even without a PCI id.
            if (ContainsIgnoreCase(name, "GeForce") || ContainsIgnoreCase(name, "Radeon") ||
                ContainsIgnoreCase(name, "RTX") || ContainsIgnoreCase(name, "GTX"))
                return true;

            return false;
        }

        /// <summary>
        /// Three groups are checked in order, and each is an alternative: class id, driver service
        /// or name.
        /// </summary>
        private static bool IsStorageDevice(string hwId, string svc, string cat, string name)
        {
            // Either the class id, the "stornvme" service or "NVMe" anywhere in the name is
            // enough.
            if (ContainsIgnoreCase(hwId, "PCI\\CC_010802") || ContainsIgnoreCase(svc, "stornvme") || ContainsIgnoreCase(name, "NVMe"))
                return true;

            // Same pattern for AHCI controllers: class id, "storahci" service or "AHCI" in the
            // name.
            if (ContainsIgnoreCase(hwId, "PCI\\CC_010601") || ContainsIgnoreCase(svc, "storahci") || ContainsIgnoreCase(name, "AHCI"))
                return true;

            // The broader controller group excludes Storage Spaces ids and names, matching the
            // same exclusion made by tier 1 in the hypervisor helper.
            if (ContainsIgnoreCase(hwId, "PCI\\CC_010400") || ContainsIgnoreCase(cat, "HDC") || ContainsIgnoreCase(cat, "SCSIAdapter"))
            {
                if (!ContainsIgnoreCase(hwId, "SPACEPORT") && !ContainsIgnoreCase(name, "Storage Spaces"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Identifier or service matches are enough on their own. The category route additionally
        /// needs a known audio name.
        /// </summary>
        private static bool IsAudioDevice(string hwId, string svc, string cat, string name)
        {
            if (ContainsIgnoreCase(hwId, "HDAUDIO\\FUNC_01") || ContainsIgnoreCase(hwId, "PCI\\CC_040300"))
                return true;

            if (ContainsIgnoreCase(svc, "hdaudbus") || ContainsIgnoreCase(svc, "intcazaudaddservice"))
                return true;

            // "MEDIA" and "Audio" categories also hold non-audio devices, so a name check follows.
            // For example, an "Audio"-category device named only "Headset" would not match.
            if (ContainsIgnoreCase(cat, "Audio") || ContainsIgnoreCase(cat, "MEDIA"))
            {
                if (ContainsIgnoreCase(name, "Realtek") || ContainsIgnoreCase(name, "High Definition Audio") ||
                    ContainsIgnoreCase(name, "Audio Device") || ContainsIgnoreCase(name, "Dispositivo de audio"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Either the class id or the usbxhci service alone marks a controller.
        /// </summary>
        private static bool IsUsbXhciDevice(string hwId, string svc, string cat, string name)
        {
            if (ContainsIgnoreCase(hwId, "PCI\\CC_0C0330") || ContainsIgnoreCase(svc, "usbxhci"))
                return true;

            // "&&" binds tighter than "||", so this reads: name contains xHCI, or category USB
            // with "3.0 eXtensible" in the name, or a name with "3.1 eXtensible" or "3.2
            // eXtensible" whatever the category.
            if (ContainsIgnoreCase(name, "xHCI") || (ContainsIgnoreCase(cat, "USB") && ContainsIgnoreCase(name, "3.0 eXtensible") ||
                                                     ContainsIgnoreCase(name, "3.1 eXtensible") || ContainsIgnoreCase(name, "3.2 eXtensible")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The exclusion list runs first and returns false, so a virtual or miniport adapter is
        /// rejected even if a later test would have matched it.
        /// </summary>
        private static bool IsPhysicalNetworkDevice(string hwId, string cat, string name, string svc)
        {
            // "Virtual" anywhere in the name is enough to reject. For example, "Intel Virtual
            // Wi-Fi" is not treated as physical despite the Wi-Fi keyword below.
            if (ContainsIgnoreCase(hwId, "KDNIC") || ContainsIgnoreCase(hwId, "MSRRAS") ||
                ContainsIgnoreCase(name, "Virtual") || ContainsIgnoreCase(name, "VPN") ||
                ContainsIgnoreCase(name, "Hyper-V") || ContainsIgnoreCase(name, "TAP-") || ContainsIgnoreCase(name, "WAN Miniport"))
                return false;

            // Two PCI class ids are accepted without any category or name check.
            if (ContainsIgnoreCase(hwId, "PCI\\CC_020000") || ContainsIgnoreCase(hwId, "PCI\\CC_028000"))
                return true;

            // Each vendor id counts only with a category containing "Net", so other devices from
            // the same vendors fall through.
            if (ContainsIgnoreCase(hwId, "PCI\\VEN_10EC") && ContainsIgnoreCase(cat, "Net")) // Realtek
                return true;
            if (ContainsIgnoreCase(hwId, "PCI\\VEN_8086") && ContainsIgnoreCase(cat, "Net")) // Intel
                return true;
            if (ContainsIgnoreCase(hwId, "PCI\\VEN_14E4") && ContainsIgnoreCase(cat, "Net")) // Broadcom
                return true;
            if (ContainsIgnoreCase(hwId, "PCI\\VEN_17CB") && ContainsIgnoreCase(cat, "Net")) // Qualcomm/Atheros
                return true;

            // Last fallback: a "Net" category plus one of a few link-type words in the name. For
            // example, "Realtek 2.5GbE Family Controller" matches through "2.5GbE".
            if (ContainsIgnoreCase(cat, "Net"))
            {
                if (ContainsIgnoreCase(name, "Ethernet") || ContainsIgnoreCase(name, "Wi-Fi") ||
                    ContainsIgnoreCase(name, "Wireless") || ContainsIgnoreCase(name, "Gigabit") ||
                    ContainsIgnoreCase(name, "2.5GbE"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True if the identifiers match, or if "Bluetooth" appears in either the category or the
        /// name.
        /// </summary>
        private static bool IsBluetoothDevice(string hwId, string cat, string name)
        {
            // Either the BTHENUM enumerator or the USB class id in the hardware id is enough.
            if (ContainsIgnoreCase(hwId, "BTHENUM") || ContainsIgnoreCase(hwId, "USB\\Class_E0_SubClass_01"))
                return true;

            if (ContainsIgnoreCase(cat, "Bluetooth") || ContainsIgnoreCase(name, "Bluetooth"))
                return true;

            return false;
        }

        /// <summary>
        /// True for the USB class id, a "Camera" or "Image" category, or an English or Spanish
        /// camera name.
        /// </summary>
        private static bool IsCameraDevice(string hwId, string cat, string name)
        {
            // The "Image" category is broader than cameras, so other imaging devices in that
            // category also land here.
            if (ContainsIgnoreCase(hwId, "USB\\Class_0E") || ContainsIgnoreCase(cat, "Camera") || ContainsIgnoreCase(cat, "Image"))
                return true;

            if (ContainsIgnoreCase(name, "Camera") || ContainsIgnoreCase(name, "Cámara") || ContainsIgnoreCase(name, "Webcam"))
                return true;

            return false;
        }

        /// <summary>
        /// True for print-enumerated ids, printer categories or printer names in either language.
        /// </summary>
        private static bool IsPrinterDevice(string hwId, string instId, string cat, string name)
        {
            // The SWD\PRINTENUM id may appear in either id field. "PrintQueue" is checked only in
            // the hardware id.
            if (ContainsIgnoreCase(hwId, "SWD\\PRINTENUM") || ContainsIgnoreCase(instId, "SWD\\PRINTENUM") || ContainsIgnoreCase(hwId, "PrintQueue"))
                return true;

            if (ContainsIgnoreCase(cat, "Printer") || ContainsIgnoreCase(cat, "PrintQueue"))
                return true;

            // "Print to PDF" catches the software printer by name even when no id or category
            // matched.
            if (ContainsIgnoreCase(name, "Printer") || ContainsIgnoreCase(name, "Impresora") || ContainsIgnoreCase(name, "Print to PDF"))
                return true;

            return false;
        }

        /// <summary>
        /// Three checks are applied in sequence: model keywords, a tier regex, then the core count
        /// of the running machine.
        /// </summary>
        private static bool IsLowCoreOrPowerCpu(string cpuModel)
        {
            // Null or whitespace returns false at once, so the core-count fallback below is never
            // consulted without a model string.
            if (string.IsNullOrWhiteSpace(cpuModel)) return false;

            // Plain substring tests. For example, "Intel(R) Celeron(R) N4020" matches on
            // "Celeron".
            if (ContainsIgnoreCase(cpuModel, "N100") || ContainsIgnoreCase(cpuModel, "N95") ||
                ContainsIgnoreCase(cpuModel, "N97") || ContainsIgnoreCase(cpuModel, "N200") ||
                ContainsIgnoreCase(cpuModel, "N300") || ContainsIgnoreCase(cpuModel, "Celeron") ||
                ContainsIgnoreCase(cpuModel, "Pentium") || ContainsIgnoreCase(cpuModel, "Atom"))
                return true;

            // Word boundaries stop partial hits. "Intel Core i3-1115G4" matches because the hyphen
            // ends the word, but "i35" would not. "Core 3" and "Ryzen 3" allow optional spaces.
            if (System.Text.RegularExpressions.Regex.IsMatch(cpuModel, @"\b(i3|Core\s*3|Ryzen\s*3|Athlon)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return true;

            try
            {
                // Environment.ProcessorCount is the logical processor count of the machine running
                // this process, not anything parsed from cpuModel. A 2-core, 4-thread CPU gives 4
                // and counts as low-end.
                if (Environment.ProcessorCount <= 4) return true;
            }
            catch { }

            // Reached for named models that matched no keyword or pattern on a machine with more
            // than four logical processors, or when reading the count threw.
            return false;
        }
    }
}
