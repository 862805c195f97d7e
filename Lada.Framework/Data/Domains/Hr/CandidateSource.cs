/*
 * Lists where a candidate came from; values start at 1, so the default value 0 names no source.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Nguồn ứng viên.
/// </summary>
public enum CandidateSource
{
    [Description("Website")]
    Website = 1,
    [Description("Facebook")]
    Facebook = 2,
    [Description("Người quen giới thiệu")]
    Referral = 3,
    [Description("Trang tuyển dụng")]
    JobBoard = 4,
    [Description("Khác")]
    Other = 5
}
