using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Cung cấp khung giờ làm việc của <b>từng nhân viên</b>.
/// Quét hàng loạt chỉ lấy đúng bộ cột giờ cần thiết.
/// </summary>
public class ChatStaffWorkingHoursProvider : IChatStaffWorkingHoursProvider
{
	#region Fields

	private readonly IRepository<ChatAgentPresence> _presenceRepository;
	private readonly IChatPresenceSettings _settings;
	private readonly ILogger<ChatStaffWorkingHoursProvider> _logger;

	#endregion

	#region Constructors

	public ChatStaffWorkingHoursProvider(
		IRepository<ChatAgentPresence> presenceRepository,
		IChatPresenceSettings settings,
		ILogger<ChatStaffWorkingHoursProvider> logger)
	{
		_presenceRepository = presenceRepository;
		_settings = settings;
		_logger = logger;
	}

	#endregion

	#region IChatStaffWorkingHoursProvider

	/// <summary>
	/// Giờ làm việc cho nhiều nhân viên <b>trong một lần truy vấn</b>.
	/// Nhân viên chưa từng được cấu hình ⇒ dùng giờ chung; luôn có mặt trong kết quả.
	/// </summary>
	public async Task<IReadOnlyDictionary<int, ChatStaffWorkingHours>> GetManyAsync(
		IReadOnlyCollection<int> staffIds)
	{
		// Non-positive ids and duplicates are dropped first, so a null or all-invalid input
		// returns an empty map without querying settings or the database.
		var can = (staffIds ?? Array.Empty<int>())
			.Where(id => id > 0).Distinct().ToList();
		if (can.Count == 0)
		{
			return new Dictionary<int, ChatStaffWorkingHours>();
		}

		// The shared hours are read once per call and only their Offset is used, for both
		// configured and unconfigured staff.
		var chung = await _settings.GetWorkingHoursAsync();

		// One query covers every requested id and projects only the schedule columns, instead of
		// loading one entity per staff member.
		var dong = await _presenceRepository.Query()
			.Where(p => can.Contains(p.StaffId))
			.Select(p => new ScheduleRow(p.StaffId, p.WorkStart, p.WorkEnd, p.BreakStart, p.BreakEnd,
				p.WorkingDays))
			.ToListAsync();

		var theoId = new Dictionary<int, ScheduleRow>();
		foreach (var row in dong)
		{
			// If several presence rows share a StaffId, the first row returned wins; the rest are
			// ignored instead of throwing.
			theoId.TryAdd(row.StaffId, row);
		}

		var ketQua = new Dictionary<int, ChatStaffWorkingHours>(can.Count);
		foreach (var id in can)
		{
			// Every valid requested id gets an entry: staff with no row fall back to ForStaff with
			// a null presence, using the shared offset.
			var gio = theoId.TryGetValue(id, out var row)
				? ChatWorkingHours.ForStaff(row.WorkStart, row.WorkEnd, row.BreakStart, row.BreakEnd,
					row.WorkingDays, chung.Offset)
				: ChatWorkingHours.ForStaff((ChatAgentPresence?)null, chung.Offset);
			ketQua[id] = LogIfInvalid(id, gio);
		}

		return ketQua;
	}

	/// <summary>Giờ làm của một nhân viên. Chưa từng cấu hình ⇒ giờ chung.</summary>
	public async Task<ChatStaffWorkingHours> GetAsync(int staffId)
	{
		// For a non-positive staffId the batch call returns nothing, so the fallback below still
		// yields the shared-hours result.
		var ketQua = await GetManyAsync(new[] { staffId });
		if (ketQua.TryGetValue(staffId, out var gio))
		{
			return gio;
		}

		var chung = await _settings.GetWorkingHoursAsync();
		return ChatWorkingHours.ForStaff((ChatAgentPresence?)null, chung.Offset);
	}

	/// <summary>
	/// Builds hours from presences the caller already loaded, with no query; ids missing from
	/// presences get the null-presence fallback.
	/// </summary>
	public IReadOnlyDictionary<int, ChatStaffWorkingHours> FromPresences(
		IReadOnlyCollection<int> staffIds,
		IReadOnlyDictionary<int, ChatAgentPresence> presences,
		TimeSpan offset)
	{
		var ketQua = new Dictionary<int, ChatStaffWorkingHours>();
		foreach (var id in (staffIds ?? Array.Empty<int>()).Where(x => x > 0).Distinct())
		{
			presences.TryGetValue(id, out var p);
			ketQua[id] = LogIfInvalid(id, ChatWorkingHours.ForStaff(p, offset));
		}
		return ketQua;
	}

	/// <summary>
	/// Ghi cảnh báo (kèm giá trị) khi giờ làm riêng của nhân viên không hợp lệ để chẩn đoán được.
	/// </summary>
	private ChatStaffWorkingHours LogIfInvalid(int staffId, ChatStaffWorkingHours gio)
	{
		// Only the Invalid state is logged; the value is returned unchanged, so callers still
		// receive the invalid hours.
		if (gio.State == ChatStaffWorkingHoursState.Invalid)
		{
			_logger.LogWarning(
				"Giờ làm riêng của nhân viên {StaffId} không hợp lệ ({Problem}) — tạm coi là luôn trong ca cho tới khi đặt lại.",
				staffId, gio.Problem);
		}
		return gio;
	}

	#endregion

	#region ScheduleRow

	/// <summary>
	/// Chỉ các cột giờ cần cho lịch làm việc kèm StaffId, thay vì kéo cả entity.
	/// </summary>
	private sealed record ScheduleRow(
		int StaffId,
		TimeSpan? WorkStart,
		TimeSpan? WorkEnd,
		TimeSpan? BreakStart,
		TimeSpan? BreakEnd,
		string WorkingDays);

	#endregion
}
