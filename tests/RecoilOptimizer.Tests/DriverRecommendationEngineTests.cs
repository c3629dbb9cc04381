using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Tests;

public class DriverRecommendationEngineTests
{
    private static readonly WindowsEnvironmentReport Win11 = new(false, false, "Windows 11 Pro");

    private static DriverDeviceItem Evaluate(DriverDeviceItem device, DriverEvaluationContext? context)
    {
        new DriverRecommendationEngine().EvaluateRecommendations(new[] { device }, context!);
        return device;
    }

    private static DriverEvaluationContext Context(string cpu = "", double ramGb = 16, bool laptop = false, string lang = "EN") =>
        new(cpu, ramGb, laptop, Win11, lang);

    [Theory]
    [InlineData(@"ACPI\PNP0C0A\1", false, false, DriverRecommendation.RecommendedDisable)]
    [InlineData(@"ACPI\PNP0C0A\1", false, true, DriverRecommendation.RecommendedKeepDisabled)]
    [InlineData(@"ACPI\PNP0C0A\1", true, false, DriverRecommendation.RecommendedKeepEnabled)]
    [InlineData(@"HID\HID_DEVICE_UP:0020_U:0041", false, false, DriverRecommendation.RecommendedDisable)]
    [InlineData(@"HID\HID_DEVICE_UP:0020_U:0041", true, false, DriverRecommendation.RecommendedKeepEnabled)]
    public void BatteriesAndSensors_AreDisabledOnDesktops_AndKeptOnLaptops(string hardwareId, bool laptop, bool disabled, DriverRecommendation expected)
    {
        var device = Evaluate(new DriverDeviceItem { HardwareId = hardwareId, DeviceName = "ACPI device", IsDisabled = disabled }, Context(laptop: laptop));

        Assert.Equal(expected, device.Recommendation);
        Assert.True(device.HasRecommendation);
    }

    [Fact]
    public void AcpiManagementInterface_IsNoSensor_AndGetsNoDisableAdvice()
    {
        var device = Evaluate(new DriverDeviceItem { HardwareId = @"ACPI\PNP0C14\0", DeviceName = "Microsoft Windows Management Interface for ACPI" }, Context());

        Assert.NotEqual(DriverRecommendation.RecommendedDisable, device.Recommendation);
    }

    [Theory]
    [InlineData(4.0, true)]
    [InlineData(16.0, false)]
    [InlineData(0.0, false)] // RAM desconocida: sin alerta
    public void LowRam_AddsTheNonPagedPoolAlert_ToStorageSpacesAndVmBus(double ramGb, bool expectAlert)
    {
        var device = Evaluate(new DriverDeviceItem { HardwareId = @"ROOT\VMBUS\0000", DeviceName = "Microsoft Hyper-V Virtual Machine Bus" }, Context(ramGb: ramGb));

        Assert.Equal(DriverRecommendation.RecommendedDisable, device.Recommendation);
        Assert.Equal(expectAlert, device.EnglishRecommendationReason.Contains("less than 8GB RAM"));
    }

    [Theory]
    [InlineData("Intel(R) Celeron(R) N4020 CPU @ 1.10GHz", true)]
    [InlineData("Intel(R) N100", true)]
    [InlineData("AMD Ryzen 3 3200G with Radeon Vega Graphics", true)]
    [InlineData("Intel(R) Core(TM) i3-10100F CPU @ 3.60GHz", true)]
    [InlineData("", false)]
    public void LowPowerCpu_AddsTheVbsPenaltyAlert_ToHypervisorDevices(string cpu, bool expectAlert)
    {
        var device = Evaluate(new DriverDeviceItem { HardwareId = @"ROOT\HVSERVICE\0000", DeviceName = "Hyper-V Hypervisor Service", IsDisabled = true }, Context(cpu: cpu));

        Assert.Equal(DriverRecommendation.RecommendedKeepDisabled, device.Recommendation);
        Assert.Equal(expectAlert, device.EnglishRecommendationReason.Contains("Hardware Alert"));
    }

    [Theory]
    [InlineData("EN", "⚡ RECOMMEND DISABLE", "Recommended to disable. HPET")]
    [InlineData("ES", "⚡ RECOMENDADO DESACTIVAR", "Recomendado desactivar. El temporizador HPET")]
    [InlineData(null, "⚡ RECOMENDADO DESACTIVAR", "Recomendado desactivar. El temporizador HPET")]
    public void Texts_FollowTheContextLanguage_SpanishWithoutContext(string? lang, string badge, string reasonStart)
    {
        var device = Evaluate(new DriverDeviceItem { HardwareId = @"ACPI\PNP0103\0", DeviceName = "High Precision Event Timer" },
            lang == null ? null : Context(lang: lang));

        Assert.Equal(badge, device.RecommendationBadgeText);
        Assert.StartsWith(reasonStart, device.RecommendationReason);
    }
}
