/*
 * Lists a candidate's stages from applying to onboarding, each with a Vietnamese display label.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Trạng thái ứng viên.
/// </summary>
public enum CandidateStatus
{
    [Description("Mới ứng tuyển")]
    New = 0,
    [Description("Đã liên hệ")]
    Contacted = 1,
    [Description("Hẹn phỏng vấn")]
    Interviewing = 2,
    [Description("Đạt")]
    Passed = 3,
    [Description("Không đạt")]
    Failed = 4,
    [Description("Đã nhận việc")]
    Onboarded = 5,
    /// <summary>
    /// NewOrApplied and ONBOARDED share the values of New and Onboarded, so they compare equal and
    /// converting the number back to a name may give either one.
    /// </summary>
    [Description("Mới ứng tuyển")]
    NewOrApplied = New,
    [Description("Đã nhận việc")]
    ONBOARDED = Onboarded
}
