/*
 * Returns one premise with its code, status, agency, city, district and ward (each as an id beside
 * its name), address, coordinates, score and creator. It also carries nested records for financial
 * terms, contacts, scores and media. Strings default to empty and the three lists to new empty
 * lists, so a result built without data still has no null collections. Only Financial, the
 * coordinates, map URL, description and created time start out null.
 */
using System;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Premises
{
    public class PremiseResult : BaseResult
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public PremiseStatus Status { get; set; }
        public int AgencyId { get; set; }
        public string AgencyName { get; set; } = string.Empty;
        public int CityId { get; set; }
        public string CityName { get; set; } = string.Empty;
        public int DistrictId { get; set; }
        public string DistrictName { get; set; } = string.Empty;
        public int WardId { get; set; }
        public string WardName { get; set; } = string.Empty;
        public string AddressDetail { get; set; } = string.Empty;
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string? GoogleMapUrl { get; set; }
        /// <summary>
        /// Stored as given; nothing here sums Scores to produce or check it.
        /// </summary>
        public int TotalScore { get; set; }
        public string? Description { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        public string CreatedByUserName { get; set; } = string.Empty;
        public PremiseFinancialDetail? Financial { get; set; }
        public List<PremiseContactDetail> Contacts { get; set; } = new();
        public List<PremiseScoreDetail> Scores { get; set; } = new();
        public List<PremiseMediaDetail> Medias { get; set; } = new();
    }

    /// <summary>
    /// Every rent and term field is nullable except CanProvideVatInvoice, which defaults to false
    /// when unset.
    /// </summary>
    public class PremiseFinancialDetail
    {
        public int Id { get; set; }
        public decimal? AskingRent { get; set; }
        public decimal? NegotiatedRent { get; set; }
        public int? DepositMonths { get; set; }
        public int? PaymentPeriodMonths { get; set; }
        public int? FreeFitOutDays { get; set; }
        public DateTime? AvailableFromDate { get; set; }
        public bool CanProvideVatInvoice { get; set; }
        public string? LegalNote { get; set; }
    }

    /// <summary>
    /// One criterion's answer and score; SelectedOption, TextValue and NumericValue are all
    /// optional, while Score is a plain int that defaults to 0.
    /// </summary>
    public class PremiseScoreDetail
    {
        public int Id { get; set; }
        public int CriteriaId { get; set; }
        public string CriteriaName { get; set; } = string.Empty;
        public ScoringCriteriaType CriteriaType { get; set; }
        public int? SelectedOptionId { get; set; }
        public string? SelectedOptionLabel { get; set; }
        public string? TextValue { get; set; }
        public decimal? NumericValue { get; set; }
        public int Score { get; set; }
        public string? Note { get; set; }
    }
}
