/*
 * Manages the users of the back end on top of ASP.NET Core Identity and Entity Framework Core. It
 * covers picker lookups and autocomplete, a paged staff search, staff edits, soft delete, lock and
 * unlock, registration, password changes, and JWT login with per-device refresh tokens. Reads
 * build up an IQueryable from a repository's Query() one filter at a time and run it with a single
 * materializing call. Password, lockout and account creation go through UserManager. Login and
 * RefreshToken share GenerateLoginResult and GenerateRefreshToken. Failures such as an unknown
 * user, a taken phone number or an Identity error come back in the result's Result, Message and
 * ErrorList instead of being thrown.
 */
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO;
using Lada.Framework.Data.Domains.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity
{
    /// <summary>
    /// Implements IUserService. It holds no state of its own beyond the injected dependencies, so
    /// each call works only from the database and configuration.
    /// </summary>
    public class UserService : IUserService
    {
        /// <summary>
        /// The repositories are used for queries and for plain entity saves. Anything that needs
        /// Identity's password hashing, validators or lockout counters goes through _userManager
        /// instead.
        /// </summary>
        private readonly IUserRepository<User> _userRepository;
        private readonly IRepository<RefreshToken> _refreshTokenRepository;
        /// <summary>
        /// Identity's manager handles password checks and changes, reset tokens, lockout state,
        /// failed-attempt counting and user creation. Lock, UnLock and the password methods also
        /// save the user through it.
        /// </summary>
        private readonly UserManager<User> _userManager;
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Identity.Permission> _permissionRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Identity.UserPreference> _userPreferenceRepository;
        /// <summary>
        /// This is the source of the JwtSettings section. GenerateLoginResult reads it for the
        /// secret, issuer, audience and access-token minutes, and Login and RefreshToken read it
        /// for RefreshTokenDays, each time they run.
        /// </summary>
        private IConfiguration _configuration;
        public UserService(IConfiguration configuration, IUserRepository<User> userRepository, UserManager<User> userManager, IRepository<RefreshToken> refreshTokenRepository, IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepository, IRepository<Lada.Framework.Data.Domains.Identity.Permission> permissionRepository, IRepository<Lada.Framework.Data.Domains.Identity.UserPreference> userPreferenceRepository)
        {
            _userRepository = userRepository;
            _userManager = userManager;
            _refreshTokenRepository = refreshTokenRepository;
            _configuration = configuration;
            _agencyRepository = agencyRepository;
            _permissionRepository = permissionRepository;
            _userPreferenceRepository = userPreferenceRepository;
        }
        /// <summary>
        /// Picker search over users of one UserType that are not currently locked out. Each
        /// optional filter is ANDed in only when it carries a value: a non-empty roleName, a
        /// managerId or selfUserId above 0, a non-empty agencyIds, or a non-null userIds. An empty
        /// userIds therefore matches nobody, while an empty agencyIds applies no agency filter at
        /// all.
        /// </summary>
        public async Task<List<UserOptionItem>> SugUser(string keyword, UserType userType, string roleName = "", int? managerId = null, int? selfUserId = null, List<int> agencyIds = null, List<int> userIds = null)
        {
            var listResult = new List<UserOptionItem>();
            var query = _userRepository.Query().Where(u => u.UserType == userType);
            // Keeps a user when lockout is disabled, or when it is enabled but has no end date or
            // an end date already reached. For example, LockoutEnabled true with LockoutEnd one
            // hour from now excludes the user, and the same user becomes visible again once that
            // hour has passed.
            query = query.Where(u => !u.LockoutEnabled || (u.LockoutEnabled && (u.LockoutEnd == null || u.LockoutEnd <= DateTimeHelper.CurrentTime())));
            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is trimmed and lowercased, then matched as a substring of the
                // lowercased UserName or FullName. Users with an empty UserName can only match on
                // FullName.
                keyword = keyword.Trim().ToLower();
                query = query.Where(x => (!string.IsNullOrEmpty(x.UserName) && x.UserName.ToLower().Contains(keyword))
                                      || x.FullName.ToLower().Contains(keyword));
            }

            if (!string.IsNullOrEmpty(roleName))
            {
                // The role is matched only through the user's Permission group and its
                // PermissionRoles. A role held only through direct UserRoles does not satisfy this
                // filter, and users with no Permission are dropped.
                query = query.Where(u => u.Permission != null &&
                                         u.Permission.PermissionRoles.Any(pr => pr.Role.Name == roleName));
            }

            if (managerId.HasValue && managerId.Value > 0)
            {
                // Matches direct reports only, through UserPreference.ManagerId. Users without a
                // preference row never match.
                query = query.Where(u => u.UserPreference != null && u.UserPreference.ManagerId == managerId.Value);
            }

            if (selfUserId.HasValue && selfUserId.Value > 0)
            {
                // This ANDs with the other filters, so the result is either that single user or
                // nothing.
                query = query.Where(u => u.Id == selfUserId.Value);
            }

            if (agencyIds != null && agencyIds.Any())
            {
                query = query.Where(u => u.AgencyId.HasValue && agencyIds.Contains(u.AgencyId.Value));
            }

            // A null list skips this filter. An empty list makes Contains false for every row and
            // returns no options.
            if (userIds != null)
            {
                query = query.Where(u => userIds.Contains(u.Id));
            }

            // At most 25 options come back, each mapped through ToOptionItem.
            listResult = await query.Take(25).OrderByDescending(u => u.CreatedTime).Select(u => u.ToOptionItem()).ToListAsync();
            return listResult;
        }

        /// <summary>Phạm vi truy cập dữ liệu của user.</summary>
        public async Task<DataAccessScope> GetDataAccessScopeAsync(int userId)
        {
            var p = await _userPreferenceRepository.Query()
                .Where(p => p.UserId == userId)
                .Select(p => new { p.DataAccessScope })
                .FirstOrDefaultAsync();
            // A user without a preference row gets DataAccessScope.Default, not null or an
            // exception.
            return p?.DataAccessScope ?? DataAccessScope.Default;
        }

        /// <summary>
        /// Danh sách cấp dưới trực tiếp (ManagerId = managerId).
        /// </summary>
        public async Task<List<int>> GetSubordinateIdsAsync(int managerId)
        {
            // Ids of 0 or below short-circuit to an empty list without touching the database.
            if (managerId <= 0)
                return new List<int>();

            // A row whose ManagerId equals its own UserId is skipped, so a manager never appears
            // among their own subordinates. Distinct removes repeated user ids.
            var ids = await _userPreferenceRepository.Query()
                .Where(p => p.ManagerId == managerId && p.UserId != managerId)
                .Select(p => p.UserId)
                .Distinct()
                .ToListAsync();

            return ids;
        }

        /// <summary>
        /// Lighter form of SugUser: one UserType, not currently locked out, an optional keyword on
        /// UserName or FullName, and at most 10 results.
        /// </summary>
        public async Task<List<UserOptionItem>> AutoComplete(string keyword, UserType userType)
        {
            var listResult = new List<UserOptionItem>();
            var query = _userRepository.Query()
                .Where(u => u.UserType == userType);
            query = query.Where(u => !u.LockoutEnabled || (u.LockoutEnabled && (u.LockoutEnd == null || u.LockoutEnd <= DateTimeHelper.CurrentTime())));
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Trim().ToLower();
                query = query.Where(x => x.UserName.ToLower().Contains(keyword) || x.FullName.ToLower().Contains(keyword));
            }

            listResult = await query.Take(10)
                .OrderByDescending(u => u.CreatedTime)
                .Select(u => u.ToOptionItem())
                .ToListAsync();
            return listResult;
        }

        /// <summary>
        /// With agencyId 0 or below, no query runs and the list comes back empty. Otherwise
        /// matching unlocked users of that agency are ordered newest first before Take(10), so
        /// these are the ten most recently created matches.
        /// </summary>
        public async Task<List<UserOptionItem>> AutoCompleteByAgency(string keyword, int agencyId)
        {
            var listResult = new List<UserOptionItem>();
            if (agencyId > 0)
            {
                var query = _userRepository.Query()
                    .Where(u => u.AgencyId == agencyId);
                query = query.Where(u => !u.LockoutEnabled || (u.LockoutEnabled && (u.LockoutEnd == null || u.LockoutEnd <= DateTimeHelper.CurrentTime())));
                if (!string.IsNullOrEmpty(keyword))
                {
                    keyword = keyword.Trim().ToLower();
                    query = query.Where(x => x.UserName.ToLower().Contains(keyword) || x.FullName.ToLower().Contains(keyword));
                }

                listResult = await query.OrderByDescending(u => u.CreatedTime)
                .Take(10)
                .Select(u => u.ToOptionItem())
                .ToListAsync();
            }
            return listResult;
        }

        /// <summary>
        /// An unknown id gives an empty StaffItem rather than null, so callers must tell a miss
        /// apart by its contents.
        /// </summary>
        public async Task<StaffItem> GetByIdAsync(int id)
        {
            var staffItem = new StaffItem();
            var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == id);
            if (user != null && user.Id > 0)
            {
                staffItem = user.ToStaffItem();
                // Locked means lockout enabled and an end date still in the future. For example,
                // LockoutEnd yesterday gives false even with lockout enabled.
                staffItem.IsLocked = user.LockoutEnabled && user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTimeHelper.CurrentTime();
            }
            return staffItem;
        }

        /// <summary>
        /// The Include chain loads UserPreference and its Manager so that ToStaffModel can read
        /// them. A miss returns an empty StaffModel.
        /// </summary>
        public async Task<DTO.Models.Users.StaffModel> GetStaffModelByIdAsync(int id)
        {
            var model = new DTO.Models.Users.StaffModel();
            var user = await _userRepository.Query()
                .Include(u => u.UserPreference)!.ThenInclude(p => p.Manager)
                .FirstOrDefaultAsync(u => u.Id == id);
            if (user != null && user.Id > 0)
            {
                model = user.ToStaffModel();
            }
            return model;
        }

        /// <summary>
        /// One query with Contains fetches all ids at once. Ids with no user are silently left out,
        /// and the list keeps the order the database returns, not the order of ids.
        /// </summary>
        public async Task<List<StaffItem>> GetByListIdAsync(List<int> ids)
        {
            var listResult = new List<StaffItem>();
            // IsLocked is computed the same way as in GetByIdAsync, once per loaded user.
            var users = await _userRepository.Query().Where(u => ids.Contains(u.Id)).ToListAsync();
            if (users != null && users.Any())
            {
                foreach (var user in users)
                {
                    var staffItem = user.ToStaffItem();
                    staffItem.IsLocked = user.LockoutEnabled && user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTimeHelper.CurrentTime();
                    listResult.Add(staffItem);
                }
            }
            return listResult;
        }

        /// <summary>
        /// Returns 0 both for an unknown user and for a user without an agency, so 0 cannot tell
        /// these apart.
        /// </summary>
        public async Task<int> GetAgencyIdByIdAsync(int id)
        {
            var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == id);
            if (user != null && user.Id > 0)
            {
                return user.AgencyId != null ? user.AgencyId.Value : 0;
            }
            return 0;
        }


        /// <summary>
        /// GetAllUserRoles reads only navigations that are loaded, so this Include chain has to
        /// cover UserRoles.Role and Permission.PermissionRoles.Role.
        /// </summary>
        public async Task<List<string>> GetRolesAsync(int id)
        {
            var user = await _userRepository.Query().Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
                                            .Include(u => u.Permission).ThenInclude(p => p.PermissionRoles).ThenInclude(pr => pr.Role)
                                            .FirstOrDefaultAsync(u => u.Id == id);
            // A missing user yields an empty role list rather than an error.
            if (user == null || user.Id <= 0)
            {
                return new List<string>();
            }
            return GetAllUserRoles(user);
        }

        /// <summary>
        /// The keyword is trimmed and uppercased. UserName and Email are uppercased too, so " Alice
        /// " matches a stored "alice". PhoneNumber is compared to the uppercased keyword as it is
        /// stored. If the keyword hits several users through different columns, the first row
        /// returned wins.
        /// </summary>
        public async Task<User> GetUserLogin(string userKeyword)
        {
            userKeyword = userKeyword.Trim().ToUpper();
            var user = await _userRepository.Query().FirstOrDefaultAsync(u => (!string.IsNullOrEmpty(u.UserName) && u.UserName.ToUpper() == userKeyword)
                                        || (!string.IsNullOrEmpty(u.PhoneNumber) && u.PhoneNumber == userKeyword)
                                        || (!string.IsNullOrEmpty(u.Email) && u.Email.ToUpper() == userKeyword));
            return user;
        }

        /// <summary>
        /// Login flow: find the user by the same keyword rules as GetUserLogin, refuse locked
        /// accounts, verify the password while counting failures, then build the access token and
        /// store a per-device refresh token.
        /// </summary>
        public async Task<LoginResult> Login(LoginModel model)
        {
            string message = string.Empty;
            LoginResult result = new LoginResult();
            string userKeyword = model.UserName.Trim().ToUpper();
            var user = await _userRepository.Query().FirstOrDefaultAsync(u => (!string.IsNullOrEmpty(u.UserName) && u.UserName.ToUpper() == userKeyword)
                                        || (!string.IsNullOrEmpty(u.PhoneNumber) && u.PhoneNumber == userKeyword)
                                        || (!string.IsNullOrEmpty(u.Email) && u.Email.ToUpper() == userKeyword));
            if (user == null)
            {
                result.Result = Result.ERROR;
                // This is the same message as a wrong password, so the caller cannot tell an
                // unknown account from a bad password.
                result.Message = "Thông tin đăng nhập không chính xác.";
                return result;
            }
            // Lockout is checked before the password. A locked account is refused even with the
            // right password, and no failed attempt is counted for it.
            bool isLockedOut = await _userManager.IsLockedOutAsync(user);
            if (isLockedOut)
            {
                result.Result = Result.ERROR;
                result.Message = "Tài khoản đã bị khóa";
                return result;
            }
            bool isValidPassword = await _userManager.CheckPasswordAsync(user, model.Password);
            if (!isValidPassword)
            {
                // Tăng số lần đăng nhập sai
                await _userManager.AccessFailedAsync(user);
                // AccessFailedAsync increments the failure counter. When lockout is enabled for
                // the user and the counter reaches Identity's configured maximum, Identity sets a
                // lockout end. Re-checking here reports that lock on the very attempt that caused
                // it.
                bool isLockedOutAfterFail = await _userManager.IsLockedOutAsync(user);
                if (isLockedOutAfterFail)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Bạn đã nhập sai quá nhiều lần. Tài khoản tạm thời bị khóa.";
                    return result;
                }
                result.Result = Result.ERROR;
                result.Message = "Thông tin đăng nhập không chính xác.";
                return result;
            }
            // A successful login zeroes the failure counter, so earlier mistakes do not add up
            // toward a later lockout.
            await _userManager.ResetAccessFailedCountAsync(user);
            // This replaces the empty result with the signed access token and profile fields. The
            // refresh token is attached after it.
            result = await GenerateLoginResult(user);
            var refreshToken = GenerateRefreshToken();
            // The refresh token lives RefreshTokenDays, longer than the access token, so a client
            // can still renew after the access token has expired.
            var refreshExpiry = DateTimeHelper.CurrentTime().AddDays(_configuration.GetSection("JwtSettings").Get<JwtSettings>().RefreshTokenDays);
            // There is at most one token row per user and DeviceId, looked up here. Logging in
            // again on the same device overwrites that row's token, which voids the earlier one,
            // while other devices keep their own rows.
            var tokenClient = await _refreshTokenRepository.Query().FirstOrDefaultAsync(t => t.UserId == user.Id && t.DeviceId == model.DeviceId);

            if (tokenClient == null)
            {
                // On a device's first login a new row is created, with the user themself recorded
                // as creator and updater.
                tokenClient = new RefreshToken
                {
                    Token = refreshToken,
                    DeviceId = model.DeviceId,
                    DeviceInfo = model.DeviceInfo,
                    ExpiryDate = refreshExpiry,
                    UserId = user.Id,
                    CreatedBy = user.Id,
                    UpdatedBy = user.Id,
                    CreatedByUserName = user.UserName ?? "",
                    UpdatedByUserName = user.UserName ?? "",
                    CreatedTime = DateTimeHelper.CurrentTime(),
                    UpdatedTime = DateTimeHelper.CurrentTime()
                };
                await _refreshTokenRepository.InsertAsync(tokenClient);
            }
            else
            {
                // For a known device only the token, expiry and UpdatedTime change. DeviceInfo
                // from this login is not written to the existing row.
                tokenClient.Token = refreshToken;
                tokenClient.ExpiryDate = refreshExpiry;
                tokenClient.UpdatedTime = DateTimeHelper.CurrentTime();
                await _refreshTokenRepository.UpdateAsync(tokenClient);
            }
            // The raw token is returned to the client here and stored in plain form in the row it
            // will be matched against.
            result.RefreshToken = refreshToken;
            return result;
        }

        /// <summary>
        /// Exchanges a stored refresh token for a new access token. The token and the DeviceId must
        /// both match one row, so a token presented with a different device id fails.
        /// </summary>
        public async Task<LoginResult> RefreshToken(string refreshToken, string deviceId)
        {
            var result = new LoginResult();
            var storedToken = await _refreshTokenRepository.Query().FirstOrDefaultAsync(t => t.Token == refreshToken && t.DeviceId == deviceId);
            // The expiry comparison is strict, so a token whose ExpiryDate equals the current time
            // still passes.
            if (storedToken == null || storedToken.ExpiryDate < DateTimeHelper.CurrentTime())
            {
                result.Result = Result.ERROR;
                result.Message = "Yêu cầu không hợp lệ";
                return result;
            }
            // The user is re-read and the lockout re-checked on every refresh, so locking an
            // account also stops renewals.
            var user = await _userManager.FindByIdAsync(storedToken.UserId.ToString());
            if (user == null)
            {
                result.Result = Result.ERROR;
                result.Message = "Thông tin người dùng không chính xác.";
                return result;
            }
            bool isLockedOut = await _userManager.IsLockedOutAsync(user);
            if (isLockedOut)
            {
                result.Result = Result.ERROR;
                result.Message = "Tài khoản đã bị khóa";
                return result;
            }
            result = await GenerateLoginResult(user);
            var newRefreshToken = GenerateRefreshToken(); // rotate
            // Rotation overwrites the stored value, so the refresh token just used no longer
            // matches any row and works only once.
            storedToken.Token = newRefreshToken;
            // Expiry slides from the moment of refresh. With RefreshTokenDays 30, a refresh on day
            // 25 moves expiry to day 55, so a client that refreshes regularly never hits the
            // limit.
            storedToken.ExpiryDate = DateTimeHelper.CurrentTime().AddDays(_configuration.GetSection("JwtSettings").Get<JwtSettings>().RefreshTokenDays);
            storedToken.UpdatedTime = DateTimeHelper.CurrentTime();
            await _refreshTokenRepository.UpdateAsync(storedToken);
            result.RefreshToken = newRefreshToken;
            return result;
        }

        /// <summary>
        /// Paged user search behind the smart table. It applies the type and agency filters, then
        /// the dynamic search object's filters, forces an Id-descending sort, pages and maps rows,
        /// and finally fills agency and manager names for the page only.
        /// </summary>
        public async Task<SmartTableResult<StaffItem>> Search(SmartTableParam param, UserType userType, List<int> agencyIds = null)
        {
            var query = _userRepository.Query();

            // Filter theo userType
            if (userType == UserType.Staff)
            {
                // Asking for Staff also returns FreelanceStaff. Permission is loaded only for this
                // case.
                query = query.Where(u => u.UserType == UserType.Staff || u.UserType == UserType.FreelanceStaff);
                query = query.Include(q => q.Permission);
            }
            else
            {
                query = query.Where(u => u.UserType == userType);
            }
            // UserPreference is loaded for every user type, because the mapping below copies its
            // ManagerId.
            query = query.Include(u => u.UserPreference);
            // Unlike SugUser, only null skips this filter. An empty agencyIds matches no users.
            if (agencyIds != null)
            {
                query = query.Where(u => u.AgencyId.HasValue && agencyIds.Contains(u.AgencyId.Value));
            }

            if (param.Search.PredicateObject != null)
            {
                // PredicateObject is read dynamically. Each member is tested for null before use,
                // and a missing filter simply adds no condition.
                dynamic search = param.Search.PredicateObject;
                //group keyword
                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    keyword = keyword.Trim().ToLower();
                    // Substring match on five text columns, each skipped when null or empty, so
                    // one keyword can hit a name, email, address or phone.
                    query = query.Where(x =>
                        (!string.IsNullOrEmpty(x.UserName) && x.UserName.ToLower().Contains(keyword)) ||
                        (!string.IsNullOrEmpty(x.FullName) && x.FullName.ToLower().Contains(keyword)) ||
                        (!string.IsNullOrEmpty(x.Email) && x.Email.ToLower().Contains(keyword)) ||
                        (!string.IsNullOrEmpty(x.Address) && x.Address.ToLower().Contains(keyword)) ||
                        (!string.IsNullOrEmpty(x.PhoneNumber) && x.PhoneNumber.ToLower().Contains(keyword))
                    );
                }
                //group filter
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    // The date filter applies only when both bounds are present. Each bound goes
                    // through DateTimeHelper.StartOfDay or EndOfDay before the inclusive
                    // comparison on CreatedTime.
                    DateTimeOffset startParam = search.CreatedStart;
                    DateTimeOffset endParam = search.CreatedEnd;
                    var startParamAdvance = DateTimeHelper.StartOfDay(startParam);
                    var endParamAdvance = DateTimeHelper.EndOfDay(endParam);
                    query = query.Where(x => x.CreatedTime >= startParamAdvance && x.CreatedTime <= endParamAdvance);
                }
                if (search.IsLocked != null)
                {
                    bool isLocked = search.IsLocked;
                    if (isLocked)
                    {
                        // The true and false branches split users exactly: locked means enabled
                        // with an end date still in the future, and everyone else falls in the
                        // other branch.
                        query = query.Where(x => x.LockoutEnabled && x.LockoutEnd.HasValue && x.LockoutEnd.Value > DateTimeOffset.Now);
                    }
                    else
                    {
                        query = query.Where(x => !x.LockoutEnabled || !x.LockoutEnd.HasValue || x.LockoutEnd.Value <= DateTimeOffset.Now);
                    }
                }
                if (search.AgencyId != null)
                {
                    int agencyId = search.AgencyId;
                    // For AgencyId, ManagerId and PermissionId alike, a value of 0 or below means
                    // no filter, just like a null member.
                    if (agencyId > 0)
                    {
                        query = query.Where(x => x.AgencyId == agencyId);
                    }
                }
                if (search.ManagerId != null)
                {
                    int managerId = search.ManagerId;
                    if (managerId > 0)
                    {
                        query = query.Where(x => x.UserPreference != null && x.UserPreference.ManagerId == managerId);
                    }
                }

                if (search.PermissionId != null)
                {
                    int permissionId = search.PermissionId;
                    if (permissionId > 0)
                    {
                        query = query.Where(x => x.PermissionId == permissionId);
                    }
                }
            }
            // Whatever sort the client asked for is replaced, so results are always ordered by Id
            // descending.
            param.Sort = new Sort()
            {
                Predicate = "Id",
                Reverse = true
            };
            // The mapping copies ManagerId only when the preference has a positive one, so a null
            // or 0 manager stays unset on the StaffItem.
            var result = await query.ToSmartTableResultAsync(param, x =>
            {
                var staffItem = x.ToStaffItem();
                if (x.UserPreference != null)
                {
                    if (x.UserPreference.ManagerId.HasValue)
                    {
                        if (x.UserPreference.ManagerId.Value > 0)
                        {
                            staffItem.ManagerId = x.UserPreference.ManagerId.Value;
                        }
                    }
                }

                return staffItem;
            });
            // Name lookups run only over the current page's items, costing at most one agency
            // query and one manager query.
            if (result.Items.Any())
            {
                //Agency Name
                var resolvedAgencyIds = result.Items.Where(u => u.AgencyId > 0).Select(u => u.AgencyId).ToList();
                if (resolvedAgencyIds.Any())
                {
                    // Agency names are assigned only when at least one listed agency id resolves.
                    // If none resolve, AgencyName is left as ToStaffItem produced it.
                    var listAgency = _agencyRepository.Query().Where(a => resolvedAgencyIds.Contains(a.Id)).ToList();
                    if (listAgency.Any())
                    {
                        // Lấy tên phòng ban từ list agency
                        foreach (var item in result.Items)
                        {
                            // Example: page items with AgencyId 3, 0 and 9, where only agency 3 is
                            // found. They get agency 3's name, the no-agency label and the
                            // missing-agency label respectively.
                            if (item.AgencyId > 0)
                            {
                                var managerAgency = listAgency.FirstOrDefault(a => a.Id == item.AgencyId);
                                if (managerAgency != null && managerAgency.Id > 0)
                                {
                                    item.AgencyName = managerAgency.Name;
                                }
                                else
                                {
                                    item.AgencyName = "Phòng ban không tồn tại";
                                }
                            }
                            else
                            {
                                item.AgencyName = "Tự do";
                            }
                        }
                    }
                }

                //Manager details
                var managerIds = result.Items
                    .Where(u => u.ManagerId.HasValue && u.ManagerId.Value > 0)
                    .Select(u => u.ManagerId.Value)
                    .Distinct()
                    .ToList();

                // Distinct positive manager ids are gathered first, so all managers are fetched in
                // one round trip however many items share them.
                if (managerIds.Any())
                {
                    // Only Id and FullName are selected, which is all the loop below needs.
                    var managers = await _userRepository
                        .Query()
                        .Where(u => managerIds.Contains(u.Id))
                        .Select(u => new { u.Id, u.FullName })
                        .ToListAsync();

                    // Lấy manager name từ list manager
                    foreach (var item in result.Items)
                    {
                        if (item.ManagerId.HasValue && item.ManagerId.Value > 0)
                        {
                            var manager = managers.FirstOrDefault(m => m.Id == item.ManagerId.Value);
                            // A manager id with no matching user leaves ManagerName as an empty
                            // string rather than null.
                            item.ManagerName = manager?.FullName ?? "";
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Updates a staff member's profile fields, then creates or updates their preference row
        /// with manager, data scope and deposit settings.
        /// </summary>
        public async Task<UserResult> UpdateStaff(DTO.Models.Users.StaffModel model)
        {
            var result = new UserResult();
            // The phone number must not belong to any other user. The user's own row is excluded
            // so keeping the same number passes.
            var isExist = await _userRepository.Query().FirstOrDefaultAsync(u => u.PhoneNumber == model.PhoneNumber && u.Id != model.Id);
            if (isExist != null && isExist.Id > 0)
            {
                result.Result = Result.ERROR;
                result.Message = "Số điện thoại đã được đăng ký, vui lòng chọn số điện thoại khác";
                return result;
            }

            // An unknown Id falls through and returns the freshly constructed result without
            // setting an error.
            var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == model.Id);
            if (user != null && user.Id > 0)
            {
                user.FullName = model.FullName;
                user.Address = model.Address;
                user.PhoneNumber = model.PhoneNumber;
                user.UserName = model.UserName;
                user.Email = model.Email;
                user.UpdatedBy = model.UpdatedBy;
                user.UpdatedByUserName = model.UpdatedByUserName;
                user.UpdatedTime = DateTimeOffset.Now;
                user.AgencyId = model.AgencyId;
                // Whitespace-only FinalDN and AttendanceCode are stored as null, and other values
                // are trimmed.
                user.FinalDN = string.IsNullOrWhiteSpace(model.FinalDN) ? null : model.FinalDN.Trim();
                user.AttendanceCode = string.IsNullOrWhiteSpace(model.AttendanceCode) ? null : model.AttendanceCode.Trim();
                try
                {
                    await _userRepository.UpdateAsync(user);
                    // Upsert: the preference row is updated if one exists, otherwise a new one is
                    // inserted with the same values.
                    var userPreference = await _userPreferenceRepository.Query().FirstOrDefaultAsync(p => p.UserId == user.Id);
                    if (userPreference != null)
                    {
                        // A null or non-positive ManagerId clears the manager. For example,
                        // ManagerId 0 stores null, and ManagerId 12 stores 12.
                        userPreference.ManagerId = model.ManagerId != null && model.ManagerId.Value > 0 ? model.ManagerId.Value : null;
                        // The incoming value is cast straight to the enum.
                        userPreference.DataAccessScope = (DataAccessScope)model.DataAccessScope;
                        userPreference.ResponsibilityDepositLimit = model.ResponsibilityDepositLimit;
                        userPreference.ResponsibilityDepositMonthly = model.ResponsibilityDepositMonthly;
                        await _userPreferenceRepository.UpdateAsync(userPreference);
                    }
                    else
                    {
                        var model_pref = new UserPreference()
                        {
                            UserId = user.Id,
                            ManagerId = model.ManagerId != null && model.ManagerId.Value > 0 ? model.ManagerId.Value : null,
                            DataAccessScope = (DataAccessScope)model.DataAccessScope,
                            ResponsibilityDepositLimit = model.ResponsibilityDepositLimit,
                            ResponsibilityDepositMonthly = model.ResponsibilityDepositMonthly
                        };
                        await _userPreferenceRepository.InsertAsync(model_pref);
                    }
                }
                catch (Exception ex)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Cập nhật thất bại: " + ex.StackTrace;
                }
            }
            return result;

        }

        /// <summary>
        /// Soft delete: the user is flagged IsDeleted and also locked for 20 years, so Login,
        /// RefreshToken and the password methods refuse the account through their lockout checks.
        /// The save goes through the repository, not UserManager.
        /// </summary>
        public async Task<UserResult> DeleteStaff(int id, int updatedBy, string updatedByUserName)
        {
            var result = new UserResult();
            var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == id);
            if (user != null && user.Id > 0)
            {
                user.IsDeleted = true;
                user.LockoutEnabled = true;
                user.LockoutEnd = DateTimeOffset.Now.AddYears(20);
                user.UpdatedBy = updatedBy;
                user.UpdatedByUserName = updatedByUserName;
                user.UpdatedTime = DateTimeOffset.Now;
                try
                {
                    await _userRepository.UpdateAsync(user);
                }
                catch (Exception ex)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Cập nhật thất bại: " + ex.StackTrace;
                }
            }
            return result;
        }

        /// <summary>
        /// Locks an account through Identity, then records who did it through UpdateCommonUser. An
        /// unknown id returns the not-found error.
        /// </summary>
        public async Task<UserResult> Lock(DTO.Models.Users.UserStatusModel model)
        {
            var result = new UserResult();
            var user = await _userManager.FindByIdAsync(model.Id.ToString());
            if (user != null && user.Id > 0)
            {
                // Lockout must be enabled first, because Identity refuses to set an end date while
                // it is off. This is the mirror image of the order used in UnLock.
                var setLockoutEnable = await _userManager.SetLockoutEnabledAsync(user, true);
                if (!setLockoutEnable.Succeeded)
                {
                    var error = await BuildError(setLockoutEnable); return error;
                }
                // An end date 20 years ahead keeps IsLockedOutAsync true for that whole span,
                // which serves as an open-ended lock.
                var lockResult = await _userManager.SetLockoutEndDateAsync(user, DateTimeOffset.Now.AddYears(20));
                if (!lockResult.Succeeded)
                {
                    var error = await BuildError(lockResult); return error;
                }
                // Each Identity setter above has already saved the user. This extra save adds the
                // audit fields.
                var userResult = await UpdateCommonUser(user, model.UpdatedBy, model.UpdatedByUserName); return userResult;
            }
            result.Result = Result.ERROR;
            result.Message = "Không tìm thấy người dùng yêu cầu";
            return result;
        }

        public async Task<UserResult> UnLock(DTO.Models.Users.UserStatusModel model)
        {
            var result = new UserResult();
            var user = await _userManager.FindByIdAsync(model.Id.ToString());
            if (user != null && user.Id > 0)
            {
                // The end date is cleared first: Identity refuses to set it once lockout is off.
                var unlockResult = await _userManager.SetLockoutEndDateAsync(user, null);
                if (!unlockResult.Succeeded)
                {
                    var error = await BuildError(unlockResult); return error;
                }
                // Disabling lockout then keeps IsLockedOutAsync false whatever the end date is.
                var setLockoutEnable = await _userManager.SetLockoutEnabledAsync(user, false);
                if (!setLockoutEnable.Succeeded)
                {
                    var error = await BuildError(setLockoutEnable); return error;
                }
                // On success the audit fields are stamped exactly as in Lock.
                var userResult = await UpdateCommonUser(user, model.UpdatedBy, model.UpdatedByUserName); return userResult;
            }
            result.Result = Result.ERROR;
            result.Message = "Không tìm thấy người dùng yêu cầu";
            return result;
        }
        /// <summary>
        /// Staff registration. The account must belong to an existing, active agency, and the
        /// agency type decides between Staff and FreelanceStaff before Register does the work.
        /// </summary>
        public async Task<RegisterResult> RegisterStaff([Microsoft.AspNetCore.Mvc.FromBody] RegisterModel model)
        {
            var result = new RegisterResult();
            // UpdatedBy of 0 or below marks a self-registration. That forces AgencyId to 0, so the
            // call then takes the else branch and returns the missing-agency error.
            if (model.UpdatedBy <= 0)
            {
                //Tự đăng ký, không gán permissionId, agencyId
                model.PermissionId = null;
                model.AgencyId = 0;
            }
            if (model.AgencyId > 0)
            {
                var isValidAgency = await _agencyRepository.Query().FirstOrDefaultAsync(a => a.Id == model.AgencyId);
                // The agency must exist and have Active status. Otherwise the call stops with an
                // error and no user is created.
                if (isValidAgency == null || isValidAgency.Id <= 0 || isValidAgency.Status != Lada.Framework.Data.Domains.Categories.AgencyStatus.Active)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Không tìm thấy chi nhánh hoặc chi nhánh chưa được kích hoạt";
                    return result;
                }
                var userType = UserType.Staff;
                // A Collaborator agency makes the new user FreelanceStaff. Every other agency type
                // gives Staff.
                if (isValidAgency.AgencyType == Lada.Framework.Data.Domains.Categories.AgencyType.Collaborator)
                {
                    userType = UserType.FreelanceStaff;
                }

                result = await Register(model, userType);
                return result;
            }
            else
            {

                result.Result = Result.ERROR;
                result.Message = "Không có thông tin chi nhánh";
                return result;
            }
        }

        /// <summary>
        /// Password change by the user: refuse unknown or locked accounts, verify the current
        /// password, change it, then save the audit fields. Exceptions come back as
        /// Result.EXCEPTION with the message only.
        /// </summary>
        public async Task<UserResult> ChangePassword(ChangePasswordModel model)
        {
            var result = new UserResult();
            try
            {
                var user = await _userManager.FindByIdAsync(model.UserId.ToString());
                if (user == null)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Không tìm thấy người dùng";
                    return result;
                }
                bool isLockedOut = await _userManager.IsLockedOutAsync(user);
                if (isLockedOut)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Tài khoản đã bị khóa";
                    return result;
                }
                // The explicit check yields the specific wrong-current-password message.
                // ChangePasswordAsync then applies Identity's password validators to the new one.
                bool passwordCheck = await _userManager.CheckPasswordAsync(user, model.CurrentPassword);
                if (!passwordCheck)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Mật khẩu hiện tại không chính xác";
                    return result;
                }
                var changePasswordResult = await _userManager.ChangePasswordAsync(user, model.CurrentPassword, model.NewPassword);
                if (!changePasswordResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Đổi mật khẩu thất bại";
                    if (changePasswordResult.Errors != null && changePasswordResult.Errors.Any())
                    {
                        foreach (var error in changePasswordResult.Errors)
                        {
                            // Each Identity error description is copied into ErrorList so the
                            // caller can show the concrete reasons, such as a validator rule.
                            result.ErrorList.Add(error.Description);
                        }
                    }
                    return result;
                }
                // Identity has already stored the new hash. The entity's own Password field is
                // blanked, and the audit fields are saved through UserManager.
                user.Password = "";
                user.UpdatedBy = model.UpdatedBy;
                user.UpdatedByUserName = model.UpdatedByUserName;
                user.UpdatedTime = DateTimeOffset.Now;
                var updateResult = await _userManager.UpdateAsync(user);
                if (!updateResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Cập nhật thông tin người dùng thất bại";
                    if (updateResult.Errors != null && updateResult.Errors.Any())
                    {
                        foreach (var error in updateResult.Errors)
                        {
                            result.ErrorList.Add(error.Description);
                        }
                    }
                    return result;
                }
                result.Result = Result.SUCCESS;
                result.Message = "Đổi mật khẩu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>Admin đặt mật khẩu mới trực tiếp (không cần mật khẩu cũ).</summary>
        public async Task<UserResult> SetPassword(SetPasswordModel model)
        {
            var result = new UserResult();
            try
            {
                var user = await _userManager.FindByIdAsync(model.Id.ToString());
                if (user == null)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Không tìm thấy người dùng";
                    return result;
                }
                bool isLockedOut = await _userManager.IsLockedOutAsync(user);
                if (isLockedOut)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Tài khoản đã bị khóa";
                    return result;
                }
                // Makes sure the user has a security stamp before a reset token is generated
                // against it.
                if (string.IsNullOrEmpty(user.SecurityStamp))
                {
                    await _userManager.UpdateSecurityStampAsync(user);
                }
                var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
                var changePasswordResult = await _userManager.ResetPasswordAsync(user, resetToken, model.Password);
                if (!changePasswordResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Đổi mật khẩu thất bại";
                    if (changePasswordResult.Errors != null && changePasswordResult.Errors.Any())
                    {
                        foreach (var error in changePasswordResult.Errors)
                        {
                            result.ErrorList.Add(error.Description);
                        }
                    }
                    return result;
                }
                user.Password = "";
                user.UpdatedBy = model.UpdatedBy;
                user.UpdatedByUserName = model.UpdatedByUserName;
                user.UpdatedTime = DateTimeOffset.Now;
                var updateResult = await _userManager.UpdateAsync(user);
                if (!updateResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Cập nhật thông tin người dùng thất bại";
                    if (updateResult.Errors != null && updateResult.Errors.Any())
                    {
                        foreach (var error in updateResult.Errors)
                        {
                            result.ErrorList.Add(error.Description);
                        }
                    }
                    return result;
                }
                result.Result = Result.SUCCESS;
                result.Message = "Đổi mật khẩu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Same reset-token flow as SetPassword, but with no lockout check, so a locked account can
        /// still have its password reset. The audit fields come from currentUser.
        /// </summary>
        public async Task<UserResult> ResetPasswordByAdmin(int userId, string newPassword, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var result = new UserResult();
            try
            {
                var user = await _userManager.FindByIdAsync(userId.ToString());
                if (user == null)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Không tìm thấy tài khoản đăng nhập";
                    return result;
                }
                // As in SetPassword, a missing security stamp is created before the reset token is
                // generated.
                if (string.IsNullOrEmpty(user.SecurityStamp))
                {
                    await _userManager.UpdateSecurityStampAsync(user);
                }
                var newToken = await _userManager.GeneratePasswordResetTokenAsync(user);
                var resetResult = await _userManager.ResetPasswordAsync(user, newToken, newPassword);
                if (!resetResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Đặt lại mật khẩu thất bại";
                    if (resetResult.Errors != null && resetResult.Errors.Any())
                        foreach (var error in resetResult.Errors)
                            result.ErrorList.Add(error.Description);
                    return result;
                }
                user.Password = "";
                user.UpdatedBy = currentUser.UserId;
                user.UpdatedByUserName = currentUser.UserName;
                user.UpdatedTime = DateTimeOffset.Now;
                var updateResult = await _userManager.UpdateAsync(user);
                if (!updateResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Cập nhật thông tin người dùng thất bại";
                    if (updateResult.Errors != null && updateResult.Errors.Any())
                        foreach (var error in updateResult.Errors)
                            result.ErrorList.Add(error.Description);
                    return result;
                }
                result.Result = Result.SUCCESS;
                result.Message = "Đặt lại mật khẩu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Creates a Customer account on behalf of currentUser. Phone uniqueness is checked here,
        /// and Identity's validators and password hashing run inside CreateAsync.
        /// </summary>
        public async Task<UserResult> CreateCustomerAccount(CreateCustomerAccountModel model, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var result = new UserResult();
            try
            {
                // The phone is trimmed first. An empty phone skips the uniqueness check and is
                // stored as an empty string.
                var phoneNumber = (model.PhoneNumber ?? "").Trim();
                if (!string.IsNullOrEmpty(phoneNumber))
                {
                    var existingByPhone = await _userManager.Users.FirstOrDefaultAsync(u => u.PhoneNumber == phoneNumber);
                    if (existingByPhone != null && existingByPhone.Id > 0)
                    {
                        result.Result = Result.ERROR;
                        result.Message = "Số điện thoại đã được đăng ký cho tài khoản khác";
                        return result;
                    }
                }
                var now = DateTimeHelper.CurrentTime();
                // Null model strings are turned into empty strings so the new user carries no null
                // text fields. UserName and Email are also trimmed.
                var user = new User
                {
                    UserName = (model.UserName ?? "").Trim(),
                    FullName = model.FullName ?? "",
                    Email = (model.Email ?? "").Trim(),
                    PhoneNumber = phoneNumber,
                    Address = model.Address ?? "",
                    Password = "",
                    UserType = UserType.Customer,
                    CreatedTime = now,
                    UpdatedTime = now,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName,
                };
                var createResult = await _userManager.CreateAsync(user, model.Password);
                if (!createResult.Succeeded)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Tạo tài khoản không thành công";
                    if (createResult.Errors != null && createResult.Errors.Any())
                        foreach (var error in createResult.Errors)
                            result.ErrorList.Add(error.Description);
                    return result;
                }
                result.Result = Result.SUCCESS;
                result.Message = "Tạo tài khoản thành công";
                // The generated Id is read after CreateAsync has saved the user.
                result.UserId = user.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Staff and FreelanceStaff users assigned to one permission group. A permissionId of 0 or
        /// below returns an empty list without querying.
        /// </summary>
        public async Task<List<StaffItem>> GetByPermissionAsync(int permissionId)
        {
            if (permissionId <= 0)
                return new List<StaffItem>();

            var list = await _userRepository.Query()
                .Where(u => (u.UserType == UserType.Staff || u.UserType == UserType.FreelanceStaff)
                             && u.PermissionId != null && u.PermissionId == permissionId)
                .Select(u => u.ToStaffItem())
                .ToListAsync();

            return list;
        }

        /// <summary>
        /// Counts an agency's users that are not currently locked out, using the same lockout rule
        /// as the pickers. An agencyId of 0 or below gives 0 without querying.
        /// </summary>
        public async Task<int> GetActiveUserCountByAgencyAsync(int agencyId)
        {
            if (agencyId <= 0) return 0;
            // The current time is captured once, so every row is compared against the same
            // instant.
            var now = DateTimeHelper.CurrentTime();
            var count = await _userRepository.Query()
                .Where(u => u.AgencyId == agencyId
                         && (!u.LockoutEnabled || (u.LockoutEnabled && (u.LockoutEnd == null || u.LockoutEnd <= now))))
                .CountAsync();
            return count;
        }


        #region Private Methods
        /// <summary>
        /// Merges role names from direct UserRoles and from the user's Permission group. The
        /// HashSet collapses duplicates: direct {Admin} plus permission {Admin, Sales} gives Admin
        /// and Sales once each. Roles without a name are skipped.
        /// </summary>
        private List<string> GetAllUserRoles(User user)
        {
            HashSet<string> listRole = new HashSet<string>();

            // UserRole
            if (user.UserRoles != null && user.UserRoles.Any())
            {
                foreach (var role in user.UserRoles)
                {
                    if (role.Role != null && !string.IsNullOrEmpty(role.Role.Name))
                    {
                        listRole.Add(role.Role.Name);
                    }
                }
            }

            // PermissionRole
            if (user.Permission != null
                && user.Permission.IsActive
                && user.Permission.PermissionRoles != null
                && user.Permission.PermissionRoles.Any())
            {
                foreach (var pr in user.Permission.PermissionRoles)
                {
                    if (pr.Role != null && !string.IsNullOrEmpty(pr.Role.Name))
                    {
                        listRole.Add(pr.Role.Name);
                    }
                }
            }

            return listRole.ToList();
        }

        /// <summary>
        /// Draws 32 bytes from the cryptographic random generator. Base64 turns them into 44
        /// characters: 11 groups of 4, the last ending in one padding sign.
        /// </summary>
        private string GenerateRefreshToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        /// <summary>
        /// Builds the access token and profile for a verified user. It reloads the user with roles,
        /// adds one role claim per role, signs with HMAC-SHA256 from JwtSettings and attaches
        /// permission and agency details.
        /// </summary>
        private async Task<LoginResult> GenerateLoginResult(User user)
        {
            LoginResult result = new LoginResult();
            var jwtSettings = _configuration.GetSection("JwtSettings").Get<JwtSettings>();
            // The signing key is the UTF-8 bytes of JwtSettings.Secret.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings.Secret));
            // Lấy role của user (nếu có) - kèm Permission và PermissionRoles để lấy role từ permission
            var user_role = await _userRepository.Query()
                .Include(u => u.UserRoles)
                    .ThenInclude(ur => ur.Role)
                .Include(u => u.Permission)
                    .ThenInclude(p => p.PermissionRoles)
                        .ThenInclude(pr => pr.Role)
                .FirstOrDefaultAsync(u => u.Id == user.Id);
            var listRole = user_role != null ? GetAllUserRoles(user_role) : new List<string>();
            // Create claims
            var claims = new List<Claim>
            {
                new Claim(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
                new Claim(JwtRegisteredClaimNames.Email, user.Email ?? ""),
                new Claim(JwtRegisteredClaimNames.UniqueName, user.UserName),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim("phone_number", user.PhoneNumber),
                new Claim("given_name", user.FullName ?? ""), //User given name claims
            };
            // Each role becomes a ClaimTypes.Role claim, which ASP.NET Core role checks read from
            // the token.
            if (listRole.Any())
            {
                foreach (var roleName in listRole)
                {
                    claims.Add(new Claim(ClaimTypes.Role, roleName));
                }
            }
            //Thời gian token
            var token = new JwtSecurityToken(
               issuer: jwtSettings.Issuer,
               audience: jwtSettings.Audience,
               claims: claims,
               expires: DateTime.UtcNow.AddMinutes(jwtSettings.ExpiryMinutes),
               signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
            );

            result.Email = user.Email;
            result.FullName = user.FullName;
            result.Id = user.Id;
            result.PhoneNumber = user.PhoneNumber;
            // The comparison is case-sensitive, so only a role named exactly "Founder" sets
            // IsFounder.
            result.IsFounder = listRole.Contains("Founder");
            result.UserName = user.UserName;
            result.Token = new JwtSecurityTokenHandler().WriteToken(token);
            // The expiry is recomputed from UtcNow rather than read from the token.
            // ExpiredTimestamp is the same instant in Unix seconds, so ExpiryMinutes 60 gives a
            // value about 3600 above the current Unix time.
            result.ExpiredTime = DateTime.UtcNow.AddMinutes(jwtSettings.ExpiryMinutes);
            result.ExpiredTimestamp = result.ExpiredTime.ToUnixTimeSeconds();
            // Permission is the group's name only when the reloaded user has a Permission with a
            // positive Id. Otherwise it is an empty string.
            result.Permission = user_role?.Permission != null && user_role.Permission.Id > 0
                ? user_role.Permission.Name
                : string.Empty;
            // Agency fields are filled only for a positive AgencyId that still resolves to an
            // agency. Otherwise they keep their defaults.
            if (user.AgencyId.HasValue && user.AgencyId.Value > 0)
            {
                var agencyInfo = await _agencyRepository.Query().FirstOrDefaultAsync(a => a.Id == user.AgencyId.Value);
                if (agencyInfo != null)
                {
                    result.AgencyId = agencyInfo.Id;
                    result.AgencyName = agencyInfo.Name ?? "";
                    result.AgencyAddress = agencyInfo.Address ?? "";
                    result.AgencyPhone = agencyInfo.CompanyPhone ?? "";
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a failed IdentityResult into a UserResult carrying the ERROR code, the generic
        /// update-failed message and every error description.
        /// </summary>
        private async Task<UserResult> BuildError(IdentityResult identityResult)
        {
            var result = new UserResult();
            result.Result = Result.ERROR;
            result.Message = "Cập nhật thất bại";
            if (identityResult.Errors != null && identityResult.Errors.Count() > 0)
            {
                var errors = identityResult.Errors.ToList();
                foreach (var error in errors)
                {
                    result.ErrorList.Add(error.Description);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the user through UserManager after a phone uniqueness check. Success returns the
        /// result as constructed, with nothing set here, and failure carries Identity's error
        /// descriptions.
        /// </summary>
        private async Task<RegisterResult> Register(RegisterModel model, UserType userType)
        {
            var result = new RegisterResult();
            var currentTime = DateTimeHelper.CurrentTime();
            // Any existing user with this exact phone number blocks the registration.
            var isExist = await _userManager.Users.FirstOrDefaultAsync(u => u.PhoneNumber == model.PhoneNumber);
            if (isExist != null && isExist.Id > 0)
            {
                result.Result = Result.ERROR;
                result.Message = "Số điện thoại đã được đăng ký, vui lòng chọn số điện thoại khác";
                return result;
            }

            User user = new User()
            {
                UserName = model.UserName,
                FullName = model.FullName,
                Email = model.Email,
                PhoneNumber = model.PhoneNumber,
                Address = model.Address,
                Password = "",
                UserType = userType,
                CreatedTime = currentTime,
                UpdatedTime = currentTime,
                AgencyId = model.AgencyId,
                PermissionId = model.PermissionId,
                AttendanceCode = string.IsNullOrWhiteSpace(model.AttendanceCode) ? null : model.AttendanceCode.Trim(),
            };
            //Gán user tạo tài khoản cho nhân viên (Trừ khi là khách hàng tự mở app đăng ký tài khoản, updatedBy sẽ là 0)
            if (userType == UserType.Staff || userType == UserType.FreelanceStaff)
            {
                // RegisterStaff passes only Staff or FreelanceStaff, so for its calls the creator
                // and updater always come from the model.
                user.CreatedBy = model.UpdatedBy;
                user.CreatedByUserName = model.UpdatedByUserName;
                user.UpdatedBy = model.UpdatedBy;
                user.UpdatedByUserName = model.UpdatedByUserName;
            }
            // CreateAsync hashes the password and runs Identity's user and password validators
            // before saving.
            var addUserResult = await _userManager.CreateAsync(user, model.Password);
            if (!addUserResult.Succeeded)
            {
                result.Result = Result.ERROR;
                result.Message = "Đăng ký không thành công";
                if (addUserResult.Errors.Any())
                {
                    foreach (var error in addUserResult.Errors)
                    {
                        result.ErrorList.Add(error.Description);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stamps the audit fields and saves the user through UserManager. An Identity failure is
        /// converted by BuildError, and success returns an empty UserResult.
        /// </summary>
        private async Task<UserResult> UpdateCommonUser(User user, int updatedBy, string updatedByUserName)
        {
            var result = new UserResult();
            user.UpdatedBy = updatedBy;
            user.UpdatedByUserName = updatedByUserName;
            user.UpdatedTime = DateTimeOffset.Now;
            var lockResult = await _userManager.UpdateAsync(user);
            if (!lockResult.Succeeded)
            {
                var error = await BuildError(lockResult); return error;
            }
            return result;
        }

        #endregion
    }
}
