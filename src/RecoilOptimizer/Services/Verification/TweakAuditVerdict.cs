namespace RecoilOptimizer.Services.Verification
{
    /// <summary>
    /// Describes whether a specific tweak is correctly configured for the selected profile.
    /// </summary>
    public enum TweakAuditVerdict
    {
        /// <summary>
        /// Tweak is actively applied to the system, and its registry values match the selected profile's requirements.
        /// </summary>
        CorrectApplied,

        /// <summary>
        /// Tweak is inactive, and is correctly left at the Windows default in the selected profile.
        /// </summary>
        CorrectOmitted,

        /// <summary>
        /// Tweak is recommended but is missing/inactive on the system.
        /// </summary>
        MissingNotApplied,

        /// <summary>
        /// Tweak is applied/active on the system, but is not allowed by the selected profile.
        /// </summary>
        ForbiddenIntruder,

        /// <summary>
        /// Tweak is applied, but its registry value deviates from the value required by the selected profile.
        /// </summary>
        ProfileMismatchActive
    }
}
