using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RecoilOptimizer.Security;

/// <summary>
/// Background detection of debuggers and reverse-engineering / traffic-analysis tools.
/// </summary>
public interface IAntiAnalysisSentinel
{
    void Start();
}

public sealed class AntiAnalysisSentinel : IAntiAnalysisSentinel
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(30);

    private static readonly HashSet<string> AnalysisProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "x64dbg", "x32dbg", "x96dbg", "ollydbg", "windbg", "ida", "ida64", "idaq", "idaq64", "idag", "idag64",
        "ghidra", "ghidrarun", "dnspy", "dnspy-x86", "ilspy", "processhacker", "systeminformer",
        "wireshark", "fiddler", "fiddler everywhere", "httpdebuggerui", "cheatengine",
        "cheatengine-x86_64", "cheatengine-i386", "cheatengine-x86_64-sse4-avx2"
    };

    // Tools that run under a generic host process (e.g. Ghidra under javaw) are recognised by window title.
    private static readonly string[] AnalysisWindowTitles =
    {
        "x64dbg", "x32dbg", "OllyDbg", "Ghidra", "dnSpy", "Process Hacker", "Cheat Engine"
    };

    private readonly Action<string> _logger;
    private readonly object _gate = new();
    private Timer? _timer;
    private string? _lastReported;

    public AntiAnalysisSentinel(Action<string> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        lock (_gate)
        {
            _timer ??= new Timer(_ => Scan(), null, TimeSpan.Zero, ScanInterval);
        }
    }

    private void Scan()
    {
        AnalysisToolDetectionResult result;
        try
        {
            result = DetectAnalysisTools();
        }
        catch (Exception ex)
        {
            _logger($"[SECURITY] Error en el sensor anti-análisis: {ex.Message}");
            return;
        }

        lock (_gate)
        {
            string? key = result.ToolDetected ? $"{result.DetectedProcessName}|{result.DetectedProcessId}" : null;
            if (key == _lastReported) return;
            _lastReported = key;
        }

        if (result.ToolDetected)
        {
            string title = string.IsNullOrEmpty(result.DetectedWindowTitle) ? string.Empty : $" — \"{result.DetectedWindowTitle}\"";
            _logger($"[SECURITY] Herramienta de análisis detectada: {result.DetectedProcessName} (PID {result.DetectedProcessId}){title}");
        }
    }

    private static AnalysisToolDetectionResult DetectAnalysisTools()
    {
        if (Debugger.IsAttached)
        {
            return new AnalysisToolDetectionResult(true, "Debugger (attached)", Environment.ProcessId, null);
        }

        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                string name;
                string title;
                try
                {
                    name = process.ProcessName;
                    title = process.MainWindowTitle;
                }
                catch
                {
                    continue; // exited or access denied
                }

                if (AnalysisProcessNames.Contains(name)
                    || AnalysisWindowTitles.Any(t => title.Contains(t, StringComparison.OrdinalIgnoreCase)))
                {
                    return new AnalysisToolDetectionResult(true, name, process.Id, string.IsNullOrEmpty(title) ? null : title);
                }
            }
        }
        finally
        {
            foreach (Process process in processes) process.Dispose();
        }

        return new AnalysisToolDetectionResult(false, null, null, null);
    }
}
