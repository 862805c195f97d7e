/*
 * Carries premises data between client and server. PremiseModel groups location, description, one
 * financial record, lists of contacts and criterion scores, and media changes in a single request.
 * Other models cover a status change and the scoring criteria with their options. New media arrive
 * as uploaded form files next to a list of media types, and removed media are named by id, so one
 * save can both add and delete files. Each scoring option has optional value bounds and a score,
 * and each PremiseScoreModel points at its criterion through CriteriaId.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;

public class PremiseContactModel
{
    public int Id { get; set; }

    public string FullName { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// New contacts start with the Owner role unless the client sends another.
    /// </summary>
    public PremiseContactRole Role { get; set; } = PremiseContactRole.Owner;

    public string? Note { get; set; }
}

public class PremiseFinancialModel
{
    public int Id { get; set; }
    public int PremiseId { get; set; }
    public decimal? AskingRent { get; set; }
    public decimal? NegotiatedRent { get; set; }
    public int? DepositMonths { get; set; }
    public int? PaymentPeriodMonths { get; set; }
    public int? FreeFitOutDays { get; set; }
    public DateTime? AvailableFromDate { get; set; }
    public bool CanProvideVatInvoice { get; set; }
    public string? LegalNote { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class PremiseModel
{
    public int Id { get; set; }

    public int AgencyId { get; set; }

    public string Code { get; set; } = string.Empty;

    public int CityId { get; set; }

    public int DistrictId { get; set; }

    public int WardId { get; set; }

    public string AddressDetail { get; set; } = string.Empty;

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    public string? GoogleMapUrl { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Unlike the lists below, Financial has no initializer, so it stays null when the request
    /// leaves it out.
    /// </summary>
    public PremiseFinancialModel Financial { get; set; }

    public List<PremiseContactModel> Contacts { get; set; } = new();

    public List<PremiseScoreModel> Scores { get; set; } = new();


    /// <summary>
    /// IFormFile entries are filled from multipart form data. When no files are posted the list
    /// stays null rather than empty.
    /// </summary>
    public List<IFormFile>? NewMediaFiles { get; set; }

    public List<PremiseMediaType>? NewMediaTypes { get; set; }

    public List<int>? DeleteMediaIds { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class PremiseStatusModel
{
    public int Id { get; set; }

    public PremiseStatus Status { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class PremiseScoreModel
{
    /// <summary>
    /// Names the criterion being answered. The answer itself may come as SelectedOptionId,
    /// TextValue or NumericValue, each of them nullable.
    /// </summary>
    public int CriteriaId { get; set; }

    public int? SelectedOptionId { get; set; }

    public string? TextValue { get; set; }

    public decimal? NumericValue { get; set; }

    public string? Note { get; set; }
}

public class PremiseScoringCriteriaModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public ScoringCriteriaType CriteriaType { get; set; }

    public bool IsActive { get; set; } = true;

    public int DisplayOrder { get; set; }

    public List<PremiseScoringOptionModel> Options { get; set; } = new();

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class PremiseScoringOptionModel
{
    public int Id { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Both bounds are nullable, so an option can leave one end of its range open.
    /// </summary>
    public decimal? MinValue { get; set; }

    public decimal? MaxValue { get; set; }

    public int Score { get; set; }

    public int DisplayOrder { get; set; }
}
