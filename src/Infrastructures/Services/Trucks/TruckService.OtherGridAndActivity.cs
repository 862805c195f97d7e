/*
 * Creates trucks, lists them for a grid, returns a truck's activity history and toggles a road
 * truck's route-archive flag, all through the EF Core context. Each method reads or writes through
 * AppDbContext, shapes entities into result types with AutoMapper (Map on a loaded object, or
 * ProjectTo on a query) and wraps the outcome with Success. The listing builds one filtered query
 * and reuses it for the total, the page and the per-state numbers. The activity method loads
 * activity rows first, then fills in user, agency and media details from separate queries keyed by
 * the ids on those rows.
 */
using AutoMapper;
using Soldevel.BackEnd.DbContexts;
using Soldevel.BackEnd.Exceptions;
using Soldevel.BackEnd.Extensions.Auth;
using Soldevel.BackEnd.Infrastructures.DTO.Args.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Common;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Repo;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.Telegram;
using Lada.Framework.Contracts.Auth;
using Lada.Framework.Contracts.Domains.Agencies;
using Lada.Framework.Contracts.Domains.Trucks;
using Lada.Framework.Contracts.Domains.Users;
using Lada.Framework.Data;
using Lada.Framework.Data.Datas.Views.Trucks;
using Lada.Framework.Data.Domains.Agencies;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains.Users;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Args;
using Lada.Framework.DTO.Items.Gridview;
using Lada.Framework.DTO.Items.Trucks;
using Lada.Framework.DTO.Results.Trucks;
using Lada.Framework.Exceptions;
using Lada.Framework.Extensions.App;
using Lada.Framework.Extensions.Controller;
using Lada.Framework.Infrastructures.Persians;
using Lada.Framework.Utils.Database.Querying.Models;
using Lada.Framework.Utils.Domains.Trucks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService(AppDbContext appDbContext,
                                  IMapper mapper,
                                  IJwtService jwtService,
                                  TelegramService telegramService,
                                  HangfireService hangfireService,
                                  IHubContext<TruckHub> truckHubContext) : ITruckService
{
    /// <summary>
    /// Dependencies from the primary constructor are kept in get-only properties; only the context
    /// is public.
    /// </summary>
    public AppDbContext AppDbContext { get; } = appDbContext;
    private IMapper Mapper { get; } = mapper;
    private IJwtService JwtService { get; } = jwtService;
    private TelegramService TelegramService { get; } = telegramService;
    private HangfireService HangfireService { get; } = hangfireService;
    private IHubContext<TruckHub> TruckHubContext { get; } = truckHubContext;

    public async Task<BaseResult<TruckResult>> Get(TruckArgs args)
    {
        // The subtype is chosen from Capacity alone: an exact match with the literal below gives a
        // LandTruck, and any other value, null included, gives a RoadTruck.
        Truck addedTruck;
        if (args.Capacity == "زمینی")
        {
            addedTruck = new LandTruck
            {
                Capacity = args.Capacity,
                PlateNumber = args.PlateNumber,
                CreatedDateTimePersian = DateTimePersian.Now
            };
        }
        else
        {
            addedTruck = new RoadTruck()
            {
                Capacity = args.Capacity,
                PlateNumber = args.PlateNumber,
                CreatedDateTimePersian = DateTimePersian.Now
            };
        }
        
        // The entity is saved before it is mapped, so any values the database generates are
        // already on it when the result is built.
        await AppDbContext.Trucks.AddAsync(addedTruck);
        await AppDbContext.SaveChangesAsync();
        
        var result = Mapper.Map<TruckResult>(addedTruck);

        return Success(result);
    }

    public async Task<BaseResult<TruckListResult>> GetList(GridviewArgs args)
    {
        var query = args.GetIQueryable(TruckGridConfigs.QueryGetter);

        // The count runs on the filtered query before Pager trims it, so TotalItems is the full
        // number of matches, not the page size.
        var total = await query.CountAsync();

        var preData = query.Pager(args);
        var data = await Mapper.ProjectTo<TruckListItemResult>(preData).ToListAsync();

        // Grouping uses truck and state code together, but only the code is kept, so each row
        // counts one truck in one state: a truck with two latest positions in state A and one in B
        // gives A=2 and B=1, and a second truck in A adds a separate A row.
        var stateQuery = AppDbContext.TruckLatestPositions
                                    .GroupBy(x => new { x.TruckId, x.EventStateCode })
                                    .Select(x => new TruckStateNumberData
                                    {
                                        State = x.Key.EventStateCode,
                                        Number = x.Count()
                                    });

        var stateSelectionQuery = new StateSelectionQueryInput<TruckStateNumberData>(stateQuery, TruckGridConfigs.StateSelectionConfigs);

        // The per-state numbers are worked out against the filtered query before paging, so they
        // follow the same filters as the rows shown.
        var stateColumnData = await stateSelectionQuery.GetDataAsync(query);

        var truckData = new TruckListResult(data)
        {
            TotalItems = total,
            StateColumnData = stateColumnData
        };

        return Success(truckData);
    }

    public async Task<BaseResult> GetActivity(int truckId)
    {
        // FirstAsync throws when no truck has this id, so an unknown id ends the call with an
        // exception rather than an empty result.
        var truck = await AppDbContext.Trucks.FirstAsync(x => x.Id == truckId);

        var items = await Mapper.ProjectTo<TruckActivityItem>(AppDbContext.TruckActivities
                                                                           .Where(x => x.TruckId == truck.Id))
                                .ToListAsync();

        // Ids are gathered once so users and agencies each come from a single query, and nulls are
        // dropped; for example, UserIds 3, 3 and null give the list [3].
        var userIds = items.Select(x => x.UserId).Distinct().Where(x => x is not null).Cast<int>().ToList();
        var agencyIds = items.Select(x => x.AgencyId).Distinct().Where(x => x is not null).Cast<int>().ToList();

        var users = await AppDbContext.Users
                                      .Where(x => userIds.Contains(x.Id))
                                      .Select(x => new { x.Id, x.DisplayName, x.NationalCode })
                                      .ToListAsync();

        var agencies = await AppDbContext.Agencies
                                        .Where(x => agencyIds.Contains(x.Id))
                                        .Select(x => new { x.Id, x.Name })
                                        .ToListAsync();

        var result = new TruckActivityResult(items)
        {
            TruckId = truck.Id,
            TruckPlateNumber = truck.PlateNumber
        };

        // Lookups run in memory over the loaded lists, and an item whose user or agency was not
        // found keeps null name fields.
        foreach (var item in items)
        {
            var user = users.FirstOrDefault(u => u.Id == item.UserId);
            item.UserDisplayName = user?.DisplayName;
            item.UserNationalCode = user?.NationalCode;

            var agency = agencies.FirstOrDefault(a => a.Id == item.AgencyId);
            item.AgencyName = agency?.Name;

            // Media are fetched with one query per activity item, awaited in turn, because a
            // single DbContext does not allow overlapping operations.
            item.Media = await AppDbContext.TruckActivityMedia
                                           .Where(m => m.ActivityItemId == item.Id)
                                           .Select(m => new TruckActivityMediaItem
                                           {
                                               Id = m.Id,
                                               FileName = m.FileName,
                                               BlobName = m.BlobName,
                                               ContentType = m.ContentType,
                                               FileSize = m.FileSize
                                           })
                                           .ToListAsync();
        }

        return Success(result);
    }

    public async Task<BaseResult> UpdateRouteArchive(int truckId)
    {
        // Only a RoadTruck is changed here; for any other subtype nothing is saved and the call
        // still returns Success.
        var truck = await EnsureExistsAndGetById(truckId);

        if (truck is RoadTruck roadTruck)
        {
            // The flag is flipped rather than set, so two calls in a row restore the first value.
            roadTruck.RouteArchive = !roadTruck.RouteArchive;
            Mapper.Map<RoadTruck>(roadTruck);
            await AppDbContext.SaveChangesAsync();
    
            // The hub message goes out only after SaveChangesAsync completes, so a failed save
            // throws before any client is notified.
            await TruckHubContext.BroadcastTruckDeleted(truckId);
        }

        return Success();
    }
}
