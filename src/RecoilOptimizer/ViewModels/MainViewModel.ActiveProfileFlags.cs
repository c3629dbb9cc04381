/*
 * Adds two profile flags to the main view model; the toolkit generator turns each field into a
 * property that raises change notifications.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Starts false, so IsOfficeProfileActive reports the office profile as inactive until it
        /// is set.
        /// </summary>
        [ObservableProperty]
        private bool _isOfficeProfileActive = false;

        /// <summary>
        /// Starts true, so at construction the balanced flag is set while the office flag is not.
        /// </summary>
        [ObservableProperty]
        private bool _isBalancedProfileActive = true;

    }
}
