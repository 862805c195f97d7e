/*
 * Converts HR domain entities into item and model objects, and models back into entities, through
 * small extension methods that each forward to the generic MapTo with explicit source and
 * destination types. The overloads share the names ToItem and ToEntity, so the compiler picks one
 * by the static type of the receiver. ToItemWithMedia is the only asynchronous method: it starts
 * from the same plain Attendance mapping, then fills the check-in and check-out media lists,
 * resolving each media's system path to a URL through IUnifiedMediaService. The methods share no
 * state and can be called in any order.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Extensions;
using Lada.Framework.Infrastructures.Services;
namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// حل جایگزین موقت برای مشکل AutoMapper
/// به جای استفاده از Dictionary پیچیده، از Extension Methods ساده استفاده می‌کنیم
/// </summary>
public static class HrMappingExtensions
{
    // ====== JobPost ======
    public static JobPostModel ToModel(this JobPost entity)
    {
        // Both type arguments are given explicitly, so the mapping pair is fixed here rather than
        // inferred from the receiver.
        return entity.MapTo<JobPost, JobPostModel>();
    }

    public static JobPostItem ToItem(this JobPost entity)
    {
        return entity.MapTo<JobPost, JobPostItem>();
    }
    /// <summary>
    /// Turns an incoming model into a JobPost entity, the reverse of ToModel.
    /// </summary>
    public static JobPost ToEntity(this JobPostModel model)
    {
        return model.MapTo<JobPostModel, JobPost>();
    }

    // ====== Candidate ======
    public static CandidateModel ToModel(this Candidate entity)
    {
        return entity.MapTo<Candidate, CandidateModel>();
    }

    /// <summary>
    /// Maps the same Candidate source as ToModel, but to a separate review-model type.
    /// </summary>
    public static CandidateReviewModel ToReviewModel(this Candidate entity)
    {
        return entity.MapTo<Candidate, CandidateReviewModel>();
    }
    public static CandidateItem ToItem(this Candidate entity)
    {
        return entity.MapTo<Candidate, CandidateItem>();
    }
    /// <summary>
    /// Turns a CandidateModel back into a Candidate entity.
    /// </summary>
    public static Candidate ToEntity(this CandidateModel model)
    {
        return model.MapTo<CandidateModel, Candidate>();
    }

    // ====== Attendance ======
    public static AttendanceItem ToItem(this Attendance entity)
    {
        // Performs no media URL lookup; ToItemWithMedia does that work on top of the same mapping.
        return entity.MapTo<Attendance, AttendanceItem>();
    }

    // ====== EvaluationCriteriaGroup ======
    public static EvaluationCriteriaGroupItem ToItem(this EvaluationCriteriaGroup entity)
    {
        return entity.MapTo<EvaluationCriteriaGroup, EvaluationCriteriaGroupItem>();
    }

    /// <summary>
    /// The group entity is built from the model only; the entity-to-model direction is not offered
    /// here.
    /// </summary>
    public static EvaluationCriteriaGroup ToEntity(this EvaluationCriteriaGroupModel model)
    {
        return model.MapTo<EvaluationCriteriaGroupModel, EvaluationCriteriaGroup>();
    }

    // ====== EvaluationCriteria ======
    public static EvaluationCriteriaItem ToItem(this EvaluationCriteria entity)
    {
        return entity.MapTo<EvaluationCriteria, EvaluationCriteriaItem>();
    }

    public static EvaluationCriteria ToEntity(this EvaluationCriteriaModel model)
    {
        return model.MapTo<EvaluationCriteriaModel, EvaluationCriteria>();
    }

    // ====== DriverEvaluation ======
    public static DriverEvaluationItem ToItem(this DriverEvaluation entity)
    {
        return entity.MapTo<DriverEvaluation, DriverEvaluationItem>();
    }

    // ====== DriverEvaluationDetail ======
    public static DriverEvaluationDetailItem ToItem(this DriverEvaluationDetail entity)
    {
        return entity.MapTo<DriverEvaluationDetail, DriverEvaluationDetailItem>();
    }

    // ====== DriverSalaryScale ======
    public static DriverSalaryScaleItem ToItem(this DriverSalaryScale entity)
    {
        return entity.MapTo<DriverSalaryScale, DriverSalaryScaleItem>();
    }

    /// <summary>
    /// As with the other ToEntity methods, this one only maps the model to the entity.
    /// </summary>
    public static DriverSalaryScale ToEntity(this DriverSalaryScaleModel model)
    {
        return model.MapTo<DriverSalaryScaleModel, DriverSalaryScale>();
    }

    // ====== EmployeeSalaryConfig ======
    public static EmployeeSalaryConfigItem ToItem(this EmployeeSalaryConfig entity)
    {
        return entity.MapTo<EmployeeSalaryConfig, EmployeeSalaryConfigItem>();
    }

    public static EmployeeSalaryConfig ToEntity(this EmployeeSalaryConfigModel model)
    {
        return model.MapTo<EmployeeSalaryConfigModel, EmployeeSalaryConfig>();
    }

    // ====== HrPermissionMapping ======
    public static HrPermissionMappingItem ToItem(this HrPermissionMapping entity)
    {
        return entity.MapTo<HrPermissionMapping, HrPermissionMappingItem>();
    }

    public static HrPermissionMapping ToEntity(this HrPermissionMappingModel model)
    {
        return model.MapTo<HrPermissionMappingModel, HrPermissionMapping>();
    }

    // ====== SalesCommissionTier ======
    public static SalesCommissionTierItem ToItem(this SalesCommissionTier entity)
    {
        return entity.MapTo<SalesCommissionTier, SalesCommissionTierItem>();
    }

    public static SalesCommissionTier ToEntity(this SalesCommissionTierModel model)
    {
        return model.MapTo<SalesCommissionTierModel, SalesCommissionTier>();
    }

    // ====== SalaryOtherDeduction ======
    public static SalaryOtherDeductionItem ToItem(this SalaryOtherDeduction entity)
    {
        return entity.MapTo<SalaryOtherDeduction, SalaryOtherDeductionItem>();
    }

    public static SalaryOtherDeduction ToEntity(this SalaryOtherDeductionModel model)
    {
        return model.MapTo<SalaryOtherDeductionModel, SalaryOtherDeduction>();
    }

    // ====== PayrollAdjustment ======
    public static PayrollAdjustmentItem ToItem(this PayrollAdjustment entity)
    {
        return entity.MapTo<PayrollAdjustment, PayrollAdjustmentItem>();
    }

    public static PayrollAdjustment ToEntity(this PayrollAdjustmentModel model)
    {
        return model.MapTo<PayrollAdjustmentModel, PayrollAdjustment>();
    }

    // ====== EmployeePayrollRecord ======
    public static EmployeePayrollRecordItem ToItem(this EmployeePayrollRecord entity)
    {
        // Only the entity-to-item direction exists for payroll records here.
        return entity.MapTo<EmployeePayrollRecord, EmployeePayrollRecordItem>();
    }

    // ====== Attendance ToItem with Media ======
    /// <summary>
    /// Converts Attendance entity to AttendanceItem with media download URLs
    /// </summary>
    /// <param name="entity">Attendance entity with AttendanceMedias loaded</param>
    /// <param name="unifiedMediaService">Media service to generate download URLs</param>
    /// <returns>AttendanceItem with media URLs populated</returns>
    public static async Task<AttendanceItem> ToItemWithMedia(this Attendance entity, IUnifiedMediaService unifiedMediaService)
    {
        // This is the same mapping as the plain ToItem, so the item's other fields match what that
        // method returns.
        var item = entity.MapTo<Attendance, AttendanceItem>();

        // If the media collection is null or empty, the mapped item is returned unchanged, with no
        // service calls made.
        if (entity.AttendanceMedias != null && entity.AttendanceMedias.Any())
        {
            // Each URL is awaited inside the loop, so lookups run one after another in collection
            // order; n media entries cost n sequential calls.
            foreach (var attendanceMedia in entity.AttendanceMedias)
            {
                // Link rows whose Media is null are skipped entirely and add nothing to either
                // list.
                if (attendanceMedia.Media != null)
                {
                    // A null AltText or Caption becomes an empty string. The URL is fetched before
                    // the type is checked, so a row of any other type still makes one service call
                    // and is then discarded.
                    var mediaItem = new AttendanceMediaItem
                    {
                        Id = attendanceMedia.Media.Id,
                        AltText = attendanceMedia.Media.AltText ?? string.Empty,
                        Caption = attendanceMedia.Media.Caption ?? string.Empty,
                        DisplayOrder = attendanceMedia.Media.DisplayOrder,
                        Url = await unifiedMediaService.GetUrlBySystemPathAsync(attendanceMedia.Media.SystemPath)
                    };

                    // Organize by media type
                    if (attendanceMedia.Type == AttendanceMediaType.CheckIn)
                    {
                        // The Add calls here and below need the mapped item's media lists to be
                        // non-null. For example, one CheckIn row and two CheckOut rows give one
                        // and two entries.
                        item.CheckInMedias.Add(mediaItem);
                    }
                    else if (attendanceMedia.Type == AttendanceMediaType.CheckOut)
                    {
                        // Rows are added in collection order. DisplayOrder is copied onto each
                        // item but is not used to sort the list.
                        item.CheckOutMedias.Add(mediaItem);
                    }
                }
            }
        }

        // Only the check-in and check-out lists are filled here.
        return item;
    }
}
