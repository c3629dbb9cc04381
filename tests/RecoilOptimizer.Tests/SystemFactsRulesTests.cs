using RecoilOptimizer.Services;
using RecoilOptimizer.Services.Abstract;
using RecoilOptimizer.Services.Agents;
using Arch = RecoilOptimizer.Services.Agents.HardwareTopologyAgent.CpuArchitectureType;

namespace RecoilOptimizer.Tests;

public class SystemFactsRulesTests
{
    [Theory]
    [InlineData("12th Gen Intel(R) Core(TM) i7-12700K", Arch.IntelHybridArchitecture, "Intel Hybrid")]
    [InlineData("AMD Ryzen 9 7950X3D 16-Core Processor", Arch.Amd3dVCacheDualCcd, "AMD X3D Dual-CCD")]
    [InlineData("AMD Ryzen 7 7800X3D 8-Core Processor", Arch.Amd3dVCacheSingleCcd, "AMD X3D Single-CCD")]
    [InlineData("AMD Ryzen 7 5800X 8-Core Processor", Arch.Standard, "Standard Topology")]
    [InlineData(null, Arch.Standard, "Standard Topology")]
    public void Topology_ClassifiesTheCpuAndRecommends(string? cpu, Arch expected, string recommendation)
    {
        var agent = new HardwareTopologyAgent(null);

        Assert.Equal(expected, agent.DetectArchitecture(cpu));
        Assert.StartsWith(recommendation, agent.GetTopologyRecommendation(cpu!));
    }

    [Theory]
    [InlineData("AMD Ryzen 9 7945HX3D with Radeon Graphics", 0, 0, true)]
    [InlineData("AMD Ryzen 7 7800X3D", 0, 32, true)]
    [InlineData("AMD Ryzen 7 9800X3D 8-Core Processor", 8, 16, false)]
    [InlineData("AMD Ryzen 9 7950X 16-Core Processor", 16, 32, false)]
    public void Consensus_RecognisesDualCcdX3d(string cpu, int cores, int threads, bool expected) =>
        Assert.Equal(expected, HardwareConsensusDetector.IsAmdDualCcdX3d(cpu, cores, threads));

    [Theory]
    [InlineData("12th Gen Intel(R) Core(TM) i5-12600K", true)]
    [InlineData("Intel(R) Core(TM) Ultra 7 155H", true)]
    [InlineData("12th Gen Intel(R) Core(TM) i5-1235U", true)]
    [InlineData("13th Gen Intel(R) Core(TM) i5-13400", true)]
    [InlineData("13th Gen Intel(R) Core(TM) i3-13100", false)]
    [InlineData("12th Gen Intel(R) Core(TM) i5-12400", false)]
    [InlineData("11th Gen Intel(R) Core(TM) i7-11700K @ 3.60GHz", false)]
    [InlineData("Intel(R) N100", false)]
    public void Consensus_RecognisesIntelHybrid(string cpu, bool expected) =>
        Assert.Equal(expected, HardwareConsensusDetector.IsIntelHybridCpu(cpu));

    [Theory]
    [InlineData("Microsoft Basic Display Adapter", true)]
    [InlineData("NVIDIA GeForce RTX 4070", false)]
    [InlineData("", false)]
    public void Consensus_RecognisesVirtualDisplays(string gpu, bool expected) =>
        Assert.Equal(expected, HardwareConsensusDetector.IsVirtualDisplay(gpu));

    [Theory]
    [InlineData(19, "ES", "⚡ 19 µs | Jitter Mínimo")]
    [InlineData(20, "EN", "✅ 20 µs | Low Jitter")]
    [InlineData(49, "ES", "✅ 49 µs | Jitter Bajo")]
    [InlineData(50, "EN", "⚠️ 50 µs | Moderate Jitter")]
    [InlineData(99, "ES", "⚠️ 99 µs | Jitter Moderado")]
    [InlineData(100, "EN", "🔥 100 µs | High Jitter")]
    [InlineData(100, "ES", "🔥 100 µs | Jitter Alto")]
    public void JitterStatus_ChangesAtItsThresholds_InBothLanguages(int jitter, string language, string expected) =>
        Assert.Equal(expected, LatencyWatchdogAgent.FormatJitterStatus(jitter, language));

    [Theory]
    [InlineData("RpcSs")]
    [InlineData("winmgmt")]
    public async Task ServiceManager_RefusesAProtectedService(string service)
    {
        var runner = new ScriptedProcessRunner();
        var manager = new ServiceManager(runner);

        Assert.False(await manager.StopAndDisableServiceAsync(service));
        Assert.Empty(runner.Calls);
        Assert.False(manager.IsProtectedService("DiagTrack"));
    }

    [Theory]
    [InlineData("RekOS", "powercfg /setactive 0d9e5b2a-1111-2222-3333-444455556666")]
    [InlineData("381b4222", "powercfg /setactive 381b4222-f694-41f0-9685-ff5bb260df2e")]
    [InlineData("Ultimate", null)]
    public void PowerPlan_IsActivatedByGuidOrName_FromLocalisedPowercfgOutput(string pattern, string? expectedCall)
    {
        const string list = """
            Planes de energía existentes (* Activo)
            -----------------------------------
            GUID del plan de energía: 381b4222-f694-41f0-9685-ff5bb260df2e  (Equilibrado) *
            GUID del plan de energía: 8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c  (Alto rendimiento)
            GUID del plan de energía: 0d9e5b2a-1111-2222-3333-444455556666  (RekOS Extreme)
            """;
        var runner = new ScriptedProcessRunner((_, args) => new ProcessRunResult(0, args == "/list" ? list : string.Empty, string.Empty));

        bool activated = new SystemUtilities(runner).ActivatePowerPlanByRegex(pattern);

        Assert.Equal(expectedCall != null, activated);
        Assert.Equal(expectedCall, runner.Calls.Skip(1).SingleOrDefault());
    }

    [Fact]
    public void Governor_OnALaptop_TracksTheGameAndLeavesTheUsersPlanAloneOnStop()
    {
        var system = new FakeSystemUtilities { Laptop = true };
        var governor = new ProcessGovernorAgent(system);
        string game = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        governor.RegisterTargetGame(game);

        Assert.Equal(game, governor.ScanOnce());
        governor.Stop();

        Assert.Null(governor.ActiveGameName);
        Assert.Empty(system.ActivatedPlans);
    }
}
