using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

public class FranchiseLeadStatusModel
{
    public int Id { get; set; }
    /// <summary>
    /// The new status to apply; AppointmentAt and AppointmentPlace only matter for statuses that
    /// book a meeting.
    /// </summary>
    public FranchiseLeadStatus Status { get; set; }
    public string? StatusNote { get; set; }
    public DateTimeOffset? AppointmentAt { get; set; }
    public string? AppointmentPlace { get; set; }
}

public class FranchiseLeadModel
{
    /// <summary>
    /// Zero means create; any other value updates the existing lead.
    /// </summary>
    public int Id { get; set; }               // 0 = tạo mới
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? ProvinceCode { get; set; }
    public string? Area { get; set; }
    public bool NotifyWhenOpen { get; set; }    // tư vấn viên đã đồng ý nhận thông báo mở mạng lưới
    public string? BusinessStatus { get; set; }
    public string? Occupation { get; set; }
    public FranchiseLeadChannel Channel { get; set; }
}

public class FranchiseLeadCreateModel : FranchiseLeadModel
{
    public string? Note { get; set; }

    /// <summary>S2.6 — assign subject at create time; 0/null = no assignment.</summary>
    public int? PicId { get; set; }
}

/// <summary>S2.6 — bulk timeline (already has POST /timeline with body {id,...}; this is for the bulk shape).</summary>
public class FranchiseLeadTimelineModel
{
    public List<int>? Ids { get; set; }
}

/// <summary>S2.6 — single assign for grid row.</summary>
public class FranchiseLeadAssignModel
{
    public int Id { get; set; }
    /// <summary>
    /// Null clears the assignment of the lead.
    /// </summary>
    public int? PicId { get; set; }
}

/// <summary>S2.6 — bulk assign.</summary>
public class FranchiseLeadAssignManyModel
{
    public List<int>? Ids { get; set; }
    public int? PicId { get; set; }
}
