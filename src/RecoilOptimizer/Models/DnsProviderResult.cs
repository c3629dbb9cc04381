namespace RecoilOptimizer.Models
{
    /// <summary>
    /// Represents an evaluated DNS provider test result.
    /// </summary>
    public class DnsProviderResult
    {
        public DnsProviderResult(string providerName, string primaryIp, string secondaryIp, long latencyMs, bool isValid)
        {
            ProviderName = providerName;
            PrimaryIp = primaryIp;
            SecondaryIp = secondaryIp;
            LatencyMs = latencyMs;
            IsValid = isValid;
        }

        /// <summary>
        /// Whether this DNS server is available and responding.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// The rank among the tested providers.
        /// </summary>
        public int Rank { get; set; }

        /// <summary>
        /// Provider name (e.g., Cloudflare, Google Primary, NextDNS).
        /// </summary>
        public string ProviderName { get; set; } = string.Empty;

        /// <summary>
        /// Primary DNS server IP Address.
        /// </summary>
        public string PrimaryIp { get; set; } = string.Empty;

        /// <summary>
        /// Alternative/secondary DNS server IP Address.
        /// </summary>
        public string SecondaryIp { get; set; } = string.Empty;

        /// <summary>
        /// Average latency in milliseconds, or -1 if unreachable.
        /// </summary>
        public long LatencyMs { get; set; } = -1;
    }
}
