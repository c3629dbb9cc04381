namespace RecoilOptimizer.Services.Abstract;

/// <summary>
/// Resultado de ejecutar un proceso externo: código de salida y salida capturada.
/// </summary>
public record ProcessRunResult(int ExitCode, string StandardOutput, string StandardError);
