using System.Threading.Tasks;

namespace RecoilOptimizer.Services.Abstract
{
    /// <summary>
    /// System service manager interface.
    /// </summary>
    public interface IServiceManager
    {
        /// <summary>
        /// Stops and disables the specified system service asynchronously.
        /// </summary>
        /// <param name="serviceName">The registry/service name of the target service (e.g. "Spooler").</param>
        /// <returns>True if the operation was successful.</returns>
        Task<bool> StopAndDisableServiceAsync(string serviceName);

        /// <summary>
        /// Enables and starts the specified system service asynchronously.
        /// </summary>
        /// <param name="serviceName">The registry/service name of the target service (e.g. "Spooler").</param>
        /// <returns>True if the operation was successful.</returns>
        Task<bool> EnableAndStartServiceAsync(string serviceName);

        /// <summary>
        /// Checks whether a system service is currently running.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        bool IsServiceRunning(string serviceName);

        /// <summary>
        /// Checks whether a system service is disabled.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        bool IsServiceDisabled(string serviceName);

        /// <summary>
        /// Checks whether a specific system service exists.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        bool ServiceExists(string serviceName);

        /// <summary>
        /// Checks whether the specified service is part of the core protected services list,
        /// which cannot be safely disabled without risking system stability.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        bool IsProtectedService(string serviceName);
    }
}
