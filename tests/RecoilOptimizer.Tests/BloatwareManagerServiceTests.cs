using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Tests;

public class BloatwareManagerServiceTests
{
    private const string AppxJson = """
        [{"Name":"Microsoft.BingNews","PackageFullName":"Microsoft.BingNews_4.55.62231.0_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US","Version":"4.55.62231.0","IsFramework":false,"NonRemovable":false,"SignatureKind":3},
         {"Name":"Microsoft.XboxGamingOverlay","PackageFullName":"Microsoft.XboxGamingOverlay_7.124.5142.0_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft Corporation, O=Microsoft Corporation","Version":"7.124.5142.0","IsFramework":false,"NonRemovable":false,"SignatureKind":3},
         {"Name":"AD2F1837.HPJumpStarts","PackageFullName":"AD2F1837.HPJumpStarts_1.0.0.0_x64__v10z8vjag6ke6","Publisher":"CN=ED346674-0FA1-4272-85CE-3187C9C86E26","Version":"1.0.0.0","IsFramework":false,"NonRemovable":false,"SignatureKind":3},
         {"Name":"Microsoft.WindowsStore","PackageFullName":"Microsoft.WindowsStore_22409.1401.5.0_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft Corporation","Version":"22409.1401.5.0","IsFramework":false,"NonRemovable":false,"SignatureKind":3},
         {"Name":"Microsoft.VCLibs.140.00","PackageFullName":"Microsoft.VCLibs.140.00_14.0.33519.0_x64__8wekyb3d8bbwe","Publisher":"CN=Microsoft Corporation","Version":"14.0.33519.0","IsFramework":true,"NonRemovable":false,"SignatureKind":3},
         {"Name":"Microsoft.Windows.PeopleExperienceHost","PackageFullName":"Microsoft.Windows.PeopleExperienceHost_10.0.22621.1_neutral_neutral_cw5n1h2txyewy","Publisher":"CN=Microsoft Windows","Version":"10.0.22621.1","IsFramework":false,"NonRemovable":true,"SignatureKind":4}]
        """;

    private static BloatwareAppItem App(string name, bool isProtected = false) =>
        new() { Name = name, PackageName = name, FullPackageName = name + "_1.0_x64__8wekyb3d8bbwe", IsProtected = isProtected };

    [Fact]
    public async Task Scan_ClassifiesTheAppxPackages_ByRiskCategoryAndProtection()
    {
        var runner = new ScriptedProcessRunner((_, _) => new ProcessRunResult(0, AppxJson, string.Empty));
        var service = new BloatwareManagerService(runner, new FakeSystemUtilities());
        var steps = new List<int>();

        var apps = (await service.ScanInstalledAppsAsync((percent, _) => steps.Add(percent))).ToDictionary(a => a.PackageName);

        Assert.Contains("Get-AppxPackage", Assert.Single(runner.Calls));
        Assert.Equal(100, steps.Last());
        Assert.Equal(6, apps.Count);

        var news = apps["Microsoft.BingNews"];
        Assert.Equal(("Microsoft Bing", BloatwareRiskLevel.Safe, "SEGURO", false), (news.Category, news.RiskLevel, news.RiskBadge, news.IsProtected));
        Assert.Equal(("Microsoft Corporation", "4.55.62231.0"), (news.Publisher, news.Version));
        Assert.Equal(("Xbox", BloatwareRiskLevel.Moderate, false), (apps["Microsoft.XboxGamingOverlay"].Category, apps["Microsoft.XboxGamingOverlay"].RiskLevel, apps["Microsoft.XboxGamingOverlay"].IsProtected));
        var oem = apps["AD2F1837.HPJumpStarts"];
        Assert.Equal(("HP Jump Starts", "General", BloatwareRiskLevel.Moderate, false), (oem.Name, oem.Category, oem.RiskLevel, oem.IsProtected));
        foreach (var system in new[] { "Microsoft.WindowsStore", "Microsoft.VCLibs.140.00", "Microsoft.Windows.PeopleExperienceHost" })
        {
            Assert.Equal(("Sistema", BloatwareRiskLevel.Critical, true), (apps[system].Category, apps[system].RiskLevel, apps[system].IsProtected));
        }
    }

    [Fact]
    public async Task Uninstall_RefusesAProtectedApp_WithoutRunningAnything()
    {
        var runner = new ScriptedProcessRunner();
        var store = App("Microsoft.WindowsStore", isProtected: true);

        Assert.False(await new BloatwareManagerService(runner, new FakeSystemUtilities()).UninstallAppAsync(store));

        Assert.Empty(runner.Calls);
        Assert.True(store.IsInstalled);
    }

    [Fact]
    public async Task Batch_CountsSuccessesAndFailures_AndMarksOnlyTheRemovedApps()
    {
        var runner = new ScriptedProcessRunner((_, args) => args.Contains("Microsoft.BingNews_")
            ? new ProcessRunResult(0, string.Empty, string.Empty)
            : new ProcessRunResult(1, string.Empty, "Remove-AppxPackage : Deployment failed with HRESULT: 0x80073CFA"));
        var news = App("Microsoft.BingNews");
        var solitaire = App("Microsoft.MicrosoftSolitaireCollection");
        var store = App("Microsoft.WindowsStore", isProtected: true);

        var (success, failure) = await new BloatwareManagerService(runner, new FakeSystemUtilities()).UninstallBatchAsync(new() { news, solitaire, store });

        Assert.Equal((1, 2), (success, failure));
        Assert.Equal(2, runner.Calls.Count);
        Assert.All(runner.Calls, c => Assert.Contains("Remove-AppxPackage -Package 'Microsoft.", c));
        Assert.Equal((false, true), (news.IsInstalled, news.IsRemoved));
        Assert.Equal((true, false), (solitaire.IsInstalled, solitaire.IsRemoved));
    }
}
