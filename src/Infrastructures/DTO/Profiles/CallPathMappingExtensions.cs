/*
 * Extension methods turn CallPath and CallPathVersion entities into item and model shapes, and
 * turn models back into entities. Each one is a single call to the generic MapTo, with the source
 * and destination types named explicitly.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Lada.Framework.Data.Domains.Settings;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class CallPathMappingExtensions
{
    public static CallPathItem ToItem(this CallPath entity)
    {
        return entity.MapTo<CallPath, CallPathItem>();
    }

    /// <summary>
    /// CallPath has a second item shape for listing, alongside the plain item from ToItem.
    /// </summary>
    public static CallPathGetAllItem ToGetAllItem(this CallPath entity)
    {
        return entity.MapTo<CallPath, CallPathGetAllItem>();
    }

    public static CallPathModel ToModel(this CallPath entity)
    {
        return entity.MapTo<CallPath, CallPathModel>();
    }

    /// <summary>
    /// Only model types convert back to entities; item types have no reverse method here.
    /// </summary>
    public static CallPath ToEntity(this CallPathModel model)
    {
        return model.MapTo<CallPathModel, CallPath>();
    }

    public static CallPathVersionItem ToItem(this CallPathVersion entity)
    {
        return entity.MapTo<CallPathVersion, CallPathVersionItem>();
    }

    public static CallPathVersionModel ToModel(this CallPathVersion entity)
    {
        return entity.MapTo<CallPathVersion, CallPathVersionModel>();
    }

    public static CallPathVersion ToEntity(this CallPathVersionModel model)
    {
        return model.MapTo<CallPathVersionModel, CallPathVersion>();
    }
}
