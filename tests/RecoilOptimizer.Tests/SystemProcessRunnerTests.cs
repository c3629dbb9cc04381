using System.Diagnostics;
using RecoilOptimizer.Services;

namespace RecoilOptimizer.Tests;

public class SystemProcessRunnerTests
{
    private static (string File, string Args) Shell(string script) =>
        OperatingSystem.IsWindows() ? ("cmd.exe", $"/c {script}") : ("/bin/sh", $"-c \"{script}\"");

    [Fact]
    public async Task RunAsync_CapturesOutputAndExitCode()
    {
        var (file, args) = Shell("echo recoil && exit 3");
        var result = await new SystemProcessRunner().RunAsync(file, args);

        Assert.Equal(3, result.ExitCode);
        Assert.Contains("recoil", result.StandardOutput);
        Assert.False(result.TimedOut);
    }

    [Fact]
    public void Run_KillsAProcessPastItsTimeout_AndReportsIt()
    {
        var (file, args) = OperatingSystem.IsWindows() ? ("ping.exe", "-n 30 127.0.0.1") : ("sleep", "30");
        var watch = Stopwatch.StartNew();
        var result = new SystemProcessRunner().Run(file, args, timeoutMs: 500);

        Assert.True(result.TimedOut);
        Assert.NotEqual(0, result.ExitCode);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }
}
