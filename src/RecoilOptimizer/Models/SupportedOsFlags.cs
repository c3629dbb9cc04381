using System;

namespace RecoilOptimizer.Models;

/// <summary>
/// Versiones de Windows en las que un tweak es compatible. Cada combinación usada tiene su propio valor
/// porque el código las compara con ==.
/// </summary>
[Flags]
public enum SupportedOsFlags
{
    None = 0,
    Windows7_Only = 1,
    Windows8_Only = 2,
    Windows10_Only = 4,
    Windows11_Only = 8,
    Windows10_Plus = Windows10_Only | Windows11_Only,
    Windows8_Plus = Windows8_Only | Windows10_Plus,
    AllWindows = Windows7_Only | Windows8_Plus
}
