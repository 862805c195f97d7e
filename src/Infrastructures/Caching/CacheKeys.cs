/*
 * Key formats, lifetimes and matching prefixes for cached user roles and app config.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.Caching
{
    public static class CacheKeys
    {
        public const string UserRoles = "UserRoles:{0}";
        public const string AppConfig = "AppConfig:{0}";

        public static class TTL
        {
            public static readonly TimeSpan UserRoles = TimeSpan.FromMinutes(15);
            public static readonly TimeSpan AppConfig = TimeSpan.FromHours(1);
        }

        /// <summary>
        /// Each prefix is its format without {0}, so string.Format(UserRoles, 5) gives UserRoles:5,
        /// which the prefix matches.
        /// </summary>
        public static class Prefixes
        {
            public const string UserRoles = "UserRoles:";
            public const string AppConfig = "AppConfig:";
        }
    }
}
