/*
 * Holds the outcome of a chat quality recompute as init-only counts, a time window and failed
 * criteria names, fixed once the object is built.
 */
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality
{
    public sealed class ChatQualityRecomputeResult
    {
        public int StaffCount { get; init; }

        public int ScoreRowCount { get; init; }

        public int ProvisionalCount { get; init; }

        public int ActiveCriteriaCount { get; init; }

        public DateTimeOffset WindowFrom { get; init; }

        public DateTimeOffset WindowTo { get; init; }

        /// <summary>
        /// Defaults to an empty array, so callers can enumerate it without a null check when no
        /// failures are assigned.
        /// </summary>
        public IReadOnlyCollection<string> FailedCriteria { get; init; } = Array.Empty<string>();
    }
}
