using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        #region Commands

        [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand RunNetworkRepairCommand
        {
            get
            {
				return runNetworkRepairCommand ?? (runNetworkRepairCommand = new AsyncRelayCommand(new System.Func<Task>(RunNetworkRepairAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand RunXboxRepairCommand
        {
            get
            {
				return runXboxRepairCommand ?? (runXboxRepairCommand = new AsyncRelayCommand(new System.Func<Task>(RunXboxRepairAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ScanDriversCommand
        {
            get
            {
				return scanDriversCommand ?? (scanDriversCommand = new AsyncRelayCommand(new System.Func<Task>(ScanDriversAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> UpdateDriverCommand
        {
            get
            {
				return updateDriverCommand ?? (updateDriverCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(UpdateDriverAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> EnableDriverCommand
        {
            get
            {
				return enableDriverCommand ?? (enableDriverCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(EnableDriverAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> EnableAndUpdateDriverCommand
        {
            get
            {
				return enableAndUpdateDriverCommand ?? (enableAndUpdateDriverCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(EnableAndUpdateDriverAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand UpdateAllMissingDriversCommand
        {
            get
            {
				return updateAllMissingDriversCommand ?? (updateAllMissingDriversCommand = new AsyncRelayCommand(new System.Func<Task>(UpdateAllMissingDriversAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand<string> SetDriverCategoryCommand
        {
            get
            {
				return setDriverCategoryCommand ?? (setDriverCategoryCommand = new RelayCommand<string>(new System.Action<string>(SetDriverCategory)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> BackupDriverCommand
        {
            get
            {
				return backupDriverCommand ?? (backupDriverCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(BackupDriverAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> RollbackDriverCommand
        {
            get
            {
				return rollbackDriverCommand ?? (rollbackDriverCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(RollbackDriverAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> VerifyDriverSignatureCommand
        {
            get
            {
				return verifyDriverSignatureCommand ?? (verifyDriverSignatureCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(VerifyDriverSignatureAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand BackupAllDriversCommand
        {
            get
            {
				return backupAllDriversCommand ?? (backupAllDriversCommand = new AsyncRelayCommand(new System.Func<Task>(BackupAllDriversAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand<DriverDeviceItem> CleanInstallGpuDriverCommand
        {
            get
            {
				return cleanInstallGpuDriverCommand ?? (cleanInstallGpuDriverCommand = new AsyncRelayCommand<global::RecoilOptimizer.Models.DriverDeviceItem>(new System.Func<global::RecoilOptimizer.Models.DriverDeviceItem, Task>(CleanInstallGpuDriverAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ToggleDriverSentinelTaskCommand
        {
            get
            {
				return toggleDriverSentinelTaskCommand ?? (toggleDriverSentinelTaskCommand = new AsyncRelayCommand(new System.Func<Task>(ToggleDriverSentinelTaskAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand ToggleLanguageCommand
        {
            get
            {
				return toggleLanguageCommand ?? (toggleLanguageCommand = new RelayCommand(new System.Action(ToggleLanguage)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand SmartTuneCommand
        {
            get
            {
				return smartTuneCommand ?? (smartTuneCommand = new RelayCommand(new System.Action(SmartTune), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand ApplyGamingPresetCommand
        {
            get
            {
				return applyGamingPresetCommand ?? (applyGamingPresetCommand = new RelayCommand(new System.Action(ApplyGamingPreset)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand ApplyBalancedPresetCommand
        {
            get
            {
				return applyBalancedPresetCommand ?? (applyBalancedPresetCommand = new RelayCommand(new System.Action(ApplyBalancedPreset)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand ApplyOfficePresetCommand
        {
            get
            {
				return applyOfficePresetCommand ?? (applyOfficePresetCommand = new RelayCommand(new System.Action(ApplyOfficePreset)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand<string> SelectProfileCommand
        {
            get
            {
				return selectProfileCommand ?? (selectProfileCommand = new RelayCommand<string>(new System.Action<string>(SelectProfile)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ExportCurrentProfileCommand
        {
            get
            {
				return exportCurrentProfileCommand ?? (exportCurrentProfileCommand = new AsyncRelayCommand(new System.Func<Task>(ExportCurrentProfileAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ImportProfileFileCommand
        {
            get
            {
				return importProfileFileCommand ?? (importProfileFileCommand = new AsyncRelayCommand(new System.Func<Task>(ImportProfileFileAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand RefreshStatesCommand
        {
            get
            {
				return refreshStatesCommand ?? (refreshStatesCommand = new AsyncRelayCommand(new System.Func<Task>(RefreshStatesAsync)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ScanSystemCommand
        {
            get
            {
				return scanSystemCommand ?? (scanSystemCommand = new AsyncRelayCommand(new System.Func<Task>(ScanSystemAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand SelectRecommendedCommand
        {
            get
            {
				return selectRecommendedCommand ?? (selectRecommendedCommand = new RelayCommand(new System.Action(SelectRecommended)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand CreateRestorePointCommand
        {
            get
            {
				return createRestorePointCommand ?? (createRestorePointCommand = new AsyncRelayCommand(new System.Func<Task>(CreateRestorePointAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ApplySelectedCommand
        {
            get
            {
				return applySelectedCommand ?? (applySelectedCommand = new AsyncRelayCommand(new System.Func<Task>(ApplySelectedAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand CancelPreFlightCommand
        {
            get
            {
				return cancelPreFlightCommand ?? (cancelPreFlightCommand = new RelayCommand(new System.Action(CancelPreFlight)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ConfirmAndApplyCommand
        {
            get
            {
				return confirmAndApplyCommand ?? (confirmAndApplyCommand = new AsyncRelayCommand(new System.Func<Task>(ConfirmAndApplyAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand DismissRestartDialogCommand
        {
            get
            {
				return dismissRestartDialogCommand ?? (dismissRestartDialogCommand = new RelayCommand(new System.Action(DismissRestartDialog)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IRelayCommand RestartNowCommand
        {
            get
            {
				return restartNowCommand ?? (restartNowCommand = new RelayCommand(new System.Action(RestartNow)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand RevertSelectedCommand
        {
            get
            {
				return revertSelectedCommand ?? (revertSelectedCommand = new AsyncRelayCommand(new System.Func<Task>(RevertSelectedAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand RollbackLatestSnapshotCommand
        {
            get
            {
				return rollbackLatestSnapshotCommand ?? (rollbackLatestSnapshotCommand = new AsyncRelayCommand(new System.Func<Task>(RollbackLatestSnapshotAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ExportStandaloneBackupCommand
        {
            get
            {
				return exportStandaloneBackupCommand ?? (exportStandaloneBackupCommand = new AsyncRelayCommand(new System.Func<Task>(ExportStandaloneBackupAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.2.0.0")]
        [ExcludeFromCodeCoverage]
        public IAsyncRelayCommand ExportTechnicalReportCommand
        {
            get
            {
				return exportTechnicalReportCommand ?? (exportTechnicalReportCommand = new AsyncRelayCommand(new System.Func<Task>(ExportTechnicalReportAsync), new System.Func<bool>(() => CanExecuteAction)));
			}
        }

        #endregion

        private void ApplyDriverFilter()
        {
            MainViewModel.bs filter = new MainViewModel.bs();
            this.DriverItems.Clear();
            filter.query = this.DriverSearchText?.Trim() ?? string.Empty;
            filter.cat = this.SelectedDriverCategory ?? "All";
            foreach (DriverDeviceItem item in this._allDriverDevices.Where(new Func<DriverDeviceItem, bool>(filter.amb)))
            {
                this.DriverItems.Add(item);
            }
        }

        private void AdvanceProgress()
        {
            this.ProgressValue++;
        }

        [Serializable]
        private sealed class bk
        {
            public static readonly MainViewModel.bk agl = new MainViewModel.bk();
            public static Func<RecoilOptimizer.Services.Abstract.DnsProviderResult, bool> agm;
            public static Func<RecoilOptimizer.Models.BloatwareAppItem, bool> agn;
            public static Func<RecoilOptimizer.Models.BloatwareAppItem, bool> ago;
            public static Func<RecoilOptimizer.Models.BloatwareAppItem, bool> agp;
            public static Func<ResourceDictionary, bool> agq;
            public static Func<ResourceDictionary, bool> agr;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> ags;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agt;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agu;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agv;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agw;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agx;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agy;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> agz;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> aha;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahb;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahc;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahd;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahe;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahf;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahg;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahh;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahi;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahj;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahk;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahl;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahm;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahn;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> aho;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahp;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahq;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahr;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> ahs;
            public static Func<RecoilOptimizer.Models.DriverDeviceItem, bool> aht;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> ahu;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> ahv;
            public static Func<DirectoryInfo, int> ahw;
            public static Func<string, bool> ahx;
            public static Func<string, bool> ahy;
            public static Func<string, bool> ahz;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aia;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aib;
            public static Func<Task<bool>> aic;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aid;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aie;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aif;
            public static Action aig;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aih;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aii;
            public static Func<RecoilOptimizer.Models.TweakItem, RecoilOptimizer.Models.RegistryTweakInfo> aij;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aik;
            public static Func<RecoilOptimizer.Models.TweakItem, RecoilOptimizer.Models.RegistryTweakInfo> ail;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aim;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> ain;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aio;
            public static Func<RecoilOptimizer.Models.TweakItem, RecoilOptimizer.Models.RegistryTweakInfo> aip;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aiq;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> air;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> ais;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> ait;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aiu;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aiv;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aiw;
            public static Func<RecoilOptimizer.Models.TweakItem, bool> aix;
            public static Func<RecoilOptimizer.Models.TweakItem, q<string, string, string, string, bool, bool, bool, string>> aiy;

            internal bool aku(RecoilOptimizer.Models.TweakItem x)
            {
                return x.IsEnabled && x.IsCompatible && !x.IsApplied;
            }

            internal bool akv(RecoilOptimizer.Models.TweakItem x)
            {
                return x.RegTweakInfo != null;
            }

            internal RecoilOptimizer.Models.RegistryTweakInfo akw(RecoilOptimizer.Models.TweakItem x)
            {
                return x.RegTweakInfo;
            }

            internal bool akx(RecoilOptimizer.Models.TweakItem x)
            {
                return x.RegTweakInfo != null;
            }

            internal RecoilOptimizer.Models.RegistryTweakInfo aky(RecoilOptimizer.Models.TweakItem x)
            {
                return x.RegTweakInfo;
            }

            internal bool akz(RecoilOptimizer.Models.TweakItem x)
            {
                return !x.IsEnabled && x.IsApplied;
            }

            internal bool ala(RecoilOptimizer.Models.TweakItem x)
            {
                return x.IsApplied;
            }
        }

        private sealed partial class bs
        {
            public string cat;
            public string query;
        }
    }
}
