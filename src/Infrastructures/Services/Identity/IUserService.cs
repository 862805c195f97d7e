/*
 * Declares user and staff operations. These include suggestions and autocomplete filtered by user
 * type, agency, manager or ids, data access scope and subordinate lookup, and staff lookups. They
 * also cover login and token refresh, registration, editing and deletion, locking, password
 * changes and customer account creation.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity;

public interface IUserService
{
    /// <summary>
    /// Every filter after userType is optional. The defaults are an empty roleName and null for the
    /// rest, so a call with only keyword and userType supplies none of the extra filters.
    /// </summary>
    Task<List<UserOptionItem>> SugUser(string keyword, UserType userType, string roleName = "", int? managerId = null, int? selfUserId = null, List<int>? agencyIds = null, List<int>? userIds = null);
    Task<DataAccessScope> GetDataAccessScopeAsync(int userId);
    Task<List<int>> GetSubordinateIdsAsync(int managerId);
    Task<List<UserOptionItem>> AutoComplete(string keyword, UserType userType);
    Task<List<UserOptionItem>> AutoCompleteByAgency(string keyword, int agencyId);

    Task<StaffItem?> GetByIdAsync(int id);

    Task<StaffModel?> GetStaffModelByIdAsync(int id);

    /// <summary>
    /// The list element type is nullable, so entries in the result may be null.
    /// </summary>
    Task<List<StaffItem?>> GetByListIdAsync(List<int> ids);
    
    Task<int> GetAgencyIdByIdAsync(int id);

    Task<List<string>> GetRolesAsync(int id);

    Task<User?> GetUserLogin(string userKeyword);

    /// <summary>
    /// Refresh needs both the refresh token and the device id.
    /// </summary>
    Task<LoginResult> RefreshToken(string refreshToken, string deviceId);

    Task<LoginResult> Login(LoginModel model);

    Task<SmartTableResult<StaffItem>> Search(SmartTableParam param, UserType userType, List<int>? agencyIds = null);

    Task<UserResult> UpdateStaff(StaffModel model);

    /// <summary>
    /// Deletion takes both the id and the user name of whoever makes it.
    /// </summary>
    Task<UserResult> DeleteStaff(int id, int updatedBy, string updatedByUserName);

    Task<RegisterResult> RegisterStaff([FromBody] RegisterModel model);

    Task<UserResult> Lock(UserStatusModel model);

    Task<UserResult> UnLock(UserStatusModel model);

    Task<UserResult> ChangePassword(ChangePasswordModel model);

    Task<UserResult> SetPassword(SetPasswordModel model);

    /// <summary>
    /// ChangePassword and SetPassword take only a model. The admin reset instead takes the target
    /// id and new password directly, plus the acting CurrentUser.
    /// </summary>
    Task<UserResult> ResetPasswordByAdmin(int userId, string newPassword, Lada.Framework.Infrastructures.CurrentUser currentUser);

    Task<UserResult> CreateCustomerAccount(CreateCustomerAccountModel model, Lada.Framework.Infrastructures.CurrentUser currentUser);

    Task<List<StaffItem>> GetByPermissionAsync(int permissionId);

    Task<int> GetActiveUserCountByAgencyAsync(int agencyId);
}
