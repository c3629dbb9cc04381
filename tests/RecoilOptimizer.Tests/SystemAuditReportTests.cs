using RecoilOptimizer.Services.Verification;

namespace RecoilOptimizer.Tests;

public class SystemAuditReportTests
{
    [Fact]
    public void Counts_FollowTheVerdictsOfTheEntries()
    {
        var report = new SystemAuditReport();
        foreach (var verdict in new[]
        {
            TweakAuditVerdict.CorrectApplied, TweakAuditVerdict.CorrectApplied, TweakAuditVerdict.CorrectOmitted,
            TweakAuditVerdict.MissingNotApplied, TweakAuditVerdict.ForbiddenIntruder, TweakAuditVerdict.ForbiddenIntruder,
            TweakAuditVerdict.ForbiddenIntruder, TweakAuditVerdict.ProfileMismatchActive
        })
        {
            report.Entries.Add(new TweakAuditEntry { Verdict = verdict });
        }

        Assert.Equal((8, 2, 1, 1, 3, 1),
            (report.TotalTweaks, report.CorrectAppliedCount, report.CorrectOmittedCount, report.MissingCount,
             report.ForbiddenIntruderCount, report.ProfileMismatchCount));
    }
}
