using System.Threading;
using System.Threading.Tasks;

namespace RecoilOptimizer.Services.Abstract
{
    /// <summary>
    /// Executes external processes (such as PnPUtil, SCHTASKS, SC.EXE, PowerCfg) without a visible window.
    /// </summary>
    public interface IProcessRunner
    {
        /// <summary>
        /// Runs a process asynchronously with a timeout.
        /// </summary>
        /// <param name="fileName">Executable file name or absolute path.</param>
        /// <param name="arguments">Command-line arguments.</param>
        /// <param name="timeoutMs">Process timeout in milliseconds. Defaults to 10,000 ms.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<ProcessRunResult> RunAsync(string fileName, string arguments, int timeoutMs = 10000, CancellationToken cancellationToken = default);

        /// <summary>
        /// Runs a process synchronously with a timeout.
        /// </summary>
        ProcessRunResult Run(string fileName, string arguments, int timeoutMs = 10000);
    }
}
