/*
 * Links an agency to an optional start date and checks creation times against it, reading dates in
 * the fixed Vietnam offset.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using System;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed record FranchiseWalletHolder(int AgencyId, DateTime? StartDate)
    {
        public bool Covers(DateTimeOffset? createdTime)
        {
            if (StartDate is { } start && createdTime is { } created)
            {
                // The date in that offset decides, not the UTC date; a missing start date or
                // creation time counts as covered.
                return created.ToOffset(FranchiseSettlementRules.VietnamOffset).Date >= start;
            }

            return true;
        }

        public DateTimeOffset? Cutoff
        {
            get
            {
                if (StartDate is not { } start)
                {
                    return null;
                }

                // Midnight at the start of the start date, in that offset.
                return new DateTimeOffset(
                    DateTime.SpecifyKind(start.Date, DateTimeKind.Unspecified),
                    FranchiseSettlementRules.VietnamOffset);
            }
        }
    }
}
