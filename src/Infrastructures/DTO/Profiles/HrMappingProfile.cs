/*
 * Registers the HR maps for job posts, candidates, attendance, evaluation criteria, driver
 * evaluations, salary scales and configs, permission mappings and payroll. Entity-to-item maps
 * turn enums into their descriptions and pass times through Shown. They fall back to empty
 * strings, null or 0 when a navigation is absent. Model-to-entity maps copy fields by matching
 * names with no special rules. Shown is the one helper the maps share.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// AutoMapper profile for the HR pairs HrMappingExtensions maps. Times shown in lists are
/// day-first on a 24-hour clock in the business time zone and dates day-first; a null time gives
/// an empty string. UserName and UserFullName come from the loaded User.
/// </summary>
public class HrMappingProfile : Profile
{
    /// <summary>
    /// Converts the instant into DateTimeHelper.BusinessTimeZone before formatting, so the clock
    /// time shown is in the business zone whatever offset was stored. A null value returns none
    /// unchanged, which lets each map choose an empty string (most times) or null (CheckOutTime,
    /// ConfirmedAt) so a screen can tell that a value is missing. In these formats "/" is the
    /// current culture's date separator and ":" its time separator.
    /// </summary>
    private static string? Shown(DateTimeOffset? value, string format, string? none)
        => value.HasValue ? TimeZoneInfo.ConvertTime(value.Value, DateTimeHelper.BusinessTimeZone).ToString(format) : none;

    /// <summary>
    /// All maps are registered here; any member a map does not configure is copied by matching
    /// name.
    /// </summary>
    public HrMappingProfile()
    {
        // JobPost
        CreateMap<JobPost, JobPostModel>()
            .ForMember(dest => dest.Tags, opt => opt.MapFrom(src =>
                src.JobPostTags.Where(jt => jt.Tag != null)
                    .Select(jt => new JobPostTagModel { Id = jt.TagId, Name = jt.Tag!.Name }).ToList()));
        // Slug is filled only when a UrlRecord is loaded and has a positive Id, and is otherwise
        // empty. CandidateCount counts only candidates whose IsDeleted is false, so two live
        // candidates and one deleted give 2. Start and end dates also go through Shown, so they
        // show the calendar day in the business zone.
        CreateMap<JobPost, JobPostItem>()
            .ForMember(dest => dest.Slug, opt => opt.MapFrom(src =>
                src.UrlRecord != null && src.UrlRecord.Id > 0 ? src.UrlRecord.Slug : ""))
            .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedByUserName))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")))
            .ForMember(dest => dest.StartDate, opt => opt.MapFrom(src => Shown(src.StartDate, "dd/MM/yyyy", "")))
            .ForMember(dest => dest.EndDate, opt => opt.MapFrom(src => Shown(src.EndDate, "dd/MM/yyyy", "")))
            .ForMember(dest => dest.CandidateCount, opt => opt.MapFrom(src => src.Candidates.Count(c => !c.IsDeleted)));
        // Form-to-entity copy by matching member names, with no member configured specially.
        CreateMap<JobPostModel, JobPost>();

        // Candidate
        CreateMap<Candidate, CandidateModel>();
        // Copies by matching names only; nothing here converts times or enums.
        CreateMap<Candidate, CandidateReviewModel>();
        // StatusStr is the status enum's description. Both times pass through Shown, so a null
        // CvUploadedTime shows as an empty string.
        CreateMap<Candidate, CandidateItem>()
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedByUserName))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")))
            .ForMember(dest => dest.CvUploadedTime, opt => opt.MapFrom(src =>
                Shown(src.CvUploadedTime, "dd/MM/yyyy HH:mm", "")));
        // Reverse copy by names, like the job post form map.
        CreateMap<CandidateModel, Candidate>();

        // Attendance: the photo lists are filled by the callers.
        CreateMap<Attendance, AttendanceItem>()
            .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.User != null ? src.User.UserName : ""))
            .ForMember(dest => dest.CheckInTime, opt => opt.MapFrom(src => Shown(src.CheckInTime, "dd/MM/yyyy HH:mm", "")))
            .ForMember(dest => dest.CheckOutTime, opt => opt.MapFrom(src =>
                Shown(src.CheckOutTime, "dd/MM/yyyy HH:mm", null)))
            .ForMember(dest => dest.CheckInMedias, opt => opt.Ignore())
            .ForMember(dest => dest.CheckOutMedias, opt => opt.Ignore());

        // Evaluation criteria
        CreateMap<EvaluationCriteriaGroup, EvaluationCriteriaGroupItem>()
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")));
        // Form to entity by names; the group item map above only reformats CreatedTime.
        CreateMap<EvaluationCriteriaGroupModel, EvaluationCriteriaGroup>();
        // The criteria item and form maps take no custom members.
        CreateMap<EvaluationCriteria, EvaluationCriteriaItem>();
        CreateMap<EvaluationCriteriaModel, EvaluationCriteria>();

        // Driver evaluations
        CreateMap<DriverEvaluation, DriverEvaluationItem>()
            .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.User != null ? src.User.UserName : ""))
            .ForMember(dest => dest.EvaluationTypeStr, opt => opt.MapFrom(src => src.EvaluationType.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.DeterminedSalaryScaleName, opt => opt.MapFrom(src =>
                src.DeterminedSalaryScale != null ? src.DeterminedSalaryScale.LevelName : null))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")));
        // GroupName needs both Criteria and its Group loaded and is otherwise empty. MaxScore
        // falls back to 0 when Criteria is absent.
        CreateMap<DriverEvaluationDetail, DriverEvaluationDetailItem>()
            .ForMember(dest => dest.GroupName, opt => opt.MapFrom(src =>
                src.Criteria != null && src.Criteria.Group != null ? src.Criteria.Group.Name : ""))
            .ForMember(dest => dest.MaxScore, opt => opt.MapFrom(src => src.Criteria != null ? src.Criteria.MaxScore : 0));

        // Salary scales and configs
        CreateMap<DriverSalaryScale, DriverSalaryScaleItem>();
        CreateMap<DriverSalaryScaleModel, DriverSalaryScale>();
        // EffectiveFrom and EffectiveTo are formatted as stored, not through Shown, so no
        // business-zone conversion applies, and a missing EffectiveTo stays null. EvaluationScore
        // is the linked evaluation's TotalScorePercent, or null when there is none.
        // EmployeeCategoryName is ignored, so whoever maps this item must set it.
        CreateMap<EmployeeSalaryConfig, EmployeeSalaryConfigItem>()
            .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.User != null ? src.User.UserName : ""))
            .ForMember(dest => dest.SalaryModeStr, opt => opt.MapFrom(src => src.SalaryMode.GetDescription()))
            .ForMember(dest => dest.EffectiveFrom, opt => opt.MapFrom(src => src.EffectiveFrom.ToString("dd/MM/yyyy")))
            .ForMember(dest => dest.EffectiveTo, opt => opt.MapFrom(src =>
                src.EffectiveTo.HasValue ? src.EffectiveTo.Value.ToString("dd/MM/yyyy") : null))
            .ForMember(dest => dest.EvaluationScore, opt => opt.MapFrom(src =>
                src.DriverEvaluation != null ? src.DriverEvaluation.TotalScorePercent : (decimal?)null))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")))
            .ForMember(dest => dest.EmployeeCategoryName, opt => opt.Ignore());
        // The salary config form and the commission tier pairs copy by member names.
        CreateMap<EmployeeSalaryConfigModel, EmployeeSalaryConfig>();
        CreateMap<SalesCommissionTier, SalesCommissionTierItem>();
        CreateMap<SalesCommissionTierModel, SalesCommissionTier>();

        // HR permission mapping
        CreateMap<HrPermissionMapping, HrPermissionMappingItem>()
            .ForMember(dest => dest.EmployeeCategoryName, opt => opt.MapFrom(src => src.EmployeeCategory.GetDescription()));
        // Form to entity by names; the category description in the item map above is one-way.
        CreateMap<HrPermissionMappingModel, HrPermissionMapping>();

        // Payroll
        CreateMap<SalaryOtherDeduction, SalaryOtherDeductionItem>();
        // Deductions map by names in both directions.
        CreateMap<SalaryOtherDeductionModel, SalaryOtherDeduction>();
        // TypeStr is one of two fixed labels, the first when IsPenalty is true.
        CreateMap<PayrollAdjustment, PayrollAdjustmentItem>()
            .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.User != null ? src.User.UserName : ""))
            .ForMember(dest => dest.TypeStr, opt => opt.MapFrom(src => src.IsPenalty ? "Phạt" : "Thưởng"))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")));
        CreateMap<PayrollAdjustmentModel, PayrollAdjustment>();
        // Period pads the month to two digits before the slash and year, so Month 3 gives "03/"
        // followed by the year. IsExpensePaid is true only when an Expense is loaded and its
        // status is Paid. ConfirmedAt stays null while the record is unconfirmed.
        CreateMap<EmployeePayrollRecord, EmployeePayrollRecordItem>()
            .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.User != null ? src.User.UserName : ""))
            .ForMember(dest => dest.Period, opt => opt.MapFrom(src => $"{src.Month:00}/{src.Year}"))
            .ForMember(dest => dest.SalaryModeStr, opt => opt.MapFrom(src => src.SalaryMode.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.IsExpensePaid, opt => opt.MapFrom(src =>
                src.Expense != null && src.Expense.Status == ExpenseStatus.Paid))
            .ForMember(dest => dest.ConfirmedAt, opt => opt.MapFrom(src =>
                Shown(src.ConfirmedAt, "dd/MM/yyyy HH:mm", null)))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                Shown(src.CreatedTime, "dd/MM/yyyy HH:mm", "")));
    }
}
