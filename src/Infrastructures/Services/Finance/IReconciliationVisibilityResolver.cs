using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Values are persisted or compared as integers, so keep the explicit numbers when reordering
    /// or adding members.
    /// </summary>
    public enum ReconciliationVisibility
    {
        All = 0,
        ApprovalAssignedOnly = 1,
        None = 2
    }

    /// <summary>
    /// Maps a user to how much reconciliation data they may see.
    /// </summary>
    public interface IReconciliationVisibilityResolver
    {
        Task<ReconciliationVisibility> ResolveAsync(int userId);
    }
}
