using System;

namespace RecoilOptimizer.Security;

/// <summary>
/// Protected storage of sensitive payloads.
/// </summary>
public interface IPayloadVault
{
}

public sealed class PayloadVault : IPayloadVault
{
    public PayloadVault(Action<string>? logger)
    {
    }
}
