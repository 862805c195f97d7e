/*
 * Declares a single async lookup that maps a user ID to a ReconciliationVisibility.
 */
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public interface IReconciliationVisibilityResolver
    {
        Task<ReconciliationVisibility> ResolveAsync(int userId);
    }
}
