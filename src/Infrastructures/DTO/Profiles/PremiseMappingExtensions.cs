/*
 * Converts premises and their financial, contact, score, scoring criteria and scoring option
 * records between domain entities, request models and read-side item or detail shapes. Each method
 * passes an explicit source and destination type pair to the generic MapTo helper. Read shapes
 * come from entities through ToItem or ToDetail, and writes come from models through ToEntity.
 * Only scoring criteria and scoring options also map back to their models.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Premises;
using Lada.Framework.Data.Domains.Premises;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// This class has no list overloads, so a collection has to be converted one element at a time, for
/// example with Select.
/// </summary>
public static class PremiseMappingExtensions
{
    public static PremiseItem ToItem(this Premise entity)
    {
        return entity.MapTo<Premise, PremiseItem>();
    }

    public static Premise ToEntity(this PremiseModel model)
    {
        return model.MapTo<PremiseModel, Premise>();
    }

    /// <summary>
    /// PremiseFinancial gets only ToDetail here, while PremiseContact and PremiseScore get both
    /// ToDetail and ToItem. Each of those is a separate type pair, so a field change must be
    /// handled in each pair that should show it.
    /// </summary>
    public static PremiseFinancialDetail ToDetail(this PremiseFinancial entity)
    {
        return entity.MapTo<PremiseFinancial, PremiseFinancialDetail>();
    }

    public static PremiseFinancial ToEntity(this PremiseFinancialModel model)
    {
        return model.MapTo<PremiseFinancialModel, PremiseFinancial>();
    }

    public static PremiseContactDetail ToDetail(this PremiseContact entity)
    {
        return entity.MapTo<PremiseContact, PremiseContactDetail>();
    }

    public static PremiseContactItem ToItem(this PremiseContact entity)
    {
        return entity.MapTo<PremiseContact, PremiseContactItem>();
    }

    public static PremiseContact ToEntity(this PremiseContactModel model)
    {
        return model.MapTo<PremiseContactModel, PremiseContact>();
    }
    
    public static PremiseScoreDetail ToDetail(this PremiseScore entity)
    {
        return entity.MapTo<PremiseScore, PremiseScoreDetail>();
    }
    
    public static PremiseScoreItem ToItem(this PremiseScore entity)
    {
        return entity.MapTo<PremiseScore, PremiseScoreItem>();
    }
    
    public static PremiseScoringCriteriaItem ToItem(this PremiseScoringCriteria entity)
    {
        return entity.MapTo<PremiseScoringCriteria, PremiseScoringCriteriaItem>();
    }
    
    public static PremiseScoringCriteria ToEntity(this PremiseScoringCriteriaModel model)
    {
        return model.MapTo<PremiseScoringCriteriaModel, PremiseScoringCriteria>();
    }

    /// <summary>
    /// This returns the same model type that ToEntity above accepts, so a field added to either
    /// side needs handling in both directions for the round trip to keep it.
    /// </summary>
    public static PremiseScoringCriteriaModel ToModel(this PremiseScoringCriteria entity)
    {
        return entity.MapTo<PremiseScoringCriteria, PremiseScoringCriteriaModel>();
    }
    
    public static PremiseScoringOptionItem ToItem(this PremiseScoringOption entity)
    {
        return entity.MapTo<PremiseScoringOption, PremiseScoringOptionItem>();
    }
    
    public static PremiseScoringOption ToEntity(this PremiseScoringOptionModel model)
    {
        return model.MapTo<PremiseScoringOptionModel, PremiseScoringOption>();
    }

    /// <summary>
    /// Like the scoring criteria pair, this mirrors ToEntity for scoring options, and both type
    /// pairs must change together.
    /// </summary>
    public static PremiseScoringOptionModel ToModel(this PremiseScoringOption entity)
    {
        return entity.MapTo<PremiseScoringOption, PremiseScoringOptionModel>();
    }
}
