using System.Security.Cryptography;
using System.Text;
using RecoilOptimizer.Services.Agents;

namespace RecoilOptimizer.Tests;

public class RollbackGuardianAgentTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("recoil-rollback").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private const string Snapshot = """
        Windows Registry Editor Version 5.00

        ; Recoil pre-flight snapshot
        [HKEY_LOCAL_MACHINE\SOFTWARE\Recoil]
        "Dword"=dword:0000001a
        "Qword"=hex(b):01,00,00,00,00,00,00,00
        "Text"="C:\\Games\\\"x\""
        "Expand"=hex(2):25,00,41,00,25,00,00,00
        "Multi"=hex(7):61,00,00,00,62,00,00,00,00,00
        "Bin"=hex:de,ad,\
          be,ef
        "Gone"=-

        [HKEY_CURRENT_USER\Software\Recoil]
        @="default"

        [-HKEY_CURRENT_USER\Software\Recoil\Old]
        """;

    [Fact]
    public void RestoreSnapshot_ReplaysEveryValueKind_ThroughTheRegistryService()
    {
        var registry = new RecordingRegistry();
        var agent = new RollbackGuardianAgent(registry, _dir);
        string file = Path.Combine(_dir, "preflight_1.reg");
        File.WriteAllText(file, Snapshot, Encoding.Unicode);

        Assert.True(agent.RestoreSnapshot(file));

        Assert.Equal(new[]
        {
            @"write DWord LocalMachine\SOFTWARE\Recoil\Dword=26",
            @"write QWord LocalMachine\SOFTWARE\Recoil\Qword=1",
            @"write String LocalMachine\SOFTWARE\Recoil\Text=C:\Games\""x""",
            @"write ExpandString LocalMachine\SOFTWARE\Recoil\Expand=%A%",
            @"write MultiString LocalMachine\SOFTWARE\Recoil\Multi=a|b",
            @"write Binary LocalMachine\SOFTWARE\Recoil\Bin=DEADBEEF",
            @"delete LocalMachine\SOFTWARE\Recoil\Gone",
            @"write String CurrentUser\Software\Recoil\=default",
            @"deletekey CurrentUser\Software\Recoil\Old",
        }, registry.Calls);
    }

    [Fact]
    public void RestoreSnapshot_RefusesASnapshotWhoseHashDoesNotMatch()
    {
        var registry = new RecordingRegistry();
        var agent = new RollbackGuardianAgent(registry, _dir);
        string file = Path.Combine(_dir, "preflight_2.reg");
        File.WriteAllText(file, Snapshot, Encoding.Unicode);
        File.WriteAllText(Path.ChangeExtension(file, ".sha256"), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other"))));

        Assert.False(agent.RestoreSnapshot(file));
        Assert.Empty(registry.Calls);

        File.WriteAllText(Path.ChangeExtension(file, ".sha256"), agent.ComputeSha256(file));
        Assert.True(agent.RestoreSnapshot(file));
    }
}
