/*
 * Returns one page of chat conversations for a user. The query starts from the conversations the
 * user's resolved visibility allows, with channel and customer loaded. It is then narrowed by
 * whichever optional filters the dynamic predicate object carries, sorted by newest last message,
 * and paged. Each row is mapped to an item using a waiting context built for the whole page, the
 * channel's assignment mode and the user's write permission, and staff names are added last.
 */
using AutoMapper;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class SocialChatService: ISocialChatService
    {
        public async Task<SmartTableResult<ChatConversationItem>> SearchConversationsAsync(SmartTableParam param, int currentUserId = 0)
        {
            // Visibility is resolved once because it serves twice: as the row filter here and as
            // the per-row write check during mapping.
            var visibility = await _visibilityResolver.ResolveAsync(currentUserId);
            var query = _conversationRepository.Query()
                .Where(visibility.BuildConversationFilter())
                .Include(c => c.ChatChannel)
                .Include(c => c.Customer)
                .AsQueryable();

            dynamic? predicate = param?.Search?.PredicateObject;
            if (predicate != null)
            {
                if (predicate.Keyword != null)
                {
                    var keyword = ((string)predicate.Keyword).Trim().ToLower();
                    // A keyword that is empty or only whitespace adds no filter.
                    if (keyword.Length > 0)
                    {
                        // Name and last message are lowered before matching, but ExternalUserId is
                        // matched as stored against the lowered keyword.
                        query = query.Where(c =>
                            c.ExternalUserName.ToLower().Contains(keyword) ||
                            c.LastMessage.ToLower().Contains(keyword) ||
                            c.ExternalUserId.Contains(keyword));
                    }
                }

                if (predicate.Platform != null)
                {
                    var platform = (SocialPlatform)predicate.Platform;
                    query = query.Where(c => c.Platform == platform);
                }

                if (predicate.Status != null)
                {
                    var status = (ChatConversationStatus)predicate.Status;
                    query = query.Where(c => c.Status == status);
                }

                if (predicate.ChatChannelId != null)
                {
                    var channelId = (int)predicate.ChatChannelId;
                    query = query.Where(c => c.ChatChannelId == channelId);
                }

                if (predicate.AssignedStaffId != null)
                {
                    var staffId = (int)predicate.AssignedStaffId;
                    query = query.Where(c => c.AssignedStaffId == staffId);
                }

                // If both AssignedStaffId and Unassigned are set, both filters apply and no row
                // can match.
                if (predicate.Unassigned != null && (bool)predicate.Unassigned)
                {
                    query = query.Where(c => c.AssignedStaffId == null);
                }

                if (predicate.OnlyUnread != null && (bool)predicate.OnlyUnread)
                {
                    query = query.Where(c => c.UnreadCount > 0);
                }
            }

            // A null param becomes a default one so paging still runs.
            param ??= new SmartTableParam();
            // Any sort sent by the caller is always overwritten.
            param.Sort = new Sort { Predicate = "LastMessageAt", Reverse = true };

            // One timestamp is shared so the waiting context and every mapped item use the same
            // instant.
            var now = DateTimeOffset.Now;
            var page = await query.ToSmartTableResultAsync(param, c => c);

            // Load tất cả pending tin hộ conversation của trang 1 lần, dựng context một lượt (cả khi rỗng)
            var waiting = await _waitingContextProvider.GetAsync([.. page.Items], now);

            var result = MapPage(page, c => ChatDtoMapper.ToItem(c, _messengerResolver, now,
                string.Empty, waiting, c.ChatChannel?.AssignmentMode, visibility.AllowsWrite(c)));
            // Staff names are filled only for the items on this page, after mapping.
            await FillAssignedStaffNamesAsync(result.Items);
            return result;
        }
    }
}
