/*
 * Records user activity entries and reads them back as display items. CreateAsync builds a
 * UserTrack stamped with the acting user and the current time, then inserts it through the
 * injected repository. GetByUserIdAsync loads a user's newest entries and maps each one to a
 * UserTrackItem, naming the action by its Description attribute when it has one.
 */
using System.Reflection;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public class UserTrackService : IUserTrackService
{
    private readonly IRepository<UserTrack> _userTrackRepository;

    public UserTrackService(IRepository<UserTrack> userTrackRepository)
    {
        _userTrackRepository = userTrackRepository;
    }

    public async Task CreateAsync(
        int userId,
        UserTrackAction action,
        string description,
        CurrentUser currentUser,
        decimal? amount = null,
        string? note = null,
        string? dataBefore = null,
        string? dataAfter = null,
        ActionSource actionSource = ActionSource.User)
    {
        // The created and updated fields get the same acting user. CurrentTime is read twice, so
        // the two times can differ slightly. A null note becomes an empty string, while the other
        // optional values stay null.
        var track = new UserTrack
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Action = action,
            Description = description,
            Note = note ?? "",
            Amount = amount,
            DataBefore = dataBefore,
            DataAfter = dataAfter,
            ActionSource = actionSource,
            CreatedTime = DateTimeHelper.CurrentTime(),
            UpdatedTime = DateTimeHelper.CurrentTime(),
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName,
            UpdatedBy = currentUser.UserId,
            UpdatedByUserName = currentUser.UserName,
            IsDeleted = false
        };

        // Any insert failure is caught and only written to the console, so the caller gets no
        // exception and the entry is lost.
        try
        {
            await _userTrackRepository.InsertAsync(track);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UserTrackService] Error creating track: {ex.Message}");
        }
    }

    public async Task<List<UserTrackItem>> GetByUserIdAsync(int userId, int take = 50)
    {
        // Sorting newest first before Take keeps the most recent entries: with take 50 and 120
        // stored entries, the 50 newest are returned.
        var tracks = await _userTrackRepository
            .Query()
            .Where(t => t.UserId == userId)
            .OrderByDescending(t => t.CreatedTime)
            .Take(take)
            .ToListAsync();

        return tracks.Select(t => new UserTrackItem
        {
            Id = t.Id,
            UserId = t.UserId,
            Action = t.Action,
            ActionName = GetEnumDescription(t.Action),
            Description = t.Description,
            Note = t.Note,
            Amount = t.Amount,
            DataBefore = t.DataBefore,
            DataAfter = t.DataAfter,
            ActionSource = t.ActionSource,
            CreatedTime = t.CreatedTime,
            CreatedBy = t.CreatedBy,
            CreatedByUserName = t.CreatedByUserName
        }).ToList();
    }

    private static string GetEnumDescription(Enum value)
    {
        // The enum member's field is looked up by name. A value with no single named member has no
        // such field, so the method falls back to ToString.
        var fi = value.GetType().GetField(value.ToString());
        var attr = fi?.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
        return attr?.Description ?? value.ToString();
    }
}
