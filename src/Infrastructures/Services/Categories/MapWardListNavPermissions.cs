/*
 * Turns a user's role names into two flags for the ward map list navigation, view and manage, each
 * granted by its own role name or by the Founder role.
 */
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public static class MapWardListNavPermissions
    {
        public const string View = "MapWardList.View";
        public const string Manage = "MapWardList.Manage";
        private const string Founder = "Founder";

        public static MapWardListNavFlags Resolve(IEnumerable<string> roles)
        {
            if (roles is null) return new(false, false);
            // Ordinal comparison makes matching case-sensitive, so "mapwardlist.view" grants
            // nothing.
            var set = new HashSet<string>(roles, StringComparer.Ordinal);
            bool founder = set.Contains(Founder);
            return new MapWardListNavFlags(
                founder || set.Contains(View),
                founder || set.Contains(Manage));
        }
    }

    public sealed record MapWardListNavFlags(bool CanView, bool CanManage);
}
