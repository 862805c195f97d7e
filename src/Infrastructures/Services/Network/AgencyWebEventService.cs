/*
 * Plain mutable row shapes carrying web event tallies: counts and session counts per agency and
 * event type, first time per session hash and event type, source JSON counts per session, and
 * counts grouped by a string key. They hold no logic.
 */
using Newtonsoft.Json;
using Lada.Framework.Data.Domains.Network;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed class AgencyWebEventCountRow
    {
        public int AgencyId { get; set; }
        public AgencyWebEventType EventType { get; set; }
        public int Count { get; set; }
        public int Sessions { get; set; }
    }

    public sealed class AgencyWebSessionRow
    {
        /// <summary>
        /// Defaults to empty rather than null, so readers can use it without a null check.
        /// </summary>
        public string SessionHash { get; set; } = string.Empty;
        public AgencyWebEventType EventType { get; set; }
        public DateTimeOffset FirstAt { get; set; }
    }

    public sealed class AgencyWebSourceSessionRow
    {
        public string SessionHash { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, unlike SessionHash, so a row without a source keeps null here.
        /// </summary>
        public string? SourceJson { get; set; }
        public AgencyWebEventType EventType { get; set; }
        public int Count { get; set; }
    }

    public sealed class AgencyWebEventKeyRow
    {
        /// <summary>
        /// Declared non-nullable but set to null!, so it stays null until assigned.
        /// </summary>
        public string Key { get; set; } = null!;
        public AgencyWebEventType EventType { get; set; }
        public int Count { get; set; }
        public int Sessions { get; set; }
    }
}
