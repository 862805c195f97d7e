/*
 * Configures AutoMapper translations between the order domain entities and the DTO shapes used for
 * order lists, order detail, operations rows, driver history and flat exports. All of the
 * translations are declared in one Profile constructor. Each CreateMap call is independent
 * configuration. Maps are linked through nested members: where a map names a member such as Fin,
 * Track or Activities without an inline projection, AutoMapper resolves it through whichever map
 * here matches the source and destination element types. The recurring conversions are enum values
 * written as lowercase strings, zero coordinates turned into null, and weights, volumes and costs
 * rounded to two decimals. The order of CreateMap calls does not matter, and nothing is mapped
 * until a mapper built from a configuration that includes this profile is invoked.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using AutoMapper;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Models;
using Lada.Framework.DTO.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// The class holds no state of its own. AutoMapper reads the maps declared in the constructor when
/// the profile is added to a configuration.
/// </summary>
public class OrdersMappingProfile : Profile
{
    /// <summary>
    /// All configuration runs once per profile instance. Each CreateMap call returns a fluent
    /// expression, so its ForMember and ForPath calls must stay chained to that same call to take
    /// effect.
    /// </summary>
    public OrdersMappingProfile()
    {
        // PaymentMethod and CollectionMethod become the enum member names lowercased with
        // ToLowerInvariant, so the output does not depend on the server culture. Cost is copied
        // from Fin unrounded, unlike the OrderFin maps further down. Members not listed are filled
        // by AutoMapper's name matching.
        CreateMap<Order, OrderItem>()
            .ForMember(
                e => e.PaymentMethod,
                e => e.MapFrom(e => e.Fin.PaymentMethod.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.CollectionMethod,
                e => e.MapFrom(e => e.Fin.CollectionMethod.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.Cost,
                e => e.MapFrom(e => e.Fin.Cost));

        // ForPath writes into the nested Track object under Origin and under Destination, and
        // AutoMapper creates those intermediate objects as needed. Each Track is fed from that
        // address's own OrderTrack, and LastActivity is that track's CreatedOn. Status and
        // direction values are passed without the lowercase conversion used by the OrderTrack
        // maps. Packages are built by an inline projection that sets only Length, Name, ItemCount,
        // Type and Width.
        CreateMap<Order, OrderDetailModel>()
            .ForMember(
                e => e.Fin,
                e => e.MapFrom(e => e.Fin))
            .ForMember(
                e => e.Packages,
                e => e.MapFrom(e =>
                    e.Packages.Select(i => new OrderDetailPackageModel
                    {
                        Length = i.Length,
                        Name = i.Name,
                        ItemCount = i.Amount,
                        Type = i.Type,
                        Width = i.Width,
                    })))
            .ForPath(
                e => e.Destination.Track.Id,
                e => e.MapFrom(e => e.Destination.OrderTrack.TrackId))
            .ForPath(
                e => e.Destination.Track.CurrentBranch,
                e => e.MapFrom(e => e.Destination.OrderTrack.Name))
            .ForPath(
                e => e.Destination.Track.CurrentStatus,
                e => e.MapFrom(e =>
                    e.Destination.OrderTrack.OrderStatus))
            .ForPath(
                e => e.Destination.Track.CurrentPhysicalStatus,
                e => e.MapFrom(e =>
                    e.Destination.OrderTrack.PhysicalStatus))
            .ForPath(
                e => e.Destination.Track.Direction,
                e => e.MapFrom(e =>
                    e.Destination.OrderTrack.LeftBranchDirection))
            .ForPath(
                e => e.Destination.Track.LastActivity,
                e => e.MapFrom(e => e.Destination.OrderTrack.CreatedOn))
            .ForPath(
                e => e.Destination.Track.PlannedArriveDate,
                e => e.MapFrom(e => e.Destination.OrderTrack.PlannedArriveDate))
            .ForPath(
                e => e.Origin.Track.Id,
                e => e.MapFrom(e => e.Origin.OrderTrack.TrackId))
            .ForPath(
                e => e.Origin.Track.CurrentBranch,
                e => e.MapFrom(e => e.Origin.OrderTrack.Name))
            .ForPath(
                e => e.Origin.Track.CurrentStatus,
                e => e.MapFrom(e => e.Origin.OrderTrack.OrderStatus))
            .ForPath(
                e => e.Origin.Track.CurrentPhysicalStatus,
                e => e.MapFrom(e => e.Origin.OrderTrack.PhysicalStatus))
            .ForPath(
                e => e.Origin.Track.Direction,
                e => e.MapFrom(e => e.Origin.OrderTrack.LeftBranchDirection))
            .ForPath(
                e => e.Origin.Track.LastActivity,
                e => e.MapFrom(e => e.Origin.OrderTrack.CreatedOn))
            .ForPath(
                e => e.Origin.Track.PlannedArriveDate,
                e => e.MapFrom(e => e.Origin.OrderTrack.PlannedArriveDate));
        
        // Longitude and Latitude are forced to 0 whatever the incoming model holds. The two
        // outbound address maps below read 0 as "no coordinate" and emit null. As a result, an
        // address created through this map reports null coordinates until its stored values become
        // non-zero.
        CreateMap<OrderAddressModel, OrderAddress>()
            .ForMember(
                e => e.Longitude,
                e => e.MapFrom(e => 0))
            .ForMember(
                e => e.Latitude,
                e => e.MapFrom(e => 0));

        // Step is 1 when DestinationType is Origin and 2 for every other destination type. A
        // coordinate of exactly 0 becomes null and any other value passes through. For example,
        // Latitude 0 gives null and Latitude 35.7 gives 35.7, so a real coordinate lying exactly
        // on 0 is also reported as null.
        CreateMap<OrderAddress, OrderAddressItem>()
            .ForMember(
                e => e.Step,
                e => e.MapFrom(e => e.DestinationType == OrderAddressDestinationType.Origin
                    ? 1
                    : 2))
            .ForMember(
                e => e.Longitude,
                e => e.MapFrom(e => e.Longitude == 0
                    ? (double?)null
                    : e.Longitude))
            .ForMember(
                e => e.Latitude,
                e => e.MapFrom(e => e.Latitude == 0
                    ? (double?)null
                    : e.Latitude));

        // Uses the same zero-to-null rule for coordinates as the OrderAddressItem map above, but
        // has no Step member. All other members are matched by name.
        CreateMap<OrderAddress, OrderDetailAddressModel>()
            .ForMember(
                e => e.Longitude,
                e => e.MapFrom(e => e.Longitude == 0
                    ? (double?)null
                    : e.Longitude))
            .ForMember(
                e => e.Latitude,
                e => e.MapFrom(e => e.Latitude == 0
                    ? (double?)null
                    : e.Latitude));
        
        // Values are copied without rounding, with the following renames. TotalLoad goes to
        // TotalMetricWeightInKg. TotalMetricWeight goes to TotalVolumeWeightInKg. Load goes to
        // ItemLoad, Weight to ItemWeight, Volume to ItemVolume and Amount to ItemCount.
        CreateMap<OrderPackage, OrderPackageModel>()
            .ForMember(
                e => e.TotalMetricWeightInKg,
                e => e.MapFrom(e => e.TotalLoad))
            .ForMember(
                e => e.ItemLoad,
                e => e.MapFrom(e => e.Load))
            .ForMember(
                e => e.ItemCount,
                e => e.MapFrom(e => e.Amount))
            .ForMember(
                e => e.TotalVolumeWeightInKg,
                e => e.MapFrom(e => e.TotalMetricWeight))
            .ForMember(
                e => e.ItemWeight,
                e => e.MapFrom(e => e.Weight))
            .ForMember(
                e => e.TotalVolume,
                e => e.MapFrom(e => e.TotalVolume))
            .ForMember(
                e => e.ItemVolume,
                e => e.MapFrom(e => e.Volume));

        // Uses the same renames as OrderPackageModel, but weights, loads and ItemVolume pass
        // through Math.Round to two decimals, so 3.14159 becomes 3.14. Math.Round's default
        // midpoint rule rounds ties to the even digit. TotalVolume is the one numeric member left
        // unrounded. The two unit members are plain numeric casts to UnitOfWeight and
        // UnitOfDistance, so the stored value is carried over whether or not it names a defined
        // member.
        CreateMap<OrderPackage, OrderPackageResponseItem>()
            .ForMember(
                e => e.TotalMetricWeight,
                e => e.MapFrom(e => Math.Round(e.TotalLoad, 2)))
            .ForMember(
                e => e.ItemLoad,
                e => e.MapFrom(e => Math.Round(e.Load, 2)))
            .ForMember(
                e => e.ItemCount,
                e => e.MapFrom(e => e.Amount))
            .ForMember(
                e => e.TotalVolumeWeight,
                e => e.MapFrom(e => Math.Round(e.TotalMetricWeight, 2)))
            .ForMember(
                e => e.ItemWeight,
                e => e.MapFrom(e => Math.Round(e.Weight, 2)))
            .ForMember(
                e => e.TotalVolume,
                e => e.MapFrom(e => e.TotalVolume))
            .ForMember(
                e => e.ItemVolume,
                e => e.MapFrom(e => Math.Round(e.Volume, 2)))
            .ForMember(
                e => e.WeightType,
                e => e.MapFrom(e => (UnitOfWeight)e.WeightType))
            .ForMember(
                e => e.DistanceType,
                e => e.MapFrom(e => (UnitOfDistance)e.DimentionType));

        // Applies the same two-decimal rounding and renames as OrderPackageResponseItem, without
        // the unit enum casts. TotalVolume is again copied as stored.
        CreateMap<OrderPackage, OrderDetailPackageModel>()
            .ForMember(
                e => e.TotalMetricWeightInKg,
                e => e.MapFrom(e => Math.Round(e.TotalLoad, 2)))
            .ForMember(
                e => e.ItemLoad,
                e => e.MapFrom(e => Math.Round(e.Load, 2)))
            .ForMember(
                e => e.ItemCount,
                e => e.MapFrom(e => e.Amount))
            .ForMember(
                e => e.TotalVolumeWeightInKg,
                e => e.MapFrom(e => Math.Round(e.TotalMetricWeight, 2)))
            .ForMember(
                e => e.ItemWeight,
                e => e.MapFrom(e => Math.Round(e.Weight, 2)))
            .ForMember(
                e => e.TotalVolume,
                e => e.MapFrom(e => e.TotalVolume))
            .ForMember(
                e => e.ItemVolume,
                e => e.MapFrom(e => Math.Round(e.Volume, 2)));

        // CurrencyLabel is the Label of the attribute that GetAttribute returns for the Currency
        // value. Status is read through the Fin's Order reference rather than from the Fin itself,
        // so that reference has to be populated when this map runs. Cost is rounded to two
        // decimals, so 12.3456 becomes 12.35.
        CreateMap<OrderFin, OrderFinItem>()
            .ForMember(
                e => e.CurrencyLabel,
                e => e.MapFrom(e => e.Currency.GetAttribute().Label))
            .ForMember(
                e => e.PaymentMethod,
                e => e.MapFrom(e => e.PaymentMethod.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.Status,
                e => e.MapFrom(e => e.Order.Status))
            .ForMember(
                e => e.Cost,
                e => e.MapFrom(e => Math.Round(e.Cost, 2)));
        
        // A detail variant of the OrderFinItem map: it has the same currency label and two-decimal
        // Cost rounding, without the PaymentMethod and Status overrides. Everything else is
        // matched by name.
        CreateMap<OrderFin, OrderDetailFinModel>()
            .ForMember(
                e => e.CurrencyLabel,
                e => e.MapFrom(e => e.Currency.GetAttribute().Label))
            .ForMember(
                e => e.Cost,
                e => e.MapFrom(e => Math.Round(e.Cost, 2)));
     

        // Turns one flat OrderOps row into an operations item. Branch labels come from indexing
        // the static Branches.BranchNames table by id, and country labels from
        // Address.CountryNames. RouteCode joins the two codes, so "R1" and "N2" give "R1 (N2)".
        // Because C# concatenation treats null as empty, a null network code gives "R1 ()". The
        // top-level Direction is the raw value, while Track.Direction, CurrentStatus and
        // CurrentPhysicalStatus are lowercased enum names. Address Destination is the lowercased
        // DestinationType name.
        CreateMap<OrderOps, OpsOrderItem>()
            .ForMember(
                e => e.DestinationBranchLabel,
                e => e.MapFrom(e => Branches.BranchNames[e.DestinationBranchId]))
            .ForMember(
                e => e.OriginBranchLabel,
                e => e.MapFrom(e => Branches.BranchNames[e.OriginBranchId]))
            .ForMember(
                e => e.CountryBranchLabel,
                e => e.MapFrom(e => Address.CountryNames[e.CountryBranchId]))
            .ForMember(
                e => e.CountryOriginLabel,
                e => e.MapFrom(e => Address.CountryNames[e.CountryOriginId]))
            .ForMember(
                e => e.CountryDestinationLabel,
                e => e.MapFrom(e => Address.CountryNames[e.CountryDestinationId]))
            .ForMember(
                e => e.Direction,
                e => e.MapFrom(e => e.OrderDirection))
            .ForMember(
                e => e.Status,
                e => e.MapFrom(e => e.Status))
            .ForMember(
                e => e.GeoTransferStatus,
                e => e.MapFrom(e => e.GeoTransferStatus.ToString()))
            .ForMember(
                e => e.RouteCode,
                e => e.MapFrom(e => e.RouteCode + " (" + e.NetworkCode + ")"))
            .ForMember(
                e => e.DestinationCity,
                e => e.MapFrom(e => e.DestinationCity))
            .ForMember(
                e => e.OriginCity,
                e => e.MapFrom(e => e.OriginCity))
            .ForMember(
                e => e.BranchCity,
                e => e.MapFrom(e => e.BranchCity))
            .ForMember(
                e => e.LeftBranchAt,
                e => e.MapFrom(e => e.LeftBranchAt))
            .ForMember(
                e => e.PlannedArriveDate,
                e => e.MapFrom(e => e.PlannedArriveDate))
            .ForMember(
                e => e.Fin,
                e => e.MapFrom(e => e.Fin))
            .ForMember(
                e => e.Addresses,
                e => e.MapFrom(e =>
                    e.Addresses.Select(i => new OrderAddressItem
                    {
                        AddressId = i.AddressId,
                        Province = i.ProvinceTag,
                        City = i.City,
                        Destination = i.DestinationType.ToString().ToLowerInvariant(),
                        FullAddress = i.Display,
                        ZipCode = i.Zipcode
                    })))
            .ForMember(
                e => e.Packages,
                e => e.MapFrom(e =>
                    e.Packages.Select(i => new OrderPackageItem
                    {
                        Length = i.Length,
                        Name = i.Name,
                        ItemCount = i.Amount,
                        Type = i.Type,
                        Width = i.Width,
                    })))
            .ForPath(
                e => e.Track.Direction,
                e => e.MapFrom(e => e.OrderDirection.ToString().ToLowerInvariant()))
            .ForPath(
                e => e.Track.CurrentStatus,
                e => e.MapFrom(e => e.OrderStatus.ToString().ToLowerInvariant()))
            .ForPath(
                e => e.Track.CurrentPhysicalStatus,
                e => e.MapFrom(e =>
                    e.OrderPhysicalStatus.ToString().ToLowerInvariant()))
            .ForPath(
                e => e.Track.Id,
                e => e.MapFrom(e => e.TrackId))
            .ForPath(
                e => e.Track.CurrentBranch,
                e => e.MapFrom(e => e.OrderTrackName))
            .ForPath(
                e => e.Track.LastActivity,
                e => e.MapFrom(e => e.OrderTrackCreatedOn));
    
        // Uses the same lookups, RouteCode format and inline address and package projections as
        // OpsOrderItem. Here the top-level Direction is the enum name with its original casing,
        // while Track.Direction is lowercased. Money fields come from Fin: PaymentType holds the
        // CollectionMethod value itself, while PaymentMethod and CollectionMethod are lowercased
        // names. StatusReceipt checks Fin for null explicitly and yields null in that case.
        // TotalWeight is the row's TotalLoad. Track.Activity is filled from Activities through
        // whichever map matches those element types.
        CreateMap<OrderOps, DriverOrderHistoryItem>()
            .ForMember(
                e => e.DestinationBranchLabel,
                e => e.MapFrom(e => Branches.BranchNames[e.DestinationBranchId]))
            .ForMember(
                e => e.OriginBranchLabel,
                e => e.MapFrom(e => Branches.BranchNames[e.OriginBranchId]))
            .ForMember(
                e => e.CountryBranchLabel,
                e => e.MapFrom(e => Address.CountryNames[e.CountryBranchId]))
            .ForMember(
                e => e.CountryOriginLabel,
                e => e.MapFrom(e => Address.CountryNames[e.CountryOriginId]))
            .ForMember(
                e => e.CountryDestinationLabel,
                e => e.MapFrom(e => Address.CountryNames[e.CountryDestinationId]))
            .ForMember(
                e => e.Direction,
                e => e.MapFrom(e => e.OrderDirection.ToString()))
            .ForMember(
                e => e.Status,
                e => e.MapFrom(e => e.Status))
            .ForMember(
                e => e.GeoTransferStatus,
                e => e.MapFrom(e => e.GeoTransferStatus.ToString()))
            .ForMember(
                e => e.RouteCode,
                e => e.MapFrom(e => e.RouteCode + " (" + e.NetworkCode + ")"))
            .ForMember(
                e => e.DestinationCity,
                e => e.MapFrom(e => e.DestinationCity))
            .ForMember(
                e => e.OriginCity,
                e => e.MapFrom(e => e.OriginCity))
            .ForMember(
                e => e.BranchCity,
                e => e.MapFrom(e => e.BranchCity))
            .ForMember(
                e => e.LeftBranchAt,
                e => e.MapFrom(e => e.LeftBranchAt))
            .ForMember(
                e => e.PlannedArriveDate,
                e => e.MapFrom(e => e.PlannedArriveDate))
            .ForMember(
                e => e.Addresses,
                e => e.MapFrom(e =>
                    e.Addresses.Select(i => new OrderAddressItem
                    {
                        AddressId = i.AddressId,
                        Province = i.ProvinceTag,
                        City = i.City,
                        Destination = i.DestinationType.ToString().ToLowerInvariant(),
                        FullAddress = i.Display,
                        ZipCode = i.Zipcode
                    })))
            .ForMember(
                e => e.Packages,
                e => e.MapFrom(e =>
                    e.Packages.Select(i => new OrderPackageItem
                    {
                        Length = i.Length,
                        Name = i.Name,
                        ItemCount = i.Amount,
                        Type = i.Type,
                        Width = i.Width,
                    })))
            .ForMember(
                e => e.CostOfOrder,
                e => e.MapFrom(e => e.Fin.Cost))
            .ForMember(
                e => e.TotalWeight,
                e => e.MapFrom(e => e.TotalLoad))
            .ForMember(
                e => e.TotalVolume,
                e => e.MapFrom(e => e.TotalVolume))
            .ForMember(
                e => e.PaymentType,
                e => e.MapFrom(e => e.Fin.CollectionMethod))
            .ForMember(
                e => e.Status,
                e => e.MapFrom(e => e.Fin.Status))
            .ForMember(
                e => e.PaymentMethod,
                e => e.MapFrom(e => e.Fin.PaymentMethod.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.CollectionMethod,
                e => e.MapFrom(e => e.Fin.CollectionMethod.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.StatusReceipt,
                e => e.MapFrom(e => e.Fin == null
                    ? null
                    : e.Fin.StatusReceipt.ToString().ToLowerInvariant()))
            .ForPath(
                e => e.Track.CurrentBranch,
                e => e.MapFrom(e => e.OrderTrackName))
            .ForPath(
                e => e.Track.Direction,
                e => e.MapFrom(e => e.OrderDirection.ToString().ToLowerInvariant()))
            .ForPath(
                e => e.Track.CurrentStatus,
                e => e.MapFrom(e => e.OrderStatus))
            .ForPath(
                e => e.Track.CurrentPhysicalStatus,
                e => e.MapFrom(e => e.OrderPhysicalStatus))
            .ForPath(
                e => e.Track.Id,
                e => e.MapFrom(e => e.TrackId))
            .ForPath(
                e => e.Track.LastActivity,
                e => e.MapFrom(e => e.OrderTrackCreatedOn))
            .ForPath(
                e => e.Track.Activity,
                e => e.MapFrom(e => e.Activities));
        
        // Direction comes from LeftBranchDirection. Direction, CurrentStatus and
        // CurrentPhysicalStatus are emitted as lowercase invariant enum names, and every other
        // member is matched by name.
        CreateMap<OrderTrack, OrderTrackItem>()
            .ForMember(
                e => e.Direction,
                e => e.MapFrom(e =>
                    e.LeftBranchDirection.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.CurrentStatus,
                e => e.MapFrom(e => e.OrderStatus.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.CurrentPhysicalStatus,
                e => e.MapFrom(e =>
                    e.PhysicalStatus.ToString().ToLowerInvariant()));

        // Applies the same three lowercase conversions as OrderTrackItem, for the detail track
        // shape.
        CreateMap<OrderTrack, OrderDetailTrackModel>()
            .ForMember(
                e => e.Direction,
                e => e.MapFrom(e =>
                    e.LeftBranchDirection.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.CurrentStatus,
                e => e.MapFrom(e => e.OrderStatus.ToString().ToLowerInvariant()))
            .ForMember(
                e => e.CurrentPhysicalStatus,
                e => e.MapFrom(e =>
                    e.PhysicalStatus.ToString().ToLowerInvariant()));
        
        // Maps inbound track data onto the entity, renaming CityName to BranchCity, CountryCode to
        // BranchCountry and ProvinceCode to BranchArea. A null Longitude or Latitude stays null
        // and a present value is carried over unchanged.
        CreateMap<OrderTrackModel, OrderTrack>()
            .ForMember(
                e => e.Longitude,
                e => e.MapFrom(e => e.Longitude == null ? (double?)null : e.Longitude))
            .ForMember(
                e => e.Latitude,
                e => e.MapFrom(e => e.Latitude == null ? (double?)null : e.Latitude))
            .ForMember(
                e => e.BranchCity,
                e => e.MapFrom(e => e.CityName))
            .ForMember(
                e => e.BranchCountry,
                e => e.MapFrom(e => e.CountryCode))
            .ForMember(
                e => e.BranchArea,
                e => e.MapFrom(e => e.ProvinceCode));
        
        // Builds one flat export row per order. Index is always 0, so any row numbering has to be
        // applied to the mapped results. Type is taken from the first package, so the order of the
        // collection decides it. Weight and Volume are summed per package as value times Amount,
        // and PackageCount sums Amount: packages of 2 kg × 3 and 5 kg × 1 give Weight 11 and
        // PackageCount 4. RouteTypeLabel picks between two fixed literals depending on whether
        // RouteTypeIndex is 0. CollectionMethod and PaymentMethod are constant literals,
        // independent of Fin. Cost is the unrounded Fin.Cost. The city columns are the Area names
        // of Origin and Destination.
        CreateMap<Order, BasicOrderExportItem>()
            .ForMember(
                e => e.Index,
                e => e.MapFrom(e => 0))
            .ForMember(
                e => e.TrackId,
                e => e.MapFrom(e => e.Track.TrackId))
            .ForMember(
                e => e.Title,
                e => e.MapFrom(e => e.Title))
            .ForMember(
                e => e.NetworkCode,
                e => e.MapFrom(e => e.Network.Code))
            .ForMember(
                e => e.RouteCode,
                e => e.MapFrom(e => e.Route.Code))
            .ForMember(
                e => e.OriginBranchCode,
                e => e.MapFrom(e => e.Origin.BranchCode))
            .ForMember(
                e => e.DestinationBranchCode,
                e => e.MapFrom(e => e.Destination.BranchCode))
            .ForMember(
                e => e.BranchCode,
                e => e.MapFrom(e => e.Track.BranchCode))
            .ForMember(
                e => e.Direction,
                e => e.MapFrom(e => e.Track.LeftBranchDirection))
            .ForMember(
                e => e.Type,
                e => e.MapFrom(e => e.Packages.First().Type))
            .ForMember(
                e => e.Weight,
                e => e.MapFrom(e => e.Packages.Sum(e => e.Weight * e.Amount)))
            .ForMember(
                e => e.Volume,
                e => e.MapFrom(e => e.Packages.Sum(e => e.Volume * e.Amount)))
            .ForMember(
                e => e.PackageCount,
                e => e.MapFrom(e => e.Packages.Sum(e => e.Amount)))
            .ForMember(
                e => e.RouteTypeLabel,
                e => e.MapFrom(e => e.Route.RouteTypeIndex == 0 ? "مستقیم" : "خراجی"))
            .ForMember(
                e => e.CollectionMethod,
                e => e.MapFrom(e => "کسر از مرسوله"))
            .ForMember(
                e => e.PaymentMethod,
                e => e.MapFrom(e => "نقدی"))
            .ForMember(
                e => e.Cost,
                e => e.MapFrom(e => e.Fin.Cost))
            .ForMember(
                e => e.CurrentStatus,
                e => e.MapFrom(e => e.OrderStatus))
            .ForMember(
                e => e.CurrentPhysicalStatus,
                e => e.MapFrom(e => e.OrderPhysicalStatus))
            .ForMember(
                e => e.CreatedOn,
                e => e.MapFrom(e => e.CreatedOn))
            .ForMember(
                e => e.LeftBranchAt,
                e => e.MapFrom(e => e.Track.LeftBranchAt))
            .ForMember(
                e => e.PlannedArriveDate,
                e => e.MapFrom(e => e.Track.PlannedArriveDate))
            .ForMember(
                e => e.UnscheduledPickupReason,
                e => e.MapFrom(e => e.UnscheduledPickupReason))
            .ForMember(
                e => e.OriginCity,
                e => e.MapFrom(e => e.Origin.Area.Name))
            .ForMember(
                e => e.DestinationCity,
                e => e.MapFrom(e => e.Destination.Area.Name));
    }
}
