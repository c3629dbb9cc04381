/*
 * Keeps the main view model's progress counter as a bindable value that callers raise one step at
 * a time.
 */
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
        /// <summary>
        /// The toolkit's source generator turns this field into a public ProgressValue property
        /// whose setter raises change notifications.
        /// </summary>
        [ObservableProperty]
        private double _progressValue;

        private void AdvanceProgress()
        {
            // This goes through the generated property rather than the field, so bindings are told
            // of each change; every call adds one, for example 3 to 4, and nothing here caps it.
            this.ProgressValue++;
        }

    }
}
