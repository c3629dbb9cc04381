using System;
using Microsoft.Win32;

namespace RecoilOptimizer.Services;

/// <summary>
/// Error de una operación estricta sobre el registro (escritura o eliminación), con la clave y el valor afectados.
/// </summary>
public class RegistryOperationException : Exception
{
    public RegistryOperationException(RegistryHive hive, string subKeyPath, string valueName, string operation, Exception inner)
        : base($"Fallo de {operation} en {hive}\\{subKeyPath}\\{valueName}: {inner.Message}", inner)
    {
    }
}
