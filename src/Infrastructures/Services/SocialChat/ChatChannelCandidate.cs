using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>صلاحية موظف لقناة دردشة مع وزنه.</summary>
public sealed class ChatChannelCandidate
{
    /// <summary>
    /// A staff member appears here once per channel they are permitted on, together with the share
    /// weight that applies to them.
    /// </summary>
    public int StaffId { get; set; }

    /// <summary>true إذا حُدّد الوزن صراحةً.</summary>
    public bool HasWeightOverride { get; set; }

    /// <summary>
    /// This defaults to 1, so a staff member without an override gets an equal share.
    /// </summary>
    public decimal Weight { get; set; } = 1m;
}
