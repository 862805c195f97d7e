/*
 * Turns a ReconciliationVisibility into a comma-separated user-id filter, or into a yes/no answer
 * for one cashier.
 */
using System.Linq;
using Soldevel.BackEnd.Infrastructures.Services.Finance;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public static class CashierScope
    {
        /// <param name="userIds">null = không giới hạn; chuỗi rỗng = không thấy ai.</param>
        public static bool TryGetUserIdsParameter(ReconciliationVisibility visibility, out string userIds)
        {
            userIds = null;

            // Null or empty visibility returns false and leaves userIds null.
            if (visibility == null || visibility.IsEmpty)
            {
                return false;
            }

            if (visibility.Unrestricted)
            {
                return true;
            }

            // Restricted visibility joins the ids with commas; for example, 3 and 7 become "3,7".
            userIds = string.Join(",", visibility.VisibleStaffIds);
            return true;
        }

        public static bool CanSee(ReconciliationVisibility visibility, int cashierUserId)
        {
            if (visibility == null || cashierUserId <= 0)
            {
                return false;
            }

            return visibility.Unrestricted || visibility.VisibleStaffIds.Contains(cashierUserId);
        }
    }
}
