using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>Production event store boundary; phase tests inject in-memory implementations.</summary>
    public interface IAgencyWebEventSource
    {
        /// <summary>
        /// Raw web events next to daily rollups, both exposed as queryables so callers can compose
        /// filters.
        /// </summary>
        IQueryable<AgencyWebEvent> Events { get; }
        IQueryable<AgencyWebEventDaily> Daily { get; }
    }
}
