using RecoilOptimizer.Security;

namespace RecoilOptimizer.Tests;

public class SecurityTests
{
    [Theory]
    [InlineData("CC 4C 8B D1", true, "SoftwareBreakpoint_Int3")]
    [InlineData("E9 10 20 30 40", true, "RelativeJmp_0xE9")]
    [InlineData("EB 05 90 90", true, "ShortJmp_0xEB")]
    [InlineData("FF 25 00 00 00 00 11 22 33 44 55 66 77 88", true, "IndirectJmp14Byte_0xFF25")]
    [InlineData("48 B8 11 22 33 44 55 66 77 88 FF E0", true, "MovRaxJmpRax_12Byte")]
    [InlineData("49 BB 11 22 33 44 55 66 77 88 41 FF E3", true, "MovR11JmpR11_13Byte")]
    [InlineData("4C 8B D1 B8 0F 00 00 00 F6 04 25 08 03 FE 7F 01", false, "Clean")]
    [InlineData("FF 25 01 00 00 00", false, "Clean")]
    [InlineData("", false, "Clean")]
    public void ClassifyPrelude_RecognisesEachDetourPattern(string hex, bool hooked, string type)
    {
        byte[] bytes = Convert.FromHexString(hex.Replace(" ", ""));

        Assert.Equal(hooked, ApiIntegrityGuard.ClassifyPrelude(bytes, out string hookType));
        Assert.Equal(type, hookType);
    }
}
