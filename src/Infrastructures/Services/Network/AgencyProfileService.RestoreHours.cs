/*
 * Restores an agency's weekly opening hours and dated hour exceptions from a parsed profile
 * snapshot, and loads profile intros into a fingerprint corpus. Both restore methods follow the
 * same steps. They sort snapshot rows into a wanted set and a keep set, load the agency's current
 * rows, soft-delete rows found in neither set, and update or create rows whose values differ.
 * Nothing is saved here: each change is queued as a closure in the caller's writes list, and a
 * before/after entry goes into changes. Skipped or preserved data is reported in notices, so the
 * caller decides when to run the writes.
 */
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Linq.Expressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    public async Task<AgencyIntroCorpus> LoadIntroCorpusAsync()
    {
        // The empty-text filter runs in the query, and only three columns are fetched. An intro
        // made only of whitespace still passes and is fingerprinted.
        var rows = await _profileRepo.Query()
            .Where(p => p.Intro != null && p.Intro != "")
            .Select(p => new { p.AgencyId, p.DisplayName, p.Intro })
            .ToListAsync();

        return new AgencyIntroCorpus(rows.Select(r => AgencyContentRules.Fingerprint(r.AgencyId, r.DisplayName, r.Intro)));
    }

    /// <summary>
    /// Khôi phục ngoại lệ giờ từ một phiên bản: dòng không hợp lệ được giữ nguyên hiện tại, ngày không còn trong phiên bản bị xóa mềm.
    /// </summary>
    private async Task RestoreHourExceptionsAsync(int agencyId, ParsedSnapshot parsed, int versionNo, AgencyProfileActor actor,
        DateTimeOffset now, List<Func<Task>> writes, Dictionary<string, object> changes, List<string> notices)
    {
        // A snapshot without this section leaves every current exception untouched instead of
        // deleting them all.
        if (!parsed.Has("HourExceptions"))
        {
            notices.Add($"Phiên bản {versionNo} không có dữ liệu ngoại lệ giờ — giữ nguyên hiện tại.");
            return;
        }

        // wanted holds the dates to write; keep holds dates whose snapshot data was invalid, so
        // the current row for that date is neither changed nor deleted.
        Dictionary<DateTime, AgencyProfileSnapshotHourException> wanted = new Dictionary<DateTime, AgencyProfileSnapshotHourException>();
        HashSet<DateTime> keep = new HashSet<DateTime>();
        foreach (AgencyProfileSnapshotHourException item in parsed.Snapshot.HourExceptions)
        {
            // Only the calendar day is the key, so two entries on the same day at different times
            // count as duplicates.
            DateTime date = item.Date.Date;
            // The first entry for a date decides: a later duplicate is dropped even when the first
            // was invalid and only put the date in keep.
            if (date == default(DateTime) || wanted.ContainsKey(date) || keep.Contains(date))
            {
                notices.Add($"Bỏ một ngoại lệ giờ trùng ngày hoặc thiếu ngày của phiên bản {versionNo}.");
                continue;
            }

            string? note = Clean(item.Note);
            // A note over 200 characters invalidates even a closed day. Opening times are checked
            // only for open days, with no cutoff passed.
            string? error = note != null && note.Length > 200
                ? "ghi chú quá 200 ký tự."
                : item.IsClosed ? null : ValidateOpening(item.OpenTime, item.CloseTime, null);
            if (error != null)
            {
                keep.Add(date);
                notices.Add($"Giữ nguyên ngoại lệ giờ ngày {date:dd/MM/yyyy} hiện tại — dữ liệu phiên bản {versionNo} không hợp lệ: {error}");
            }
            else
            {
                wanted[date] = item;
            }
        }

        List<AgencyHourException> existing = await _exceptionRepo.Query()
            .Where(e => e.AgencyId == agencyId)
            .ToListAsync();

        Dictionary<string, object> diff = new Dictionary<string, object>();
        // Example: current rows on the 3rd and 5th, the 3rd wanted and an invalid 5th in keep, so
        // nothing is deleted. If the 5th were absent from the snapshot, it would be soft-deleted.
        foreach (AgencyHourException current in existing.Where(e => !wanted.ContainsKey(e.Date.Date) && !keep.Contains(e.Date.Date)))
        {
            current.IsDeleted = true;
            Stamp(current, actor, now, false);
            diff[current.Date.ToString("yyyy-MM-dd")] = new
            {
                Before = new { current.IsClosed, current.OpenTime, current.CloseTime, current.Note },
                After = (object?)null
            };
            // Only queued; the entity is already changed in memory, so running the closure later
            // persists these values.
            writes.Add(() => _exceptionRepo.UpdateAsync(current));
        }

        foreach ((DateTime date, AgencyProfileSnapshotHourException target) in wanted)
        {
            // With several current rows on one day, only the first found is compared and updated.
            AgencyHourException? current = existing.FirstOrDefault(e => e.Date.Date == date);
            // A closed day's times are forced to null, so comparison and storage ignore what the
            // snapshot held.
            TimeSpan? open = target.IsClosed ? null : target.OpenTime;
            TimeSpan? close = target.IsClosed ? null : target.CloseTime;
            string? note = Clean(target.Note);

            // Identical values give no diff and no write, so restoring a version equal to the
            // current state changes nothing.
            if (current != null && current.IsClosed == target.IsClosed && current.OpenTime == open
                && current.CloseTime == close && current.Note == note)
            {
                continue;
            }

            diff[date.ToString("yyyy-MM-dd")] = new
            {
                Before = current == null ? null : new { current.IsClosed, current.OpenTime, current.CloseTime, current.Note },
                After = new { target.IsClosed, OpenTime = open, CloseTime = close, Note = note }
            };

            // The last Stamp argument marks whether the row is new.
            AgencyHourException row = current ?? new AgencyHourException { AgencyId = agencyId, Date = date };
            Stamp(row, actor, now, current == null);
            row.IsClosed = target.IsClosed;
            row.OpenTime = open;
            row.CloseTime = close;
            row.Note = note;
            writes.Add(current == null ? new Func<Task>(() => _exceptionRepo.AddAsync(row)) : () => _exceptionRepo.UpdateAsync(row));
        }

        if (diff.Count > 0)
        {
            changes["HourExceptions"] = diff;
        }
    }

    /// <summary>
    /// Khôi phục giờ làm việc theo thứ trong tuần từ một phiên bản: giờ không hợp lệ được giữ nguyên hiện tại, thứ không còn trong phiên bản bị xóa mềm.
    /// </summary>
    private async Task RestoreHoursAsync(int agencyId, ParsedSnapshot parsed, int versionNo, AgencyProfileActor actor,
        DateTimeOffset now, List<Func<Task>> writes, Dictionary<string, object> changes, List<string> notices)
    {
        if (!parsed.Has("Hours"))
        {
            notices.Add($"Phiên bản {versionNo} không có dữ liệu giờ làm việc — giữ nguyên hiện tại.");
            return;
        }

        Dictionary<int, AgencyProfileSnapshotHour> wanted = new Dictionary<int, AgencyProfileSnapshotHour>();
        HashSet<int> keep = new HashSet<int>();
        foreach (AgencyProfileSnapshotHour hour in parsed.Snapshot.Hours)
        {
            // Only days 0 to 6 are accepted; the first occurrence of a day wins and later ones are
            // dropped.
            if (hour.DayOfWeek < 0 || hour.DayOfWeek > 6 || wanted.ContainsKey(hour.DayOfWeek) || keep.Contains(hour.DayOfWeek))
            {
                notices.Add($"Bỏ một dòng giờ không hợp lệ của phiên bản {versionNo} (ngày {hour.DayOfWeek}).");
                continue;
            }

            // Closed days skip validation; open days are checked together with their cutoff time.
            if (!hour.IsClosed)
            {
                string? error = ValidateOpening(hour.OpenTime, hour.CloseTime, hour.CutoffTime);
                if (error != null)
                {
                    keep.Add(hour.DayOfWeek);
                    notices.Add($"Giữ nguyên giờ {DayName(hour.DayOfWeek)} hiện tại — giờ của phiên bản {versionNo} không hợp lệ: {error}");
                    continue;
                }
            }

            wanted[hour.DayOfWeek] = hour;
        }

        List<AgencyHour> existing = await _hourRepo.Query()
            .Where(h => h.AgencyId == agencyId)
            .ToListAsync();

        Dictionary<string, object> diff = new Dictionary<string, object>();
        // Looping over all seven days rather than the snapshot is what finds days missing from it.
        for (int day = 0; day <= 6; day++)
        {
            if (keep.Contains(day))
            {
                continue;
            }

            AgencyHour? current = existing.FirstOrDefault(h => h.DayOfWeek == day);
            // Example: the snapshot holds days 1–5 and current rows exist for 0–6, so days 0 and 6
            // are soft-deleted with After null.
            if (!wanted.TryGetValue(day, out AgencyProfileSnapshotHour? target))
            {
                if (current != null)
                {
                    current.IsDeleted = true;
                    Stamp(current, actor, now, false);
                    diff[DayName(day)] = new
                    {
                        Before = new { current.IsClosed, current.OpenTime, current.CloseTime, current.CutoffTime },
                        After = (object?)null
                    };
                    writes.Add(() => _hourRepo.UpdateAsync(current));
                }
                continue;
            }

            TimeSpan? open = target.IsClosed ? null : target.OpenTime;
            TimeSpan? close = target.IsClosed ? null : target.CloseTime;
            TimeSpan? cutoff = target.IsClosed ? null : target.CutoffTime;

            if (current != null && current.IsClosed == target.IsClosed && current.OpenTime == open
                && current.CloseTime == close && current.CutoffTime == cutoff)
            {
                continue;
            }

            diff[DayName(day)] = new
            {
                Before = current == null ? null : new { current.IsClosed, current.OpenTime, current.CloseTime, current.CutoffTime },
                After = new { target.IsClosed, OpenTime = open, CloseTime = close, CutoffTime = cutoff }
            };

            AgencyHour row = current ?? new AgencyHour { AgencyId = agencyId, DayOfWeek = day };
            Stamp(row, actor, now, current == null);
            row.IsClosed = target.IsClosed;
            row.OpenTime = open;
            row.CloseTime = close;
            row.CutoffTime = cutoff;
            writes.Add(current == null ? new Func<Task>(() => _hourRepo.AddAsync(row)) : () => _hourRepo.UpdateAsync(row));
        }

        if (diff.Count > 0)
        {
            changes["Hours"] = diff;
        }
    }
}
