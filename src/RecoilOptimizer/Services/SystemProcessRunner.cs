using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using RecoilOptimizer.Services.Abstract;

namespace RecoilOptimizer.Services;

/// <summary>
/// Ejecuta procesos externos (pnputil, schtasks, sc, powercfg, netsh...) ocultos, capturando su salida.
/// Al vencer el timeout se mata el árbol del proceso.
/// </summary>
public sealed class SystemProcessRunner : IProcessRunner
{
    public async Task<ProcessRunResult> RunAsync(string fileName, string arguments, int timeoutMs = 10000, CancellationToken cancellationToken = default)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };

        process.Start();
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCts.CancelAfter(timeoutMs);
        bool timedOut = false;
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            timedOut = true;
        }

        string stdout = await stdoutTask.ConfigureAwait(false);
        string stderr = await stderrTask.ConfigureAwait(false);
        return new ProcessRunResult(timedOut ? -1 : process.ExitCode, stdout, stderr);
    }

    public ProcessRunResult Run(string fileName, string arguments, int timeoutMs = 10000) =>
        RunAsync(fileName, arguments, timeoutMs).GetAwaiter().GetResult();
}
