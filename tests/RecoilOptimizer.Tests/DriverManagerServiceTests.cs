using RecoilOptimizer.Models;
using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Tests;

public class DriverManagerServiceTests
{
    [Fact]
    public async Task SentinelTask_IsCreatedMonthlyAsSystem_AndDeleted_SucceedingOnlyOnExitCodeZero()
    {
        int exitCode = 0;
        var runner = new ScriptedProcessRunner((_, _) => new ProcessRunResult(exitCode, string.Empty, string.Empty));
        var service = new DriverManagerService(runner);

        Assert.True(await service.EnableDriverSentinelTaskAsync(true));
        exitCode = 1;
        Assert.False(await service.EnableDriverSentinelTaskAsync(false));

        Assert.Equal(2, runner.Calls.Count);
        Assert.StartsWith("schtasks.exe /create /tn \"RecoilOptimizer_WHQLSentinel\"", runner.Calls[0]);
        Assert.Contains("Win32_PnPSignedDriver", runner.Calls[0]);
        Assert.EndsWith("/sc monthly /ru \"SYSTEM\" /f", runner.Calls[0]);
        Assert.Equal("schtasks.exe /delete /tn \"RecoilOptimizer_WHQLSentinel\" /f", runner.Calls[1]);
    }

    [Fact]
    public async Task EnableDriver_WhenPnputilAndEnablePnpDeviceBothFail_ReturnsFalseAndLeavesDeviceDisabled()
    {
        var runner = new ScriptedProcessRunner((_, _) => new ProcessRunResult(1, "Failed to enable device.", string.Empty));
        var device = new DriverDeviceItem { DeviceName = "Wi-Fi", HardwareId = @"PCI\VEN_8086&DEV_2723", IsDisabled = true };

        Assert.False(await new DriverManagerService(runner).EnableDriverAsync(device));

        Assert.True(device.IsDisabled);
        Assert.Equal(2, runner.Calls.Count);
        Assert.StartsWith("pnputil.exe /enable-device", runner.Calls[0]);
        Assert.Contains("Enable-PnpDevice", runner.Calls[1]);
    }

    [Fact]
    public async Task RollbackDriver_WhenNoBackedUpInfReinstalls_ReturnsFalseAndLeavesTheDeviceUnreverted()
    {
        string backup = Directory.CreateTempSubdirectory("recoil-driver").FullName;
        File.WriteAllText(Path.Combine(backup, "oem7.inf"), "[Version]");
        var runner = new ScriptedProcessRunner((_, _) => new ProcessRunResult(1, "Failed to install the driver.", string.Empty));
        var failing = new DriverDeviceItem { DeviceName = "Wi-Fi", HasBackup = true, BackupPath = backup, Status = "Al Día" };
        var noFolder = new DriverDeviceItem { DeviceName = "Audio", HasBackup = true, BackupPath = Path.Combine(backup, "missing"), Status = "Al Día" };

        Assert.False(await new DriverManagerService(runner).RollbackDriverAsync(failing));
        Assert.False(await new DriverManagerService(runner).RollbackDriverAsync(noFolder));

        Assert.Equal("Al Día", failing.Status);
        Assert.Equal("Al Día", noFolder.Status);
        Assert.Contains("/add-driver", Assert.Single(runner.Calls));
        Directory.Delete(backup, recursive: true);
    }

    [Fact]
    public async Task VerifyDriverSignature_WithoutAReadableSignature_ReportsTheDriverUnverified()
    {
        string backup = Directory.CreateTempSubdirectory("recoil-driver").FullName;
        File.WriteAllText(Path.Combine(backup, "unsigned.sys"), "not a signed image");
        var unsigned = new DriverDeviceItem { DeviceName = "Wi-Fi", BackupPath = backup };
        var noFile = new DriverDeviceItem { DeviceName = "Audio" };
        var service = new DriverManagerService(new ScriptedProcessRunner());

        Assert.False(await service.VerifyDriverSignatureAsync(unsigned));
        Assert.False(await service.VerifyDriverSignatureAsync(noFile));

        Assert.False(unsigned.IsSignatureVerified);
        Assert.False(noFile.IsSignatureVerified);
        Assert.DoesNotContain("✓", noFile.SignatureStatus);
        Directory.Delete(backup, recursive: true);
    }
}
