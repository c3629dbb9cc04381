/*
 * Builds the tweak items for services, registry values and RAM profiles, and runs the commands
 * that scan, select, apply and restart. Each factory returns a TweakItem that carries localized
 * labels and three delegates: apply, revert and a state check. RefreshStatesInternalAsync runs
 * every item's check in parallel off the UI thread, posts the results back through
 * DispatchIfNecessary, then recomputes the counts and the score. ApplySelectedAsync keeps enabled,
 * compatible, unapplied items and either runs ExecuteApplyBatchAsync at once in headless mode or
 * opens the pre-flight dialog, whose confirm command runs it. IsBusy guards the long operations
 * against re-entry, and marker values under SOFTWARE\RecoilOptimizer hold state that the checks
 * read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RecoilOptimizer.Engine;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.ViewModels
{
	public partial class MainViewModel : ObservableObject, IDisposable
	{
		// ================= DEFINE SERVICE & REGISTRY TWEAKS =================
		private TweakItem CreateServiceTweak(string name, string desc, string serviceName, string esName = "", string esDesc = "", string hwBadge = "Universal", string enHwRec = "Universal: All AMD / Intel CPUs & GPUs", string esHwRec = "Universal: Todos los procesadores AMD / Intel y GPUs", string risk = "Low", SupportedOsFlags supportedOs = SupportedOsFlags.AllWindows)
		{
			// Maps the free-form risk text to a fixed English label: "Medio" or "Medium" become
			// Medium, "Alto" or "High" become High, and anything else becomes Low, including
			// "Bajo", an empty string or a typo. For example, "alto" gives "High".
			var normEn = risk.Equals("Medio", StringComparison.OrdinalIgnoreCase) || risk.Equals("Medium", StringComparison.OrdinalIgnoreCase) ? "Medium" : risk.Equals("Alto", StringComparison.OrdinalIgnoreCase) || risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? "High" : "Low";
			// Uses the same tests as the English label, so the Spanish label always names the same
			// level ("Medium" gives "Medio").
			var normEs = risk.Equals("Medio", StringComparison.OrdinalIgnoreCase) || risk.Equals("Medium", StringComparison.OrdinalIgnoreCase) ? "Medio" : risk.Equals("Alto", StringComparison.OrdinalIgnoreCase) || risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? "Alto" : "Bajo";

			// Empty Spanish name or description falls back to the English text. The badge is
			// shared by both languages. The check treats a service that does not exist as already
			// applied, so a missing service never shows as pending.
			return new TweakItem
			{
				 SupportedOs = supportedOs, Name = name, Description = desc, Category = "Services", RiskLevel = normEn, 
				 HardwareBadge = hwBadge, HardwareRecommendation = enHwRec,
				 EnglishName = name, SpanishName = string.IsNullOrEmpty(esName) ? name : esName,
				 EnglishDescription = desc, SpanishDescription = string.IsNullOrEmpty(esDesc) ? desc : esDesc,
				 EnglishCategory = "Services", SpanishCategory = "Servicios",
				 EnglishRiskLevel = normEn, SpanishRiskLevel = normEs,
				 EnglishHardwareBadge = hwBadge, SpanishHardwareBadge = hwBadge,
				 EnglishHardwareRecommendation = enHwRec, SpanishHardwareRecommendation = esHwRec,
				ApplyAction = async () => await _serviceManager.StopAndDisableServiceAsync(serviceName),
				RevertAction = async () => await _serviceManager.EnableAndStartServiceAsync(serviceName),
				CheckStateAction = () => !_serviceManager.ServiceExists(serviceName) || _serviceManager.IsServiceDisabled(serviceName)
			};
		}

		/// <summary>
		/// Records hive, path, value, kind and default in RegTweakInfo beside the delegates, so the
		/// target registry value can be inspected without running them.
		/// </summary>
		private TweakItem CreateRegTweak(string name, string desc, RegistryHive hive, string path, string valName, object val, RegistryValueKind kind, string risk, object? defaultValue, string esName = "", string esDesc = "", string hwBadge = "Universal", string enHwRec = "Universal: All AMD / Intel CPUs & GPUs", string esHwRec = "Universal: Todos los procesadores AMD / Intel y GPUs", string category = "Registry", string esCategory = "Registro", SupportedOsFlags supportedOs = SupportedOsFlags.AllWindows)
		{
			var normEn = risk.Equals("Medio", StringComparison.OrdinalIgnoreCase) || risk.Equals("Medium", StringComparison.OrdinalIgnoreCase) ? "Medium" : risk.Equals("Alto", StringComparison.OrdinalIgnoreCase) || risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? "High" : "Low";
			var normEs = risk.Equals("Medio", StringComparison.OrdinalIgnoreCase) || risk.Equals("Medium", StringComparison.OrdinalIgnoreCase) ? "Medio" : risk.Equals("Alto", StringComparison.OrdinalIgnoreCase) || risk.Equals("High", StringComparison.OrdinalIgnoreCase) ? "Alto" : "Bajo";

			return new TweakItem
			{
				SupportedOs = supportedOs,
				Name = name,
				Description = desc,
				Category = category,
				RiskLevel = normEn,
				 HardwareBadge = hwBadge, HardwareRecommendation = enHwRec,
				 EnglishName = name, SpanishName = string.IsNullOrEmpty(esName) ? name : esName,
				 EnglishDescription = desc, SpanishDescription = string.IsNullOrEmpty(esDesc) ? desc : esDesc,
				 EnglishCategory = category, SpanishCategory = esCategory,
				 EnglishRiskLevel = normEn, SpanishRiskLevel = normEs,
				 EnglishHardwareBadge = hwBadge, SpanishHardwareBadge = hwBadge,
				 EnglishHardwareRecommendation = enHwRec, SpanishHardwareRecommendation = esHwRec,
				RegTweakInfo = new RegistryTweakInfo
				{
					Hive = hive,
					SubKeyPath = path,
					ValueName = valName,
					TweakedValue = val,
					ValueKind = kind,
					DefaultValue = defaultValue
				},
				ApplyAction = () =>
				{
					try
					{
						// A false result from WriteValue is returned as-is. Any exception becomes
						// a false result instead of faulting the task.
						bool res = _registryService.WriteValue(hive, path, valName, val, kind);
						// When the tweaked value equals the default (compared as strings), a DWORD
						// marker named "{valName}_{val}" is set to 1, so the check can tell a
						// value set here from one already there. For example, valName "X" with val
						// 0 and default 0 writes marker "X_0" = 1.
						if (res && defaultValue != null && val.ToString() == defaultValue.ToString())
						{
							_registryService.WriteValue(RegistryHive.LocalMachine, @"SOFTWARE\RecoilOptimizer\RegTweaks", $"{valName}_{val}", 1, RegistryValueKind.DWord);
						}
						return Task.FromResult(res);
					}
					catch (Exception) { return Task.FromResult(false); }
				},
				RevertAction = () =>
				{
					try
					{
						// Revert first calls RestoreValue. Only if that returns false does it
						// write defaultValue with the tweak's value kind.
						bool success = _registryService.RestoreValue(hive, path, valName);
						if (!success)
						{
							success = _registryService.WriteValue(hive, path, valName, defaultValue, kind);
						}
						// The marker is removed only after a successful revert of a default-valued
						// tweak, mirroring the condition under which apply wrote it.
						if (success && defaultValue != null && val.ToString() == defaultValue.ToString())
						{
							_registryService.DeleteValueStrict(RegistryHive.LocalMachine, @"SOFTWARE\RecoilOptimizer\RegTweaks", $"{valName}_{val}");
						}
						return Task.FromResult(success);
					}
					catch (Exception) { return Task.FromResult(false); }
				},
				CheckStateAction = () =>
				{
					// A missing value counts as not applied.
					var current = _registryService.ReadValue(hive, path, valName);
					if (current == null) return false;
					// The comparison is by string form, so a DWORD 0 read back matches an int 0 or
					// the string "0" given as the tweaked value.
					bool isValMatch = current.ToString() == val.ToString();
					if (isValMatch && defaultValue != null && val.ToString() == defaultValue.ToString())
					{
						// For default values, requires backup key to be marked as applied by us
						var backupMark = _registryService.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\RecoilOptimizer\RegTweaks", $"{valName}_{val}");
						return backupMark != null && backupMark.ToString() == "1";
					}
					return isValMatch;
				}
			};
		}

		/// <summary>
		/// targetTierGb picks the values written. Tier 8 gives LargeSystemCache 0,
		/// SystemResponsiveness 10 and PagedPoolSize 0. Tier 16 gives PagedPoolSize -1 and
		/// SystemResponsiveness 20. Tier 32 gives LargeSystemCache 1. Tiers of 64 or more give
		/// IoPageLockLimit 983040. All other values are 0.
		/// </summary>
		private TweakItem CreateRamProfileTweak(string name, string desc, string esName, string esDesc, string hwBadge, string enRec, string esRec, int targetTierGb)
		{
			return new TweakItem
			{
				SupportedOs = SupportedOsFlags.AllWindows,
				Name = name, 
				Description = desc, 
				Category = "RAM", 
				RiskLevel = "Low",
				HardwareBadge = hwBadge, 
				HardwareRecommendation = enRec,
				EnglishName = name, 
				SpanishName = string.IsNullOrEmpty(esName) ? name : esName,
				EnglishDescription = desc, 
				SpanishDescription = string.IsNullOrEmpty(esDesc) ? desc : esDesc,
				EnglishCategory = "RAM", 
				SpanishCategory = "RAM",
				EnglishRiskLevel = "Low", 
				SpanishRiskLevel = "Bajo",
				EnglishHardwareBadge = hwBadge, 
				SpanishHardwareBadge = hwBadge,
				EnglishHardwareRecommendation = enRec, 
				SpanishHardwareRecommendation = esRec,

				ApplyAction = () => Task.Run(() => {
					// Runs on a thread-pool thread. Any exception from a strict write returns
					// false, but writes made before the failure stay in place.
					try
					{
						// Configurar Memory Management
						_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", targetTierGb == 32 ? 1 : 0);
						// SystemPages is always written as 0, whatever the tier.
						_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "SystemPages", 0);
						
						var currentSR = _registryService.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness");
						// An existing SystemResponsiveness of 0 is left untouched. The check below
						// also accepts 0, so such a system still reads as applied.
						if (currentSR == null || currentSR.ToString() != "0")
						{
							_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", targetTierGb == 8 ? 10 : 20);
						}
						
						// Only the 16 GB tier writes -1 here. For example, tier 32 writes 0.
						_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagedPoolSize", targetTierGb == 16 ? -1 : 0);
						_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "IoPageLockLimit", targetTierGb >= 64 ? 983040 : 0);

						// Guardar Perfil Activo en RecoilOptimizer RAM\ActiveProfile
						_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SOFTWARE\RecoilOptimizer\RAM", "ActiveProfile", targetTierGb);
						
						// Reaching this line means every strict write in the block completed.
						return true;
					}
					catch { return false; }
				}),

				RevertAction = () => Task.Run(() => {
					// Each value is first passed to RestoreValue. If that fails, a fixed fallback
					// is written: 0 for the memory-management values, 20 for SystemResponsiveness.
					try
					{
						if (!_registryService.RestoreValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache"))
							_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache", 0);
						
						if (!_registryService.RestoreValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "SystemPages"))
							_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "SystemPages", 0);
						
						var currentSR = _registryService.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness");
						// Skips SystemResponsiveness when it is missing or 0, matching apply,
						// which never overwrote a 0.
						if (currentSR != null && currentSR.ToString() != "0")
						{
							if (!_registryService.RestoreValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness"))
								_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 20);
						}
						
						if (!_registryService.RestoreValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagedPoolSize"))
							_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagedPoolSize", 0);
						
						if (!_registryService.RestoreValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "IoPageLockLimit"))
							_registryService.WriteValueStrict(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "IoPageLockLimit", 0);

						// Eliminar del Perfil Activo RAM
						_registryService.DeleteValueStrict(RegistryHive.LocalMachine, @"SOFTWARE\RecoilOptimizer\RAM", "ActiveProfile");
						
						// Returns true only when every restore or fallback write and the delete
						// above raised no exception.
						return true;
					}
					catch { return false; }
				}),

				CheckStateAction = () =>
				{
					try
					{
						// All five values are read before any is compared, and each read value
						// must be non-null to match.
						var lsc = _registryService.ReadValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "LargeSystemCache");
						var sp = _registryService.ReadValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "SystemPages");
						var sr = _registryService.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness");
						var pps = _registryService.ReadValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagedPoolSize");
						var ilim = _registryService.ReadValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "IoPageLockLimit");

						bool lscMatch = lsc != null && lsc.ToString() == (targetTierGb == 32 ? "1" : "0");
						bool spMatch = sp != null && sp.ToString() == "0";
						// 0 is accepted alongside the tier value because apply leaves an existing
						// 0 in place.
						bool srMatch = sr != null && (sr.ToString() == (targetTierGb == 8 ? "10" : "20") || sr.ToString() == "0");
						// (-1).ToString() is formatted with the current culture, so on some
						// cultures it may not equal the string form read back for -1.
						bool ppsMatch = pps != null && pps.ToString() == (targetTierGb == 16 ? (-1).ToString() : "0");
						bool ilimMatch = ilim != null && ilim.ToString() == (targetTierGb >= 64 ? "983040" : "0");

						bool baseMatch = lscMatch && spMatch && srMatch && ppsMatch && ilimMatch;

						// The stored profile number ties the state to one tier. Without it, tiers
						// that write the same values, for example when SystemResponsiveness is 0,
						// would all report as applied at once.
						var activeProfileRaw = _registryService.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\RecoilOptimizer\RAM", "ActiveProfile");
						bool profileMatch = activeProfileRaw != null && activeProfileRaw.ToString() == targetTierGb.ToString();

						// Both the registry values and the recorded tier must match.
						return baseMatch && profileMatch;
					}
					catch { return false; }
				}
			};
		}

		private void UpdateTotalCount()
		{
			// Counting and property updates run on the UI thread when called from a worker.
			DispatchIfNecessary(() =>
			{
				var allTweaks = GetAllTweaks().ToList();
				TotalCount = allTweaks.Count;
				TotalCompatibleCount = allTweaks.Count(x => x.IsCompatible);
				// An applied tweak that is not compatible is left out, so AppliedCount never
				// exceeds TotalCompatibleCount.
				AppliedCount = allTweaks.Count(x => x.IsApplied && x.IsCompatible);

				// Update category tab counts
				Tab0TweaksCount = CleanupTweaks.Count + SystemServicesTweaks.Count + TelemetryTweaks.Count;
				Tab1TweaksCount = IntelCpuTweaks.Count + AmdCpuTweaks.Count + NvidiaGpuTweaks.Count + GeneralCpuTweaks.Count;
				RamTweaksCount = RamTweaks.Count;
				GamingTweaksCount = GamingTweaks.Count;
				EnergyTweaksCount = EnergyTweaks.Count;
				ShellTweaksCount = ShellTweaks.Count;

				bool isEs = CurrentLanguage == "ES";
				// For example, 120 tweaks with 100 compatible give 20 in the tooltip's
				// not-applicable line.
				int notApplicable = TotalCount - TotalCompatibleCount;
				AppliedBadgeTooltip = isEs 
					? $"{AppliedCount} de {TotalCompatibleCount} optimizaciones compatibles con tu PC aplicadas.\n({notApplicable} ajustes no aplican a tu procesador, tarjeta gráfica o versión de Windows)."
					: $"{AppliedCount} of {TotalCompatibleCount} compatible optimizations applied for your PC.\n({notApplicable} tweaks do not apply to your CPU, GPU, or Windows version).";

				// Passes the list already built, so the score uses the same snapshot as the
				// counts.
				UpdateOptimizationScore(allTweaks);
			});
		}

		public void UpdateOptimizationScore(IEnumerable<TweakItem>? list = null)
		{
			DispatchIfNecessary(() =>
			{
				// With no list given, every tweak is scored. All five score properties come from
				// one engine result.
				var result = _optimizationEngine.CalculateScore(list ?? GetAllTweaks(), CurrentLanguage);
				OptimizationScore = result.Score;
				OptimizationScoreText = result.ScoreText;
				OptimizationStatusBadge = result.StatusBadge;
				OptimizationStatusColor = result.StatusColor;
				OptimizationBottlenecksText = result.BottlenecksText;
			});
		}

		[RelayCommand]
		public async Task RefreshStatesAsync()
		{
			// Always asks for the log panel to be shown.
			await RefreshStatesInternalAsync(true);
		}

		public async Task RefreshStatesInternalAsync(bool showLogs = true)
		{
			// Returns at once while another scan or apply holds IsBusy, so the progress values are
			// not shared by two runs.
			if (IsBusy) return;
			if (showLogs) ShowLogs = true;
			IsBusy = true;
			bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);
			StatusMessage = isEs ? "Escaneando estado real del sistema..." : "Scanning system state...";
			AddLog(isEs ? "[INFO] Escaneando el estado real del sistema..." : "[INFO] Scanning real system state...");
			
			try
			{
				// The whole scan runs off the UI thread. Every change to tweak or progress
				// properties goes back through DispatchIfNecessary.
				await Task.Run(() =>
				{
					var all = GetAllTweaks().ToList();
					DispatchIfNecessary(() =>
					{
						ProgressMaximum = all.Count;
						ProgressValue = 0;
					});

					int done = 0;
					object progressGate = new object();

					// At most four state checks run at once. They touch the registry and services
					// concurrently.
					Parallel.ForEach(all, new ParallelOptions { MaxDegreeOfParallelism = 4 }, t =>
					{
						// An incompatible tweak is forced to not applied and deselected, so it
						// cannot be picked for apply.
						if (!t.IsCompatible)
						{
							DispatchIfNecessary(() =>
							{
								t.IsApplied = false;
								t.IsEnabled = false;
								t.StatusText = isEs ? "Incompatible" : "Incompatible";
							});
						}
						else if (t.CheckStateAction != null)
						{
							try
							{
								bool isApplied = t.CheckStateAction();
								DispatchIfNecessary(() =>
								{
									t.IsApplied = isApplied;
									// A detected tweak is selected, but one not applied keeps
									// whatever selection it had.
									if (isApplied)
									{
										t.IsEnabled = true;
									}
									t.StatusText = isApplied ? (isEs ? "Aplicado" : "Applied") : (isEs ? "No Aplicado" : "Not Applied");
								});
							}
							catch { }
						}

						int current;
						// The lock keeps parallel increments from being lost. Copying into current
						// gives each posted update the count at that moment rather than a later
						// value.
						lock (progressGate)
						{
							done++;
							current = done;
						}
						DispatchIfNecessary(() => ProgressValue = current);
					});
					// Runs once, after every state check has finished.
					UpdateActivePowerPlan();
				});
				AddLog(isEs ? "[DONE] Escaneo de sistema completado." : "[DONE] System scan completed.");

				// Counts and score are recomputed only after a successful scan. An exception skips
				// them, but the finally block still clears IsBusy.
				UpdateTotalCount();
				StatusMessage = isEs ? "Listo" : "Ready";
			}
			finally
			{
				IsBusy = false;
				// Resets the progress bar even when the scan throws.
				ProgressValue = 0;
			}
		}

		[RelayCommand(CanExecute = nameof(CanExecuteAction))]
		private async Task ScanSystemAsync()
		{
			if (IsBusy) return;
			// The IsBusy test here is repeated inside RefreshStatesInternalAsync, which returns
			// early on its own as well.
			await RefreshStatesInternalAsync(true);
		}

		[RelayCommand]
		private void SelectRecommended()
		{
			// Re-evaluates compatibility first, so the IsCompatible values used below are current.
			EvaluateHardwareCompatibility();

			foreach (var tweak in TelemetryTweaks
				.Concat(SystemServicesTweaks)
				.Concat(CleanupTweaks)
				.Concat(GeneralCpuTweaks)
				.Concat(GamingTweaks)
				.Concat(EnergyTweaks)
				.Concat(ShellTweaks)
				.Concat(RamTweaks))
			{
				// A "Revert to Balanced" tweak is never auto-selected, by either its display or
				// English name.
				if (tweak.Name.Contains("Revert to Balanced", StringComparison.OrdinalIgnoreCase) ||
					tweak.EnglishName.Contains("Revert to Balanced", StringComparison.OrdinalIgnoreCase))
				{
					tweak.IsEnabled = false;
					continue;
				}

				// Exclude advanced/hybrid tweaks on laptops by default to avoid forcing max power draw
				if (IsLaptop && (
					tweak.EnglishName.Contains("Hibernation", StringComparison.OrdinalIgnoreCase) ||
					tweak.EnglishName.Contains("C0 Lock", StringComparison.OrdinalIgnoreCase) ||
					tweak.EnglishName.Contains("IDLEDISABLE", StringComparison.OrdinalIgnoreCase) ||
					tweak.EnglishName.Contains("Deep C-States", StringComparison.OrdinalIgnoreCase)))
				{
					tweak.IsEnabled = false;
					continue;
				}

				// 100% compatibility check
				tweak.IsEnabled = tweak.IsCompatible;
			}

			// Vendor lists are changed only when the CPU or GPU name matches. The other vendor's
			// list keeps its current selection.
			var cpu = CpuModel ?? string.Empty;
			// Computed once, before the loop, since every Core Parking entry needs it.
			bool isDualCcdX3d = Services.HardwareConsensusDetector.IsAmdDualCcdX3d(cpu);
			if (cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase))
			{
				foreach (var tweak in AmdCpuTweaks)
				{
					// Never auto-disable Core Parking on dual-CCD X3D CPUs (7950X3D, 9950X3D) — excludes automatically
					bool isCoreParking = tweak.EnglishName.Contains("Core Parking", StringComparison.OrdinalIgnoreCase) || tweak.Name.Contains("Core Parking", StringComparison.OrdinalIgnoreCase);
					if (isCoreParking && isDualCcdX3d)
					{
						tweak.IsEnabled = false;
					}
					else
					{
						// Tweaks other than Core Parking, or any tweak on a CPU that is not
						// dual-CCD X3D, follow compatibility only.
						tweak.IsEnabled = tweak.IsCompatible;
					}
				}
			}
			else if (cpu.Contains("Intel", StringComparison.OrdinalIgnoreCase))
			{
				foreach (var tweak in IntelCpuTweaks)
				{
					tweak.IsEnabled = tweak.IsCompatible;
				}
			}

			if ((GpuModel ?? string.Empty).Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
			{
				foreach (var tweak in NvidiaGpuTweaks)
				{
					tweak.IsEnabled = tweak.IsCompatible;
				}
			}

			bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);
			AddLog(isEs
				? "[INFO] Perfil recomendado seleccionado según hardware y compatibilidad (Seguro)."
				: "[INFO] Recommended profile selected based on hardware and compatibility (Safe).");
		}

		[RelayCommand(CanExecute = nameof(CanExecuteAction))]
		private async Task CreateRestorePointAsync()
		{
			if (IsBusy) return;
			try
			{
				// IsBusy is set before the restore-point work and cleared in finally even if it
				// throws.
				IsBusy = true;
				await CreateRestorePointInternalAsync();
			}
			finally
			{
				IsBusy = false;
			}
		}

		private async Task CreateRestorePointInternalAsync()
		{
			ShowLogs = true;
			StatusMessage = "Creating restore point...";
			AddLog("[INFO] Creando punto de restauración...");

			await Task.Run(() =>
			{
				// The result is stored in _hasCreatedRestorePoint and read right after the worker
				// finishes, to choose the log line and status text.
				_hasCreatedRestorePoint = _systemUtilities.CreateRestorePoint("RecoilOptimizer Auto Backup");
			});

			if (_hasCreatedRestorePoint)
			{
				AddLog("[OK] Punto de restauración creado.");
			}
			else
			{
				AddLog("[WARN] No se pudo crear el punto de restauración.");
			}

			StatusMessage = _hasCreatedRestorePoint ? "Restore point created successfully." : "Failed to create restore point.";
		}

		[RelayCommand(CanExecute = nameof(CanExecuteAction))]
		public async Task ApplySelectedAsync()
		{
			if (IsBusy) return;

			bool isEs = string.Equals(CurrentLanguage, "ES", StringComparison.OrdinalIgnoreCase);

			// Without administrator rights nothing is filtered or applied. Only the error is
			// logged.
			if (!_systemUtilities.IsAdministrator())
			{
				ShowLogs = true;
				string errorMsg = isEs
					? "[ERROR CRÍTICO] Se requieren permisos de Administrador (UAC) para aplicar optimizaciones en el kernel, servicios y registro del sistema. Por favor ejecute Recoil Optimizer como Administrador."
					: "[CRITICAL ERROR] Administrator privileges (UAC) required to apply optimizations to system kernel, services, and registry. Please launch Recoil Optimizer as Administrator.";
				AddLog(errorMsg);
				StatusMessage = isEs ? "Error: Requiere Administrador" : "Error: Admin rights required";
				return;
			}

			// Pending means selected, compatible and not already applied. Tweaks already applied
			// are never reapplied.
			var selected = GetAllTweaks().ToList().Where(x => x.IsEnabled && x.IsCompatible && !x.IsApplied).ToList();
			if (selected.Count == 0)
			{
				AddLog(isEs ? "[INFO] No hay optimizaciones pendientes seleccionadas para aplicar." : "[INFO] No pending optimizations selected to apply.");
				return;
			}

			// Si es modo automático/headless, saltamos directamente a ejecutar
			if (IsHeadless)
			{
				// Headless mode skips the dialog and runs the batch directly.
				await ExecuteApplyBatchAsync();
				return;
			}

			// Mostrar el diálogo de vista previa pre-vuelo
			TweaksToApplyCount = selected.Count;
			ShowPreFlightDialog = true;
		}

		[RelayCommand]
		public void CancelPreFlight()
		{
			ShowPreFlightDialog = false;
		}

		[RelayCommand(CanExecute = nameof(CanExecuteAction))]
		public async Task ConfirmAndApplyAsync()
		{
			// Hides the dialog before the batch runs, so it does not stay open during the apply.
			ShowPreFlightDialog = false;
			await ExecuteApplyBatchAsync();
		}

		[RelayCommand]
		public void DismissRestartDialog()
		{
			ShowRestartDialog = false;
		}

		[RelayCommand]
		public void RestartNow()
		{
			ShowRestartDialog = false;
			// Reiniciar el sistema de forma segura (shutdown /r)
			_processRunner.Run("shutdown.exe", "/r /t 0", 10000);
			
			// The WPF application is shut down only in interactive mode and only when
			// Application.Current exists. Headless runs stop at the reboot request.
			if (!IsHeadless && System.Windows.Application.Current != null)
			{
				DispatchIfNecessary(() =>
				{
					System.Windows.Application.Current.Shutdown();
				});
			}
		}
	}
}
