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
    }

    [Fact]
    public void Run_KillsAProcessPastItsTimeout_AndReportsIt()
    {
        // El proceso escribe su PID antes de dormir 30 s.
        var (file, args, timeoutMs) = OperatingSystem.IsWindows()
            ? ("powershell.exe", "-NoProfile -Command \"$PID; Start-Sleep -Seconds 30\"", 5000)
            : ("/bin/sh", "-c \"echo $$; exec sleep 30\"", 500);
        var watch = Stopwatch.StartNew();
        var result = new SystemProcessRunner().Run(file, args, timeoutMs);

        Assert.NotEqual(0, result.ExitCode);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
        Assert.True(HasExited(int.Parse(result.StandardOutput.Trim())));
    }

    private static bool HasExited(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.HasExited;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }
}
