using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.Data.Domains.Trucks;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// AutoMapper profile for Truck entity↔DTO mappings
/// </summary>
public class TruckMappingProfile : Profile
{
    /// <summary>
    /// Every map here relies on matching member names only, with no custom rules. Renaming a
    /// property on one side silently leaves that member at its default unless configuration
    /// validation is run. Activities, assets, attributes, links, maintenance and specifications map
    /// one way per direction: entity to Item for reading and Model to entity for writing, with no
    /// entity to Model map, so edit forms for them cannot be filled through these maps.
    /// </summary>
    public TruckMappingProfile()
    {
        // Truck entity → TruckModel (for edit forms)
        CreateMap<Truck, TruckModel>();

        // TruckModel → entity (for create/update)
        CreateMap<TruckModel, Truck>();

        // Truck entity → TruckItem (for list views)
        CreateMap<Truck, TruckItem>();

        // TruckActivity entity → TruckActivityItem
        CreateMap<TruckActivity, TruckActivityItem>();

        // TruckActivityModel → TruckActivity entity
        CreateMap<TruckActivityModel, TruckActivity>();

        // TruckAsset entity → TruckAssetItem
        CreateMap<TruckAsset, TruckAssetItem>();

        // TruckAssetModel → TruckAsset entity
        CreateMap<TruckAssetModel, TruckAsset>();

        // TruckSpecAttribute entity → TruckSpecAttributeItem
        CreateMap<TruckSpecAttribute, TruckSpecAttributeItem>();

        // TruckSpecAttributeModel → TruckSpecAttribute entity
        CreateMap<TruckSpecAttributeModel, TruckSpecAttribute>();

        // TruckMaintAttribute entity → TruckMaintAttributeItem
        CreateMap<TruckMaintAttribute, TruckMaintAttributeItem>();

        // TruckMaintAttributeModel → TruckMaintAttribute entity
        CreateMap<TruckMaintAttributeModel, TruckMaintAttribute>();

        // TruckMaintLink entity → TruckMaintLinkItem
        CreateMap<TruckMaintLink, TruckMaintLinkItem>();

        // TruckMaintLinkModel → TruckMaintLink entity
        CreateMap<TruckMaintLinkModel, TruckMaintLink>();

        // TruckMaintenance entity → TruckMaintenanceItem
        CreateMap<TruckMaintenance, TruckMaintenanceItem>();

        // TruckMaintenanceModel → TruckMaintenance entity
        CreateMap<TruckMaintenanceModel, TruckMaintenance>();

        // TruckSpecification entity → TruckSpecificationItem
        CreateMap<TruckSpecification, TruckSpecificationItem>();

        // TruckSpecificationModel → TruckSpecification entity
        CreateMap<TruckSpecificationModel, TruckSpecification>();

        // Garage and TruckComponentType: Model → entity on save, entity → Item for lists
        CreateMap<GarageModel, Garage>();
        CreateMap<Garage, GarageItem>();
        CreateMap<TruckComponentTypeModel, TruckComponentType>();
        CreateMap<TruckComponentType, TruckComponentTypeItem>();
    }
}
