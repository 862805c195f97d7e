/*
 * Works out the effective chat status of staff members at a given moment. It combines three
 * inputs: employment state from user records, each person's stored presence row, and their own
 * working hours. These are passed to ChatAgentAvailability.Resolve. The batch method loads users
 * and presences once for the whole id set, and the single-id method wraps it. The remaining
 * methods pass straight through to the presence repository or the working-hours provider.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Quyết một nhân sự có sẵn sàng nhận chat hay không.
    /// </summary>
    public class ChatAgentAvailabilityResolver : IChatAgentAvailabilityResolver
    {
        private readonly IRepository<ChatAgentPresence> _presenceRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IChatPresenceSettings _settings;

        /// <summary>Giờ làm riêng từng nhân sự.</summary>
        private readonly IChatStaffWorkingHoursProvider _staffWorkingHours;

        public ChatAgentAvailabilityResolver(
            IRepository<ChatAgentPresence> presenceRepository,
            IUserRepository<User> userRepository,
            IChatPresenceSettings settings,
            IChatStaffWorkingHoursProvider staffWorkingHours)
        {
            _presenceRepository = presenceRepository;
            _userRepository = userRepository;
            _settings = settings;
            _staffWorkingHours = staffWorkingHours;
        }

        /// <summary>Trạng thái hiện hành của một nhân sự.</summary>
        public async Task<ChatAgentStatus> GetEffectiveStatusAsync(int staffId, DateTimeOffset at)
        {
            // An id that is zero or negative is dropped by the batch method and never appears in
            // the map, so it falls back to Offline.
            var map = await GetEffectiveStatusesAsync(new[] { staffId }, at);
            return map.TryGetValue(staffId, out var trangThai) ? trangThai : ChatAgentStatus.Offline;
        }

        public async Task<IReadOnlyDictionary<int, ChatAgentStatus>> GetEffectiveStatusesAsync(IReadOnlyCollection<int> staffIds, DateTimeOffset at)
        {
            // Nulls, non-positive ids and duplicates are removed first, so {3, 3, 0, -1} becomes
            // {3}. An empty result returns an empty map without touching the database.
            var can = (staffIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            var ketQua = new Dictionary<int, ChatAgentStatus>();
            if (can.Count == 0) return ketQua;

            // Of these settings, only the offset is used here, to interpret each person's hours.
            var wh = await _settings.GetWorkingHoursAsync();

            // Employment is checked against DateTimeHelper.CurrentTime() rather than against at.
            // An id with no matching user, or one that is not Staff, is left out of this list and
            // is later treated as resigned.
            var conLamViec = await _userRepository.Query()
                .Where(u => can.Contains(u.Id))
                .Where(IsStillEmployed(DateTimeHelper.CurrentTime()))
                .Select(u => u.Id)
                .ToListAsync();
            var conLamViecSet = conLamViec.ToHashSet();

            // This expects one presence row per StaffId, because ToDictionaryAsync throws on a
            // duplicate key.
            var presences = await _presenceRepository.Query()
                .Where(p => can.Contains(p.StaffId))
                .ToDictionaryAsync(p => p.StaffId);

            // Giờ làm riêng từng nhân sự.
            var giorLamViec = _staffWorkingHours.FromPresences(can, presences, wh.Offset);

            foreach (var staffId in can)
            {
                // With no presence row, p stays null and the input defaults to Online with no
                // suspension or self-status expiry.
                presences.TryGetValue(staffId, out var p);
                var input = new ChatAgentAvailabilityInput
                {
                    IsResigned = !conLamViecSet.Contains(staffId),
                    SuspendedUntil = p?.SuspendedUntil,
                    SelfStatus = p?.SelfStatus ?? ChatAgentStatus.Online,
                    SelfStatusUntil = p?.UntilTime,
                };
                ketQua[staffId] = ChatAgentAvailability.Resolve(input, at, giorLamViec[staffId].Hours);
            }
            return ketQua;
        }

        /// <summary>
        /// Nhân sự CÒN LÀM: là nhân viên và KHÔNG bị khóa, HOẶC bị khóa nhưng đã hết hạn.
        /// Biểu thức riêng để mọi truy vấn của bàn chat dùng đúng MỘT nghĩa "còn làm".
        /// </summary>
        public static Expression<Func<User, bool>> IsStillEmployed(DateTimeOffset now)
            => u => u.UserType == UserType.Staff
                    && (!u.LockoutEnabled || u.LockoutEnd == null || u.LockoutEnd <= now);

        /// <summary>
        /// A non-positive id returns a completed null task without running a query.
        /// </summary>
        public Task<ChatAgentPresence> GetPresenceAsync(int staffId)
            => staffId <= 0
                ? Task.FromResult<ChatAgentPresence>(null)
                : _presenceRepository.Query().FirstOrDefaultAsync(p => p.StaffId == staffId);

        public Task<ChatStaffWorkingHours> GetWorkingHoursAsync(int staffId)
            => _staffWorkingHours.GetAsync(staffId);

        public Task<IReadOnlyDictionary<int, ChatStaffWorkingHours>> GetWorkingHoursManyAsync(IReadOnlyCollection<int> staffIds)
            => _staffWorkingHours.GetManyAsync(staffIds);
    }
}
