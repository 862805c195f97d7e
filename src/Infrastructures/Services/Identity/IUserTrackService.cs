/*
 * Declares an activity log per user. CreateAsync records an action with a description and the
 * acting CurrentUser. GetByUserIdAsync reads entries back, 50 by default.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public interface IUserTrackService
{
    /// <summary>
    /// Amount, note and before and after data default to null and the source to
    /// ActionSource.Manual, so callers pass them only when needed.
    /// </summary>
    Task CreateAsync(int userId, UserTrackAction action, string description, CurrentUser currentUser, decimal? amount = null, string note = null, string dataBefore = null, string dataAfter = null, ActionSource actionSource = ActionSource.Manual);
    Task<List<UserTrackItem>> GetByUserIdAsync(int userId, int take = 50);
}
