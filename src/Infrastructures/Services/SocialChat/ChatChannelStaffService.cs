using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>Danh sách nhân viên phụ trách từng kênh chat + cấu hình phân phối của kênh</summary>
	public class ChatChannelStaffService : IChatChannelStaffService
	{
		private const string RoleFounder = "Founder";
		private const string RoleDistributionManage = "ChatDistribution.Manage";

		private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
		private readonly IRepository<ChatChannel> _channelRepository;
		private readonly IRepository<Agency> _agencyRepository;
		private readonly IRepository<UserPreference> _userPreferenceRepository;
		private readonly IRepository<ChatConversation> _conversationRepository;
		private readonly IChatStaffDirectory _staffDirectory;
		private readonly IUserRoleResolver _roleResolver;
		private readonly IChatRealtimeNotifier _realtimeNotifier;
		private readonly IChatAssignmentJournal _assignmentJournal;

		public ChatChannelStaffService(
			IRepository<ChatChannelStaff> channelStaffRepository,
			IRepository<ChatChannel> channelRepository,
			IRepository<Agency> agencyRepository,
			IRepository<UserPreference> userPreferenceRepository,
			IRepository<ChatConversation> conversationRepository,
			IChatStaffDirectory staffDirectory,
			IUserRoleResolver roleResolver,
			IChatRealtimeNotifier realtimeNotifier,
			IChatAssignmentJournal assignmentJournal)
		{
			_channelStaffRepository = channelStaffRepository;
			_channelRepository = channelRepository;
			_agencyRepository = agencyRepository;
			_userPreferenceRepository = userPreferenceRepository;
			_conversationRepository = conversationRepository;
			_staffDirectory = staffDirectory;
			_roleResolver = roleResolver;
			_realtimeNotifier = realtimeNotifier;
			_assignmentJournal = assignmentJournal;
		}

		/// <summary>Người này có được phép khai báo nhân viên phụ trách cho kênh này không — founder/ChatDistribution.Manage dùng được trên kênh nào cũng được, còn lại phải là Trưởng nhóm hoặc Chủ kênh của kênh đó</summary>
		public async Task<bool> CanConfigureChannelAsync(int chatChannelId, int userId) => await CanAdministerChannelAsync(chatChannelId, userId);

		/// <summary>Danh sách nhân viên phụ trách của kênh, kèm số hội thoại họ đang giữ ở kênh đó</summary>
		public async Task<List<ChatChannelStaffItem>> GetByChannelAsync(int chatChannelId)
		{
			// Active rows first, then by role and Id, so the listing order stays stable between
			// calls.
			var rows = await _channelStaffRepository.Query()
				.Where(s => s.ChatChannelId == chatChannelId)
				.OrderByDescending(s => s.IsActive)
				.ThenBy(s => s.ChannelRole)
				.ThenBy(s => s.Id)
				.ToListAsync();

			var names = await _staffDirectory.GetNamesAsync(rows.Select(r => (int?)r.StaffId));
			var dangGiu = await DemHoiThoaiDangGiuAsync(chatChannelId, rows.Select(r => r.StaffId).Distinct().ToList());

			return rows.Select(r => new ChatChannelStaffItem
			{
				Id = r.Id,
				ChatChannelId = r.ChatChannelId,
				StaffId = r.StaffId,
				StaffName = names.TryGetValue(r.StaffId, out var name) ? name : string.Empty,
				ChannelRole = r.ChannelRole,
				ChannelRoleStr = EnumHelper.GetDescription(r.ChannelRole),
				IsActive = r.IsActive,
				WeightOverride = r.WeightOverride,
				JoinedAt = r.JoinedAt,
				LeftAt = r.LeftAt,
				OpenConversationCount = dangGiu.TryGetValue(r.StaffId, out var so) ? so : 0,
			}).ToList();
		}

		/// <summary>
		/// Thêm một nhân viên vào danh sách phụ trách, hoặc cập nhật vai trò/cờ kích hoạt/override của người đã có trong kênh.
		/// Không cho vô hiệu hoá người phụ trách khi việc đó làm kênh thiếu người phụ trách, và không cho hạ vai trò
		/// Chủ kênh duy nhất của kênh chế độ "Một người phụ trách".
		/// </summary>
		public async Task<BaseResult> SaveAsync(ChatChannelStaffModel model, int userId, string userName)
		{
			// Rejects numeric values cast into the enum that have no named member.
			if (!Enum.IsDefined(model.ChannelRole))
				return Failed("Vai trò trong kênh không hợp lệ.");

			var channel = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == model.ChatChannelId);
			if (channel == null)
				return Failed("Không tìm thấy kênh chat.");

			// Người không có quyền quản lý phân phối toàn hệ thống chỉ cấu hình được kênh mà mình là Trưởng nhóm hoặc Chủ kênh
			var laQuanTriToanKenh = await IsGlobalChatAdminAsync(userId);
			if (!await CanAdministerChannelAsync(model.ChatChannelId, userId, laQuanTriToanKenh))
				return Failed(OutOfChannelScopeMessage);

			// Trưởng nhóm hoặc Chủ kênh mở quyền đọc toàn bộ hội thoại của kênh — chỉ người có quyền quản lý phân phối mới gán được
			if (!laQuanTriToanKenh && model.ChannelRole != ChatChannelRole.Staff)
				return Failed("Chỉ người có quyền quản lý phân phối chat mới đặt được vai trò \"Trưởng nhóm\" hoặc \"Chủ kênh\" — hai vai trò này mở quyền đọc toàn bộ hội thoại của kênh.");

			// Founder chọn được mọi nhân viên; người khác chỉ chọn được nhân viên trong phạm vi dữ liệu của mình
			if (!await IsStaffInScopeAsync(model.StaffId, userId))
				return Failed("Không thêm được: nhân viên này nằm ngoài phạm vi bạn được phép chọn.");

			var now = DateTimeOffset.Now;

			var existing = await _channelStaffRepository.Query()
				.FirstOrDefaultAsync(s => s.ChatChannelId == model.ChatChannelId && s.StaffId == model.StaffId);

			if (existing != null)
			{
				// Vô hiệu hoá một người đang phụ trách: kiểm tra kênh không bị bỏ lại không còn ai phụ trách
				var thoiPhuTrach = existing.IsActive && existing.LeftAt == null && !model.IsActive;
				if (thoiPhuTrach)
				{
					var canhBao = await DescribeStaffingBreakAsync(channel, existing);
					if (canhBao != null)
						return Failed(canhBao);
				}

				// Chặn hạ vai trò Chủ kênh duy nhất của kênh chế độ "Một người phụ trách"
				if (existing.IsActive && existing.LeftAt == null
					&& existing.ChannelRole == ChatChannelRole.Leader
					&& model.ChannelRole != ChatChannelRole.Leader
					&& channel.AssignmentMode == ChatAssignmentMode.ByChannel)
				{
					// Counts other active Leaders besides this row; zero means this is the last
					// Leader, and demoting it would leave a ByChannel channel with no Leader,
					// breaking the rule that UpdateAssignmentSettingsAsync checks when the mode is
					// switched.
					var coBaoNhieuChuKenhDuyNhat = await _channelStaffRepository.Query().CountAsync(s =>
						s.ChatChannelId == channel.Id
						&& s.Id != existing.Id
						&& s.IsActive
						&& s.LeftAt == null
						&& s.ChannelRole == ChatChannelRole.Leader);

					if (coBaoNhieuChuKenhDuyNhat == 0)
						return Failed("Đây là chủ kênh duy nhất của một kênh \"Một người phụ trách\". Hãy chỉ định chủ kênh mới hoặc đổi chế độ kênh trước khi hạ vai trò người này.");
				}

				existing.ChannelRole = model.ChannelRole;
				existing.IsActive = model.IsActive;
				existing.WeightOverride = model.WeightOverride;
				// Keeps the original join time on updates; only fills it when the row has none.
				existing.JoinedAt ??= now;
				// Reactivating clears LeftAt; deactivating keeps an earlier LeftAt instead of
				// overwriting it, so repeated saves of an inactive row keep the first leave time.
				existing.LeftAt = model.IsActive ? null : (existing.LeftAt ?? now);
				existing.UpdatedTime = now;
				existing.UpdatedBy = userId;
				existing.UpdatedByUserName = userName;

				await _channelStaffRepository.UpdateAsync(existing);
				await _realtimeNotifier.ScopeChangedAsync(existing.StaffId);

				// Người vừa thôi phụ trách thì nhả các hội thoại họ đang giữ ở kênh về hàng chờ
				var hoiThoaiNhaRa = thoiPhuTrach
					? await NhaHoiThoaiKhiThoiPhuTrachAsync(existing.ChatChannelId, existing.StaffId, userId, userName, now)
					: 0;

				return new BaseResult
				{
					Message = hoiThoaiNhaRa > 0
						? $"Đã cập nhật nhân viên phụ trách kênh và nhả {hoiThoaiNhaRa} hội thoại họ đang giữ về hàng chờ."
						: "Đã cập nhật nhân viên phụ trách kênh.",
				};
			}

			var moi = new ChatChannelStaff
			{
				ChatChannelId = model.ChatChannelId,
				StaffId = model.StaffId,
				ChannelRole = model.ChannelRole,
				IsActive = model.IsActive,
				WeightOverride = model.WeightOverride,
				JoinedAt = now,
				LeftAt = model.IsActive ? null : now,
				CreatedTime = now,
				UpdatedTime = now,
				CreatedBy = userId,
				UpdatedBy = userId,
				CreatedByUserName = userName,
				UpdatedByUserName = userName,
			};

			await _channelStaffRepository.InsertAsync(moi);
			await _realtimeNotifier.ScopeChangedAsync(moi.StaffId);

			return new BaseResult { Message = "Đã thêm nhân viên phụ trách kênh." };
		}

		/// <summary>Gỡ một nhân viên khỏi danh sách phụ trách — đánh dấu xoá, tắt kích hoạt và ghi mốc rời kênh, rồi nhả hội thoại họ đang giữ về hàng chờ. Từ chối nếu việc gỡ làm kênh mất người phụ trách cần thiết.</summary>
		public async Task<BaseResult> RemoveAsync(int id, int userId, string userName)
		{
			var entity = await _channelStaffRepository.Query().FirstOrDefaultAsync(s => s.Id == id);
			if (entity == null)
				return Failed("Không tìm thấy dòng phụ trách.");

			var channel = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == entity.ChatChannelId);
			if (channel == null)
				return Failed("Không tìm thấy kênh chat.");

			// Cùng quy tắc với SaveAsync: chỉ gỡ được người ở kênh mình được quản trị
			if (!await CanAdministerChannelAsync(entity.ChatChannelId, userId))
				return Failed(OutOfChannelScopeMessage);

			// The check runs before anything is written; if it fails, neither the staff row nor
			// any conversation is touched.
			var canhBao = await DescribeStaffingBreakAsync(channel, entity);
			if (canhBao != null)
				return Failed(canhBao);

			var now = DateTimeOffset.Now;

			// Giữ lại dòng với mốc thôi phụ trách thay vì xoá khỏi bảng
			entity.IsDeleted = true;
			entity.IsActive = false;
			// An earlier leave time is kept if the row had already left.
			entity.LeftAt ??= now;
			entity.UpdatedTime = now;
			entity.UpdatedBy = userId;
			entity.UpdatedByUserName = userName;

			await _channelStaffRepository.UpdateAsync(entity);
			await _realtimeNotifier.ScopeChangedAsync(entity.StaffId);

			// Người thôi phụ trách kênh không giữ tiếp hội thoại của kênh đó
			var hoiThoaiNhaRa = await NhaHoiThoaiKhiThoiPhuTrachAsync(entity.ChatChannelId, entity.StaffId, userId, userName, now);

			return new BaseResult
			{
				Message = hoiThoaiNhaRa > 0
					? $"Đã gỡ nhân viên khỏi danh sách phụ trách kênh và nhả {hoiThoaiNhaRa} hội thoại họ đang giữ về hàng chờ."
					: "Đã gỡ nhân viên khỏi danh sách phụ trách kênh.",
			};
		}

		/// <summary>
		/// Lý do không cho nhân viên này rời danh sách phụ trách của kênh, hoặc null nếu rời được
		/// </summary>
		private async Task<string?> DescribeStaffingBreakAsync(ChatChannel channel, ChatChannelStaff leaving)
		{
			// Kênh dùng chung không phụ thuộc danh sách phụ trách
			if (channel.AssignmentMode == ChatAssignmentMode.Shared)
				return null;

			// Bản ghi vốn đã ở trạng thái "không còn phụ trách" thì gỡ không làm thay đổi gì
			if (!leaving.IsActive || leaving.LeftAt != null)
				return null;

			// Kênh "Một người phụ trách" phải còn ít nhất một Chủ kênh đang hoạt động
			if (channel.AssignmentMode == ChatAssignmentMode.ByChannel && leaving.ChannelRole == ChatChannelRole.Leader)
			{
				var conLai = await _channelStaffRepository.Query().CountAsync(s =>
					s.ChatChannelId == channel.Id
					&& s.Id != leaving.Id
					&& s.IsActive
					&& s.LeftAt == null
					&& s.ChannelRole == ChatChannelRole.Leader);

				if (conLai == 0)
					return "Đây là chủ kênh duy nhất của một kênh \"Một người phụ trách\". Hãy chuyển kênh về chế độ khác hoặc chỉ định chủ kênh mới trước khi gỡ người này.";
			}

			// Kênh có người phụ trách giới hạn — phải còn ít nhất một nhân viên phụ trách đang hoạt động
			var conLaiBatKy = await _channelStaffRepository.Query().CountAsync(s =>
				s.ChatChannelId == channel.Id
				&& s.Id != leaving.Id
				&& s.IsActive
				&& s.LeftAt == null);

			if (conLaiBatKy == 0)
				return "Đây là nhân viên phụ trách cuối cùng của kênh đã bật hàng rào phân phối. Gỡ người này sẽ khiến mọi hội thoại của kênh không còn ai nhìn thấy — hãy thêm người thay thế, hoặc chuyển kênh về chế độ \"Dùng chung\" trước.";

			return null;
		}

		/// <summary>
		/// Nhả mọi hội thoại chưa đóng của kênh mà nhân viên đó đang giữ về hàng chờ, ghi nhật ký phân công và báo realtime.
		/// Trả về số hội thoại đã nhả.
		/// </summary>
		private async Task<int> NhaHoiThoaiKhiThoiPhuTrachAsync(int chatChannelId, int staffId, int actorUserId, string? actorUserName, DateTimeOffset now)
		{
			// Non-positive ids match no row, so the query is skipped and 0 is returned.
			if (chatChannelId <= 0 || staffId <= 0)
				return 0;

			// The list is loaded before the loop so each conversation can be changed and
			// journalled one at a time; Closed conversations keep their assignee.
			var dangGiu = await _conversationRepository.Query()
				.Where(c => c.ChatChannelId == chatChannelId
					&& c.AssignedStaffId == staffId
					&& c.Status != ChatConversationStatus.Closed)
				.ToListAsync();

			// Ordered by Id so the journal entries and realtime events always come out in the same
			// order.
			foreach (var hoiThoai in dangGiu.OrderBy(c => c.Id))
			{
				hoiThoai.AssignedStaffId = null;
				hoiThoai.AssignedAt = null;
				// FirstResponseAt is cleared along with the assignee so the next staff member's
				// response time starts fresh, not from the previous holder's reply.
				hoiThoai.FirstResponseAt = null;
				hoiThoai.UpdatedTime = now;
				hoiThoai.UpdatedBy = actorUserId;
				hoiThoai.UpdatedByUserName = actorUserName ?? string.Empty;

				await _assignmentJournal.ApplyChangeAsync(hoiThoai, new ChatAssignmentChange
				{
					ConversationId = hoiThoai.Id,
					NewStaffId = null,
					ReleaseReason = ChatReleaseReason.RemovedFromChannel,
					IsAuto = true,
					ActorUserId = actorUserId,
					ActorUserName = actorUserName ?? string.Empty,
					Note = "Thôi phụ trách kênh, hội thoại về hàng chờ",
				});

				await _realtimeNotifier.ConversationUpdatedAsync(hoiThoai);
			}

			// The count of loaded conversations, including those already processed before any
			// failure in the loop.
			return dangGiu.Count;
		}

		/// <summary>Đếm hội thoại chưa đóng mà mỗi người trong <paramref name="staffIds"/> đang giữ ở chính kênh <paramref name="chatChannelId"/>.</summary>
		private async Task<Dictionary<int, int>> DemHoiThoaiDangGiuAsync(int chatChannelId, List<int> staffIds)
		{
			// Returns an empty map instead of running a query with an empty IN list; callers then
			// fall back to 0 for every staff.
			if (chatChannelId <= 0 || staffIds.Count == 0)
				return [];

			var bang = await _conversationRepository.Query()
				.Where(c => c.ChatChannelId == chatChannelId && c.AssignedStaffId != null && staffIds.Contains(c.AssignedStaffId.Value) && c.Status != ChatConversationStatus.Closed)
				.GroupBy(c => c.AssignedStaffId!.Value)
				.Select(g => new { StaffId = g.Key, So = g.Count() })
				.ToDictionaryAsync(x => x.StaffId, x => x.So);

			return bang;
		}

		/// <summary>Nhân viên có nằm trong phạm vi mà người thao tác được phép chọn không</summary>
		private async Task<bool> IsStaffInScopeAsync(int staffId, int userId)
		{
			if (userId <= 0)
				return false;

			// Chọn chính mình
			if (staffId == userId)
				return await _staffDirectory.IsAssignableAsync(staffId, null, userId);

			var roles = await _roleResolver.GetRolesAsync(userId);
			if (roles.Contains(RoleFounder))
				return await _staffDirectory.IsAssignableAsync(staffId);

			// Scopes not listed below, or a missing preference, deny every other staff member.
			var scope = await ChatUserScope.ReadAsync(_userPreferenceRepository, userId);

			return scope switch
			{
				DataAccessScope.SelfOnly => await _staffDirectory.IsAssignableAsync(staffId, userId),
				DataAccessScope.LocationAll => await _staffDirectory.IsAssignableAsync(staffId),
				_ => false,
			};
		}

		/// <summary>Nhân viên được giới hạn của kênh — null nếu kênh dùng chung (không giới hạn), danh sách rỗng nếu không tìm thấy kênh.</summary>
		public async Task<List<int>?> GetRestrictedStaffIdsAsync(int chatChannelId)
		{
			if (chatChannelId <= 0)
				return null;

			var mode = await _channelRepository.Query()
				.Where(c => c.Id == chatChannelId)
				.Select(c => (ChatAssignmentMode?)c.AssignmentMode)
				.FirstOrDefaultAsync();
			// A missing channel gives an empty list rather than null, so callers treat it as
			// restricted to nobody instead of open to all.
			if (mode == null)
				return [];
			if (mode == ChatAssignmentMode.Shared)
				return null;

			var restricted = await GetActiveStaffIdsAsync(chatChannelId);

			return restricted;
		}

		/// <summary>Nhân viên đang phụ trách kênh của hội thoại <paramref name="conversationId"/></summary>
		public async Task<List<int>> GetChannelPeerIdsOfConversationAsync(int conversationId)
		{
			if (conversationId <= 0)
				return [];

			var chatChannelId = await _conversationRepository.Query()
				.Where(x => x.Id == conversationId)
				.Select(x => x.ChatChannelId)
				.FirstOrDefaultAsync();

			// A missing conversation projects to the default id 0, which this guard treats as "no
			// peers".
			if (chatChannelId <= 0)
				return [];

			return await GetActiveStaffIdsAsync(chatChannelId);
		}

		/// <summary>Nhân viên đang phụ trách kênh <paramref name="chatChannelId"/> (đang bật, chưa rời kênh).</summary>
		public async Task<List<int>> GetActiveStaffIdsAsync(int chatChannelId)
		{
			var candidates = await GetDistributionCandidatesAsync(chatChannelId);
			return candidates.Select(c => c.StaffId).ToList();
		}

		/// <summary>Trưởng nhóm và Chủ kênh đang hoạt động của kênh</summary>
		public async Task<List<int>> GetChannelLeaderIdsAsync(int chatChannelId)
		{
			var leaderIds = await _channelStaffRepository.Query()
				.Where(s => s.ChatChannelId == chatChannelId && s.IsActive && s.LeftAt == null && (s.ChannelRole == ChatChannelRole.Leader || s.ChannelRole == ChatChannelRole.ChannelLeader))
				.Select(s => s.StaffId)
				.Distinct()
				.ToListAsync();

			return leaderIds;
		}

		/// <summary>Ứng viên phân phối của kênh kèm trọng số (mặc định 1) và cờ có trọng số riêng, lấy trong một truy vấn</summary>
		public async Task<List<ChatChannelCandidate>> GetDistributionCandidatesAsync(int chatChannelId)
		{
			var rows = await _channelStaffRepository.Query()
				.Where(s => s.ChatChannelId == chatChannelId)
				.Where(IsDistributionCandidate)
				.Select(s => new { s.StaffId, s.WeightOverride })
				.ToListAsync();

			// Several rows can share one StaffId, so candidates are grouped per staff. The largest
			// override wins and a staff with no override gets weight 1; e.g. overrides {null, 2.5}
			// give Weight 2.5 with HasWeightOverride true, and {null} gives Weight 1 with
			// HasWeightOverride false.
			var candidates = rows
				.GroupBy(s => s.StaffId)
				.Select(g => new ChatChannelCandidate
				{
					StaffId = g.Key,
					Weight = g.Max(x => x.WeightOverride) ?? 1m,
					HasWeightOverride = g.Any(x => x.WeightOverride.HasValue),
				})
				.OrderBy(c => c.StaffId)
				.ToList();

			return candidates;
		}

		/// <summary>Đúng một chỗ định nghĩa thế nào là người phụ trách có hiệu lực của kênh: đang bật và chưa rời kênh.</summary>
		public static readonly Expression<Func<ChatChannelStaff, bool>> IsDistributionCandidate = s =>
			s.IsActive && s.LeftAt == null;

		/// <summary>Founder và <c>ChatDistribution.Manage</c> luôn được quản trị mọi kênh.</summary>
		private async Task<bool> IsGlobalChatAdminAsync(int userId)
		{
			if (userId <= 0)
				return false;

			var roles = await _roleResolver.GetRolesAsync(userId);

			return roles.Contains(RoleFounder) || roles.Contains(RoleDistributionManage);
		}

		private async Task<bool> CanAdministerChannelAsync(int chatChannelId, int userId, bool? isGlobalAdmin = null)
		{
			// Đã tính sẵn ở nơi gọi thì dùng luôn, không tra quyền lại
			if (isGlobalAdmin ?? await IsGlobalChatAdminAsync(userId))
				return true;

			if (userId <= 0)
				return false;

			return await _channelStaffRepository.Query()
				.AnyAsync(s =>
					s.ChatChannelId == chatChannelId
					&& s.StaffId == userId
					&& s.IsActive
					&& s.LeftAt == null
					&& (s.ChannelRole == ChatChannelRole.Leader || s.ChannelRole == ChatChannelRole.ChannelLeader));
		}

		private const string OutOfChannelScopeMessage = "Bạn không có quyền cấu hình nhân viên phụ trách của kênh này.";

		/// <summary>Đổi chế độ phân phối và bưu cục của kênh — chỉ người có quyền quản lý phân phối chat</summary>
		public async Task<BaseResult> UpdateAssignmentSettingsAsync(ChatChannelAssignmentModel model, int userId, string userName)
		{
			if (!Enum.IsDefined(model.AssignmentMode))
				return Failed("Chế độ phân phối không hợp lệ.");

			var channel = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == model.ChatChannelId);
			if (channel == null)
				return Failed("Không tìm thấy kênh chat.");

			// Đổi chế độ kênh bật/tắt hàng rào quyền xem của toàn bộ hội thoại trong kênh — chỉ Founder/ChatDistribution.Manage
			var laQuanTriToanKenh = await IsGlobalChatAdminAsync(userId);
			if (!laQuanTriToanKenh)
				return Failed("Chỉ người có quyền quản lý phân phối chat mới đổi được chế độ phân phối của kênh — thao tác này bật hoặc tắt hàng rào quyền xem của toàn bộ hội thoại trong kênh.");

			if (model.AgencyId.HasValue && model.AgencyId.Value > 0)
			{
				var coBuuCuc = await _agencyRepository.Query().AnyAsync(a => a.Id == model.AgencyId.Value);
				if (!coBuuCuc)
					return Failed("Không tìm thấy bưu cục được chọn.");
			}

			if (model.AssignmentMode == ChatAssignmentMode.ByChannel)
			{
				var soChuKenhDangHoatDong = await _channelStaffRepository.Query().CountAsync(s =>
					s.ChatChannelId == model.ChatChannelId
					&& s.IsActive
					&& s.LeftAt == null
					&& s.ChannelRole == ChatChannelRole.Leader);

				// Kênh một người phụ trách phải có đúng một Chủ kênh đang hoạt động
				if (soChuKenhDangHoatDong != 1)
					return Failed($"Kênh một người phụ trách phải có đúng một nhân viên vai trò \"Chủ kênh\" đang hoạt động. Kênh này đang có {soChuKenhDangHoatDong}.");
			}

			// Kênh phân công phải có ít nhất một nhân viên phụ trách đang hoạt động, nếu không hội thoại mới không ai nhìn thấy
			if (model.AssignmentMode == ChatAssignmentMode.Assigned)
			{
				var coNhanVienPhuTrachDangHoatDong = await _channelStaffRepository.Query().CountAsync(s =>
					s.ChatChannelId == model.ChatChannelId
					&& s.IsActive
					&& s.LeftAt == null);

				if (coNhanVienPhuTrachDangHoatDong == 0)
					return Failed("Chưa có nhân viên nào phụ trách kênh này. Bật phân phối tự động lúc này sẽ khiến hội thoại mới không ai nhìn thấy — hãy thêm nhân viên phụ trách trước.");
			}

			// Zero or negative AgencyId clears the agency; a positive one was checked for
			// existence above.
			channel.AgencyId = model.AgencyId is { } agencyId && agencyId > 0 ? agencyId : null;
			channel.AssignmentMode = model.AssignmentMode;
			channel.UpdatedTime = DateTimeOffset.Now;
			channel.UpdatedBy = userId;
			channel.UpdatedByUserName = userName;

			await _channelRepository.UpdateAsync(channel);
			// Notified after saving so listeners re-read the channel with its new mode.
			await _realtimeNotifier.ChannelScopeChangedAsync(channel.Id);

			return new BaseResult
			{
				Message = model.AssignmentMode == ChatAssignmentMode.Shared
					? "Đã chuyển kênh về chế độ dùng chung — mọi người có quyền lại xem được toàn bộ hội thoại của kênh."
					: $"Đã chuyển kênh sang chế độ \"{EnumHelper.GetDescription(model.AssignmentMode)}\" — từ giờ chỉ người trong phạm vi mới xem được hội thoại của kênh.",
			};
		}

		/// <summary>Nhân viên có được nhận hội thoại của kênh không — luôn đúng với kênh dùng chung, sai nếu không tìm thấy kênh, còn lại phải đang phụ trách kênh (<c>IsActive</c>, chưa rời)</summary>
		public async Task<bool> IsAssignableToChannelAsync(int chatChannelId, int staffId)
		{
			var mode = await _channelRepository.Query()
				.Where(c => c.Id == chatChannelId)
				.Select(c => (ChatAssignmentMode?)c.AssignmentMode)
				.FirstOrDefaultAsync();

			if (mode == null)
				return false;
			if (mode == ChatAssignmentMode.Shared)
				return true;

			return await _channelStaffRepository.Query()
				.AnyAsync(s =>
					s.ChatChannelId == chatChannelId
					&& s.StaffId == staffId
					&& s.IsActive
					&& s.LeftAt == null);
		}

		private static BaseResult Failed(string message) => new BaseResult { Result = Result.Error, Message = message };
	}
}
