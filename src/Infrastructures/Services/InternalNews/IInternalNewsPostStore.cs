/*
 * Declares conditional state changes on an internal news post. Publish, schedule and unpublish
 * each take an expected InternalNewsPostVersion, archive takes an expected InternalNewsStatus, and
 * all four return a bool.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public interface IInternalNewsPostStore
{
    /// <summary>
    /// The Try prefix and the expected argument mark these as conditional writes, whose bool result
    /// callers must check.
    /// </summary>
    Task<bool> TryPublishAsync(
        int postId,
        InternalNewsPostVersion expected,
        InternalNewsPublishWrite write);

    Task<bool> TryScheduleAsync(
        int postId,
        InternalNewsPostVersion expected,
        DateTimeOffset publishAt,
        DateTimeOffset now,
        int userId,
        string userName);

    Task<bool> TryUnpublishAsync(
        int postId,
        InternalNewsPostVersion expected,
        DateTimeOffset now,
        int userId,
        string userName);

    Task<bool> TryArchiveAsync(
        int postId,
        InternalNewsStatus expected,
        DateTimeOffset now,
        int userId,
        string userName);

    /// <summary>
    /// Returns no result and covers both reading and acknowledging through the acknowledge flag.
    /// </summary>
    Task MarkReadAsync(
        int postId,
        int userId,
        string userName,
        bool acknowledge,
        DateTimeOffset now);
}
