using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Who may receive an internal news post beyond its audience rows: the company's own staff only,
/// or also the franchise post offices. Lada and Fenlelix name the same company.
/// </summary>
public enum InternalNewsAudienceScope
{
    [Description("Chỉ nhân viên FENLELIX")]
    StaffOnly = 0,
    FenlelixOnly = StaffOnly,
    LadaOnly = StaffOnly,
    Internal = StaffOnly,

    [Description("Gồm cả bưu cục nhượng quyền")]
    AllIncludingFranchise = 1,
    Everyone = AllIncludingFranchise,
}
