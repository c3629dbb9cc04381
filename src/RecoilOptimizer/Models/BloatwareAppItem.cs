/*
 * Holds one listed package or service as bindable state. The toolkit's source generator turns each
 * annotated private field into a public property that raises change notifications, such as
 * _riskLevel becoming RiskLevel, which is why the class must be partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace RecoilOptimizer.Models
{
    /// <summary>
    /// Represents a detectable Windows 11 package, provisioned app, or background service.
    /// </summary>
    public partial class BloatwareAppItem : ObservableObject
    {
        // Properties with Attribute [ObservableProperty] produce PascalCase properties automatically:
        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _packageName = string.Empty;

        [ObservableProperty]
        private string _fullPackageName = string.Empty;

        [ObservableProperty]
        private string _publisher = "Microsoft Corporation";

        [ObservableProperty]
        private string _version = "N/A";

        [ObservableProperty]
        private string _category = "General";

        /// <summary>
        /// With no initializer, RiskLevel starts at the enum's zero value, while RiskBadge and
        /// RiskColor keep their own fixed defaults; nothing here keeps the three in step.
        /// </summary>
        [ObservableProperty]
        private BloatwareRiskLevel _riskLevel;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private string _riskBadge = "SEGURO";

        [ObservableProperty]
        private string _riskColor = "#10B981";

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// A new entry starts installed and visible, and not selected, processing, removed or
        /// protected.
        /// </summary>
        [ObservableProperty]
        private bool _isInstalled = true;

        [ObservableProperty]
        private bool _isProcessing;

        [ObservableProperty]
        private bool _isRemoved;

        [ObservableProperty]
        private bool _isProtected;

        [ObservableProperty]
        private string _sizeEstimate = "N/A";

        [ObservableProperty]
        private bool _isVisible = true;
    }
}
