using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Đọc phạm vi dữ liệu của một người dùng trong ngữ cảnh Chat xã hội.
/// </summary>
public static class ChatUserScope
{
    /// <summary>
    /// Trả về phạm vi dữ liệu đã lưu trên <c>UserPreference</c>. Không có bản ghi
    /// thì trả giá trị mặc định.
    /// </summary>
    public static async Task<DataAccessScope> ReadAsync(
        IRepository<UserPreference> userPreferenceRepository,
        int userId)
    {
        // Ids of zero or below have no saved row to look up, so they get the narrowest scope
        // without a query.
        if (userId <= 0)
        {
            return DataAccessScope.SelfOnly;
        }

        // The nullable cast lets a missing row come back as null and fall to the enum's default,
        // rather than being confused with a stored value.
        return await userPreferenceRepository.Query()
            .Where(p => p.UserId == userId)
            .Select(p => (DataAccessScope?)p.DataAccessScope)
            .FirstOrDefaultAsync() ?? default;
    }
}
