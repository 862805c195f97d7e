/*
 * Holds the result of a deployed analytics check as plain data, with no logic of its own.
 * AnalyticsDeployCheck is the root and gathers the settings, read-login, table, load-run, role,
 * client, config and survey parts. Its list members default to empty lists, so a result that was
 * never filled can still be iterated without null checks. Its single-object parts are nullable and
 * may be absent.
 */
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics
{
    /// <summary>
    /// 배포된 앱에서 분석 저장소를 DB에서 바로 확인한 결과.
    /// </summary>
    public sealed record AnalyticsDeployCheck
    {
        public DateTimeOffset CheckedAt { get; init; }
        public string Environment { get; init; } = string.Empty;
        public bool Enabled { get; init; }
        public string SchemaVersion { get; init; } = string.Empty;

        public AnalyticsDeploySettings? Settings { get; init; }
        public AnalyticsDeployReadLogin? ReadLogin { get; init; }
        public IReadOnlyList<AnalyticsDeployTable> Tables { get; init; } = new List<AnalyticsDeployTable>();

        /// <summary>주제별 최신 적재 상태.</summary>
        public IReadOnlyList<AnalyticsDeployLoadRun> LoadRuns { get; init; } = new List<AnalyticsDeployLoadRun>();

        public AnalyticsDeployRole? Role { get; init; }
        public AnalyticsDeployClients? OAuthClients { get; init; }
        public IReadOnlyList<AnalyticsDeployConfig> Configs { get; init; } = new List<AnalyticsDeployConfig>();
        public AnalyticsDeploySurvey? Survey { get; init; }
    }

    public sealed record AnalyticsDeploySettings(
        string Path,
        string Resource,
        string? ProtectedResourceMetadataUrl,
        bool SeparateReadConnection,
        bool PersistentCodeHashKey,
        IReadOnlyList<string> StartupWarnings);

    /// <summary>
    /// Every member is nullable, so a value that was never set stays distinguishable from false or
    /// zero.
    /// </summary>
    public sealed record AnalyticsDeployReadLogin(
        string? Login,
        string? DatabaseUser,
        bool? IsReaderMember,
        bool? CanReadAnalytics,
        bool? DboDenied,
        int? DboErrorNumber,
        string? Error);

    /// <summary>
    /// Rows is a long, so row counts above int range still fit.
    /// </summary>
    public sealed record AnalyticsDeployTable(string Table, long Rows);

    /// <summary>
    /// This is a class rather than a record, so two instances compare equal only when they are the
    /// same object.
    /// </summary>
    public sealed class AnalyticsDeployLoadRun
    {
        public string Topic { get; init; } = string.Empty;
        public string? LastStatus { get; init; }
        public DateTimeOffset? LastStartedAt { get; init; }
        public DateTimeOffset? LastFinishedAt { get; init; }
        public int? LastRowCount { get; init; }
        public string? LastMessage { get; init; }
        public DateTimeOffset? LastSuccessAt { get; init; }
        /// <summary>
        /// Unlike the other timestamps, this is a DateTime and carries no offset.
        /// </summary>
        public DateTime? CoverFrom { get; init; }
    }

    public sealed record AnalyticsDeployRole(string Name, bool Seeded, int Users);
}
