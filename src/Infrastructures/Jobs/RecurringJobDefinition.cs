using Hangfire;

namespace Soldevel.BackEnd.Infrastructures.Jobs
{
    /// <summary>
    /// Represents a self-contained recurring job definition.
    /// </summary>
    public sealed class RecurringJobDefinition
    {
        /// <summary>Job ID — must be unique across the app.</summary>
        public required string Id { get; init; }

        /// <summary>Cron expression.</summary>
        public required string Cron { get; init; }

        /// <summary>Human-readable display name.</summary>
        public required string DisplayName { get; init; }

        /// <summary>Description of the job.</summary>
        public required string Description { get; init; }

        /// <summary>Job name.</summary>
        public required string JobName { get; init; }

        /// <summary>Whether to auto-register at startup. Default true.</summary>
        public bool AutoRegister { get; init; } = true;

        /// <summary>Registers the job with the recurring job manager.</summary>
        public required Action<IRecurringJobManager> Register { get; init; }
    }
}
