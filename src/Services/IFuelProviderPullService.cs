/*
 * Declares pulls from fuel providers, one method per provider plus one that picks by process key
 * or provider name. Every pull takes trigger type and triggered-by strings, both defaulting to
 * MANUAL, and a cancellation token. Every pull returns a FuelProviderPullResultDto.
 */
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Services
{
    public interface IFuelProviderPullService
    {
        /// <summary>
        /// One string accepts either a process key or a provider name.
        /// </summary>
        Task<FuelProviderPullResultDto> PullByProcessKeyAsync(
            string processKeyOrProvider,
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Each provider-specific pull below has the same parameters and defaults.
        /// </summary>
        Task<FuelProviderPullResultDto> PullFmsAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        Task<FuelProviderPullResultDto> PullMelnezoAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        Task<FuelProviderPullResultDto> PullTfflAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        Task<FuelProviderPullResultDto> PullBbsoftAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        Task<FuelProviderPullResultDto> PullRpsAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        Task<FuelProviderPullResultDto> PullDepotFlowAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);

        Task<FuelProviderPullResultDto> PullTungstenAsync(
            string triggerType = "MANUAL",
            string triggeredBy = "MANUAL",
            CancellationToken cancellationToken = default);
    }

}
