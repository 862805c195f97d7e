/*
 * Exposes the agency web event tables of LadaDbContext as queries through IAgencyWebEventSource.
 * Callers can compose LINQ over individual events and daily rows.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public class AgencyWebEventSource : IAgencyWebEventSource
{
    private readonly LadaDbContext _context;

    public AgencyWebEventSource(LadaDbContext context) => _context = context;

    /// <summary>
    /// AsNoTracking means entities read here are not tracked, so edits to them are not saved by
    /// SaveChanges on this context.
    /// </summary>
    public IQueryable<AgencyWebEvent> Events => _context.AgencyWebEvents.AsNoTracking();

    public IQueryable<AgencyWebEventDaily> Daily => _context.AgencyWebEventDailies.AsNoTracking();
}
