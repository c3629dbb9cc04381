using System;
using System.Linq;
using System.Windows;
using RecoilOptimizer.Security;
using RecoilOptimizer.Services.Verification;
using RecoilOptimizer.ViewModels;
using RecoilOptimizer.Views;

namespace RecoilOptimizer
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Modo tester por consola (--tester, --tester-matrix, --tester-profile=<clave>): sin ventana
            if (e.Args.Any(a => a.StartsWith("--tester", StringComparison.OrdinalIgnoreCase)))
            {
                int exitCode = await RecoilSystemTester.RunCliAsync(e.Args);
                Shutdown(exitCode);
                return;
            }

            ApiIntegrityGuard.EnforceStartupApiIntegrity();

            // Splash con el pre-escaneo de hardware, luego la ventana principal
            var splashViewModel = new SplashScreenViewModel();
            var splash = new SplashWindow { DataContext = splashViewModel };
            splash.Show();
            await splashViewModel.RunScanSequenceAsync();

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
            splash.Close();
        }
    }
}
