using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RecoilOptimizer.Core.Interfaces;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private string _driverSearchPlaceholderText = "Search drivers (e.g. RX, NVIDIA...)";

        [ObservableProperty]
        private string _catAllText = "All";

        [ObservableProperty]
        private string _catGpuText = "GPU";

        [ObservableProperty]
        private string _catNetworkText = "Network";

        [ObservableProperty]
        private string _catAudioText = "Audio";

        [ObservableProperty]
        private string _catStorageText = "Storage";

        [ObservableProperty]
        private string _catSystemText = "System";

        [ObservableProperty]
        private string _catDisabledText = "Disabled";

        [ObservableProperty]
        private string _catRecommendedDisableText = "Recommended to Disable";

        [ObservableProperty]
        private string _recommendedDisableLabelText = "Recommended to Disable:";

        [ObservableProperty]
        private string _driverRecommendationHeader = "Driver Recommendation";

        [ObservableProperty]
        private string _smartTuneButtonText = "Smart Tune";

        [ObservableProperty]
        private ProfileType _selectedProfileType = ProfileType.Balanced;

        [ObservableProperty]
        private string _activeProfileName = "Balanced Gaming";

        [ObservableProperty]
        private string _activeProfileShortName = "Balanced";

        [ObservableProperty]
        private string _activeProfileIcon = "⚙️";

        [ObservableProperty]
        private string _activeProfileBadge = "RECOMMENDED";

        [ObservableProperty]
        private string _activeProfileDescription = "Best balance of gaming performance and stability";

        [ObservableProperty]
        private string _activeProfileSafety = "Safe & Reversible";

        [ObservableProperty]
        private string _activeProfileColor = "#3B82F6";

        [ObservableProperty]
        private int _activeProfileTweaksCount = 2;

        [ObservableProperty]
        private bool _isOfficeProfileActive = false;

        [ObservableProperty]
        private bool _isBalancedProfileActive = true;

        [ObservableProperty]
        private bool _isGamingProfileActive = false;

        [ObservableProperty]
        private string _profileOfficeButtonText = "🏢 Office / Stability";

        [ObservableProperty]
        private string _profileBalancedButtonText = "⚙️ Balanced Gaming";

        [ObservableProperty]
        private string _profileGamingButtonText = "🎮 E-Sports Competitive";

        [ObservableProperty]
        private string _applyActiveProfileButtonText = "✨ Apply Active Profile";

        [ObservableProperty]
        private string _presetsPopupTitle = "Presets";

        [ObservableProperty]
        private string _presetsPopupSubtitle = "Detected OS:";

        [ObservableProperty]
        private string _presetsHeaderBadge = "PRESETS";

        [ObservableProperty]
        private string _presetsDetectedOsBadge = "WINDOWS";

        [ObservableProperty]
        private string _presetOfficeTitle = "Office & Stability";
    }
}
