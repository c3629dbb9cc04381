using RecoilOptimizer.Models;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.Tests;

public class ProfilePortabilityServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("recoil-profile").FullName;
    private readonly List<string> _logs = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static TweakItem Tweak(string id, bool enabled, bool compatible = true) =>
        new() { Id = id, IsEnabled = enabled, IsCompatible = compatible };

    [Fact]
    public async Task ExportThenImport_RoundTripsNameEnabledTweaksAndHardware()
    {
        var service = new ProfilePortabilityService(_logs.Add);
        string file = Path.Combine(_dir, "Gaming_Export.recoil");

        Assert.True(await service.ExportProfileAsync(file, "Gaming Extremo",
            new[] { Tweak("a", true), Tweak("b", false), Tweak("c", true) }, new HardwareScanResult { CpuModel = "Ryzen 7 7800X3D" }));
        var package = await service.ImportProfileAsync(file);

        Assert.NotNull(package);
        Assert.Equal("Gaming Extremo", package.ProfileName);
        Assert.Equal(new[] { "a", "c" }, package.EnabledTweakIds);
        Assert.Equal("Ryzen 7 7800X3D", package.Hardware?.CpuModel);
    }

    [Fact]
    public void ApplyImportedProfile_EnablesMatchingTweaksAndCountsUnknownOrIncompatibleAsSkipped()
    {
        var service = new ProfilePortabilityService(_logs.Add);
        var package = new RecoilExportPackage { ProfileName = "P", EnabledTweakIds = new() { "a", "c", "x" } };
        var a = Tweak("a", false);
        var c = Tweak("c", false, compatible: false);
        var d = Tweak("d", true);

        Assert.True(service.ApplyImportedProfile(package, new[] { a, c, d }, out int applied, out int skipped));

        Assert.Equal((1, 2), (applied, skipped));
        Assert.Equal((true, false, false), (a.IsEnabled, c.IsEnabled, d.IsEnabled));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not json at all")]
    [InlineData("{\"Theme\":\"Graphite\"}")]
    public async Task ImportProfile_GivesNullForAMissingFileOrOneThatIsNotAPackage(string? content)
    {
        string file = Path.Combine(_dir, "in.recoil");
        if (content != null) File.WriteAllText(file, content);

        Assert.Null(await new ProfilePortabilityService(_logs.Add).ImportProfileAsync(file));
        Assert.Single(_logs);
    }
}
