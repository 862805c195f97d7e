/*
 * Applies or removes one opening-hours exception across a set of agencies and a range of days in a
 * single request. RunAsync first checks the caller's scope, the agency list, write permission on
 * the Hours field group, the dates, the note and, for an open-day upsert, the times, and returns a
 * failed result at the first problem. It then loads profiles, agency codes and existing exceptions
 * for the whole range. For each agency and day it compares the stored state with the request and
 * queues inserts, updates or deletes only where something differs. Queued agencies are written in
 * one transaction, each through WriteVersionAsync with a change log, and the result lists every
 * agency with its counts and version number.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    private sealed partial class BulkExceptionContext
    {
        /// <summary>
        /// Reads this.service, this.actor and this.model from the enclosing context. Validation
        /// failures come back as failed results, while errors during saving propagate as
        /// exceptions.
        /// </summary>
        public async Task<AgencyProfileResult<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionResult>> RunAsync()
        {
            // The resolved scope is reused below, both for the per-agency access checks and for
            // the Hours field-group write check.
            AgencyProfileScope scope = await this.service._scopeResolver.ResolveAsync(this.actor.UserId);
            scope.EnsureAny();
            // Null becomes an empty list, and ids are filtered, de-duplicated and sorted; for
            // example [5, 0, 3, 5, -1] becomes [3, 5].
            var ids = (this.model.AgencyIds ?? new List<int>()).Where(i => i > 0).Distinct().OrderBy(i => i).ToList();
            if (ids.Count == 0)
            {
                return AgencyProfileService.FailBulk("VALIDATION_ERROR", "Chưa chọn bưu cục nào.", "AgencyIds");
            }
            // The limit applies after cleaning, so duplicates and non-positive ids do not count
            // toward MaxBulkAgencies.
            if (ids.Count > MaxBulkAgencies)
            {
                return AgencyProfileService.FailBulk("VALIDATION_ERROR", $"Tối đa {MaxBulkAgencies} bưu cục một lần.", "AgencyIds");
            }
            // Every remaining id is checked against the scope before any profile or exception is
            // queried.
            foreach (var id in ids)
            {
                scope.EnsureCanAccess(id);
            }
            // 2.4: bulk ghi trên đúng nhóm FieldGroups (Hours), không hardcode.
            if (!AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Hours, scope))
            {
                return AgencyProfileService.FailBulk("FORBIDDEN_FIELD", $"Bạn không có quyền sửa nhóm trường: {AgencyFieldGroup.Hours}.", AgencyFieldGroup.Hours.ToString());
            }
            // A default DateFrom means no start day was given, whereas an absent or default DateTo
            // falls back to the start day.
            if (this.model.DateFrom == default)
            {
                return AgencyProfileService.FailBulk("VALIDATION_ERROR", "Chưa chọn ngày ngoại lệ.", "DateFrom");
            }
            // Both ends go through ToVietnamDate, so the range comparisons and the stored
            // exception dates use the same day values.
            DateTime from = AgencyProfileService.ToVietnamDate(this.model.DateFrom);
            DateTime to = ((this.model.DateTo.HasValue && this.model.DateTo.GetValueOrDefault() != default) ? AgencyProfileService.ToVietnamDate(this.model.DateTo.GetValueOrDefault()) : from);
            if (to < from)
            {
                return AgencyProfileService.FailBulk("VALIDATION_ERROR", "Ngày kết thúc phải sau hoặc bằng ngày bắt đầu.", "DateTo");
            }
            // The range is inclusive: if the end is three days after the start, (to - from).Days
            // is 3 and dayCount is 4.
            int dayCount = (to - from).Days + 1;
            if (dayCount > MaxBulkDays)
            {
                return AgencyProfileService.FailBulk("VALIDATION_ERROR", $"Một lần áp tối đa {MaxBulkDays} ngày (đang chọn {dayCount}).", "DateTo");
            }
            // Clean runs before the length check, so the 200-character limit applies to the
            // cleaned note.
            string note = AgencyProfileService.Clean(this.model.Note);
            if (note != null && note.Length > 200)
            {
                return AgencyProfileService.FailBulk("VALIDATION_ERROR", "Ghi chú ngoại lệ tối đa 200 ký tự.", "Note");
            }
            // Times are validated only for an open-day upsert; removals and closed days ignore
            // OpenTime and CloseTime.
            if (this.model.Remove == false && this.model.IsClosed == false)
            {
                string err = AgencyProfileService.ValidateOpening(this.model.OpenTime, this.model.CloseTime, null);
                if (err != null)
                {
                    return AgencyProfileService.FailBulk("INVALID_HOURS", "Giờ mở cửa: " + err, "OpenTime");
                }
            }
            // Profiles are ordered by AgencyId, so result rows and the write order follow
            // ascending ids.
            var profiles = await this.service._profileRepo.Query().Where(p => ids.Contains(p.AgencyId)).OrderBy(p => p.AgencyId).ToListAsync();
            // For ids [3, 5, 8] with profiles only for 3 and 8, missing is [5]. The failure then
            // names "#5" with the field key "AgencyIds:5", and nothing is written.
            var missing = ids.Except(profiles.Select(p => p.AgencyId)).ToList();
            if (missing.Count > 0)
            {
                return AgencyProfileResult<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionResult>.Fail("BRANCH_NOT_FOUND", "Bưu cục chưa có hồ sơ: " + string.Join(", ", missing.Select((int i) => "#" + i)) + ".", missing.Select((int i) => $"AgencyIds:{i}"));
            }
            // Codes come from the agency table; an agency with no matching row gets an empty Code
            // below.
            var codes = await this.service._agencyRepo.QueryAll().Where(a => ids.Contains(a.Id)).Select(a => new { a.Id, a.Code }).ToListAsync();
            // One entry per day, starting with the start day; the same list drives the per-day
            // loop and fills the returned Dates.
            var dates = Enumerable.Range(0, dayCount).Select(i => from.AddDays(i)).ToList();
            // Existing exceptions for all selected agencies across the whole range come from one
            // query and are then matched in memory by agency and day.
            var existing = await this.service._exceptionRepo.Query().Where(e => ids.Contains(e.AgencyId) && e.Date >= from && e.Date <= to).ToListAsync();
            // A closed day stores no times, so when IsClosed is set both the comparison and any
            // stored row use null open and close times.
            TimeSpan? open = (this.model.IsClosed ? new TimeSpan?() : this.model.OpenTime);
            TimeSpan? close = (this.model.IsClosed ? new TimeSpan?() : this.model.CloseTime);
            // Each queued entry holds a profile, its inserts, updates and deletes, and the
            // change-log payload passed to WriteVersionAsync.
            var pending = new List<(Lada.Framework.Data.Domains.Network.AgencyProfile, List<Lada.Framework.Data.Domains.Network.AgencyHourException>, List<Lada.Framework.Data.Domains.Network.AgencyHourException>, List<Lada.Framework.Data.Domains.Network.AgencyHourException>, object)>();
            var result = new Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionResult
            {
                Dates = dates.Select(d => d.ToString("yyyy-MM-dd")).ToList()
            };
            foreach (Lada.Framework.Data.Domains.Network.AgencyProfile profile in profiles)
            {
                var row = new Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionRow
                {
                    AgencyId = profile.AgencyId,
                    Code = codes.FirstOrDefault(c => c.Id == profile.AgencyId)?.Code ?? string.Empty,
                    FullName = AgencyProfileNaming.FullName(profile.DisplayName),
                    VersionNo = profile.VersionNo
                };
                // The row is added before any comparison, so agencies with nothing to change still
                // appear in the result with Changed left false.
                result.Items.Add(row);
                var toInsert = new List<Lada.Framework.Data.Domains.Network.AgencyHourException>();
                var toUpdate = new List<Lada.Framework.Data.Domains.Network.AgencyHourException>();
                var toRemove = new List<Lada.Framework.Data.Domains.Network.AgencyHourException>();
                var changes = new List<object>();
                foreach (DateTime date in dates)
                {
                    Lada.Framework.Data.Domains.Network.AgencyHourException current = existing.FirstOrDefault((Lada.Framework.Data.Domains.Network.AgencyHourException e) => e.AgencyId == profile.AgencyId && e.Date == date);
                    // In remove mode a day with no stored exception is skipped; only existing rows
                    // are logged and deleted.
                    if (this.model.Remove)
                    {
                        if (current != null)
                        {
                            changes.Add(new
                            {
                                Date = date.ToString("yyyy-MM-dd"),
                                Before = new { current.IsClosed, current.OpenTime, current.CloseTime, current.Note },
                                After = (object)null
                            });
                            toRemove.Add(current);
                            row.Removed++;
                        }
                    }
                    else
                    {
                        // An existing exception that already matches the request on all four
                        // fields is neither logged nor written, so repeating the same bulk request
                        // changes nothing.
                        if (current != null && current.IsClosed == this.model.IsClosed && current.OpenTime == open && current.CloseTime == close && current.Note == note)
                        {
                            continue;
                        }
                        changes.Add(new
                        {
                            Date = date.ToString("yyyy-MM-dd"),
                            Before = current == null ? null : new { current.IsClosed, current.OpenTime, current.CloseTime, current.Note },
                            After = new { IsClosed = this.model.IsClosed, OpenTime = open, CloseTime = close, Note = note }
                        });
                        if (current == null)
                        {
                            toInsert.Add(new Lada.Framework.Data.Domains.Network.AgencyHourException
                            {
                                AgencyId = profile.AgencyId,
                                Date = date,
                                IsClosed = this.model.IsClosed, OpenTime = open, CloseTime = close, Note = note
                            });
                            row.Added++;
                        }
                        else
                        {
                            // The loaded entity is modified in place and passed to UpdateManyAsync
                            // later. Its Before snapshot was already captured in the change entry
                            // above.
                            current.IsClosed = this.model.IsClosed; current.OpenTime = open; current.CloseTime = close; current.Note = note;
                            toUpdate.Add(current);
                            row.Updated++;
                        }
                    }
                }
                // Only agencies with at least one logged day are queued, so unchanged agencies get
                // no version write.
                if (changes.Count > 0)
                {
                    row.Changed = true;
                    pending.Add((profile, toInsert, toUpdate, toRemove, new { Bulk = true, Days = changes }));
                }
            }
            if (pending.Count > 0)
            {
                string action = (this.model.Remove ? "BulkRemoveHourException" : "BulkUpsertHourException");
                // A single-day range shows one date; otherwise both ends appear in dd/MM/yyyy
                // form, joined by a dash.
                string range = from == to ? from.ToString("dd/MM/yyyy") : $"{from:dd/MM/yyyy}–{to:dd/MM/yyyy}";
                string title = (this.model.Remove ? ("Gỡ ngoại lệ giờ hàng loạt " + range) : ("Ngoại lệ giờ hàng loạt " + range));
                // The note is appended to the description only for upserts.
                string noteSuffix = ((note != null && this.model.Remove == false) ? (": " + note) : string.Empty);
                // The count in the description covers all loaded profiles, not just the changed
                // ones.
                var description = title + noteSuffix + $" ({profiles.Count} bưu cục).";
                // One transaction covers every queued agency, so a failure on a later agency also
                // rolls back the writes already made for earlier ones.
                using var transaction = this.service._profileRepo.BeginTransaction();
                try
                {
                    foreach (var entry in pending)
                    {
                        var profile = entry.Item1;
                        var toInsert = entry.Item2;
                        var toUpdate = entry.Item3;
                        var toRemove = entry.Item4;
                        object changes = entry.Item5;
                        // The exception writes are passed as a delegate, together with the action
                        // name, the per-day change payload and the shared description.
                        await this.service.WriteVersionAsync(profile, this.actor, action, changes, description, true, async delegate
                        {
                            if (toInsert.Count > 0)
                            {
                                await this.service._exceptionRepo.InsertManyAsync(toInsert);
                            }
                            await this.service._exceptionRepo.UpdateManyAsync(toUpdate);
                            await this.service._exceptionRepo.DeleteManyAsync(toRemove);
                        });
                        // The row's version is read back from the profile after WriteVersionAsync
                        // returns, so the result reports the number left on the profile by that
                        // call.
                        result.Items.First((Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionRow i) => i.AgencyId == profile.AgencyId).VersionNo = profile.VersionNo;
                    }
                    await transaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    // Rollback happens first; an error that IsWriteConflict recognises is then
                    // wrapped in AgencyProfileWriteConflictException, and any other error is
                    // rethrown unchanged.
                    await transaction.RollbackAsync();
                    if (AgencyProfileService.IsWriteConflict(ex))
                    {
                        throw new AgencyProfileWriteConflictException(ex);
                    }
                    throw;
                }
            }
            // Changed can only be true here once the commit has succeeded, because any failure
            // leaves by exception; every other row counts as unchanged.
            result.ChangedCount = result.Items.Count((Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionRow i) => i.Changed);
            result.UnchangedCount = result.Items.Count - result.ChangedCount;
            // When nothing changed, a single no-change message is returned; otherwise the message
            // gives the changed count and, if any agencies were unchanged, their count as well.
            string message = ((result.ChangedCount == 0) ? "Không có thay đổi — các bưu cục đã có đúng ngoại lệ này." : (string.Concat($"Đã {(this.model.Remove ? "gỡ" : "áp")} ngoại lệ giờ cho {result.ChangedCount} bưu cục", (result.UnchangedCount > 0) ? $" ({result.UnchangedCount} bưu cục đã có sẵn, không đổi)." : ".")));
            return AgencyProfileResult<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.AgencyBulkExceptionResult>.Ok(result, message);
        }
    }
}
