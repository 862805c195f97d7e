using Lada.Framework.Data.Domains.Categories;
using System;
using System.Linq.Expressions;
namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    // Shared rules for the OPTIONAL active-area/agency links on CMS content.
    // "Value greater than zero" == linked.
    // On UPDATE a missing value means "no change — keep current", while a supplied value <= 0
    // clears the link. CREATE has no current row, so there it is save-as-given.
    // Expressions are reusable as a Where() predicate and compiled via .Compile().
    public static class CmsOptionalLink
    {
        // Route active-area: a city locations row — Level == 1 && LevelType == 2.
        // Inlined literals so the tree translates to SQL.
        public static readonly Expression<Func<Location, bool>> IsRouteCity =
            l => l.Level == 1 && (int)l.LevelType == 2;

        // Linkable agency: AgencyType 3 or 2 only.
        public static readonly Expression<Func<Agency, bool>> IsLinkableAgency =
            a => (int)a.AgencyType == 3 || (int)a.AgencyType == 2;

        // UPDATE rule: returns the value to persist (missing keeps current, <= 0 clears, else incoming).
        public static int? ApplyOnUpdate(int? incoming, int? current)
            => incoming.HasValue ? (incoming > 0 ? incoming : null) : current;

        // CREATE rule: save-as-given (no current row to keep).
        public static int? ApplyOnCreate(int? incoming)
            => incoming.HasValue && incoming > 0 ? incoming : null;

        // True when an incoming positive value differs from the current value.
        public static bool NeedsValidation(int? incoming, int? current)
            => incoming.HasValue && incoming > 0 && incoming != current;
    }
}
