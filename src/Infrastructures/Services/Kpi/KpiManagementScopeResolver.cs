/*
 * Decides which employees and agencies a user may manage KPI targets for. A founder, as reported
 * by the visibility resolver, bypasses every check. Otherwise an employee is in scope only for
 * their direct manager, and an agency only for the manager of its parent agency. `CheckAsync`
 * applies these rules to a single subject, and `GetManageableSubjectsAsync` lists candidates under
 * the same ownership rules, with a keyword filter, sorted by name and limited in count. The
 * employee list reads subordinates from `UserPreference.ManagerId`, whereas `CheckAsync` asks the
 * visibility resolver for the direct manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Phạm vi quản trị KPI của người thao tác.
    /// </summary>
    public class KpiManagementScopeResolver : IKpiManagementScopeResolver
    {
        /// <summary>Giới hạn kết quả trả về của danh sách đối tượng chọn được.</summary>
        private const int MaxSubjectOptions = 200;

        private readonly IRepository<Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IRepository<UserPreference> _userPreferenceRepository;
        private readonly IKpiVisibilityResolver _visibility;

        public KpiManagementScopeResolver(
            IRepository<Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IRepository<UserPreference> userPreferenceRepository,
            IKpiVisibilityResolver visibility)
        {
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _userPreferenceRepository = userPreferenceRepository;
            _visibility = visibility;
        }

        /// <summary>
        /// A null result means the operation is permitted; any other value is the message to
        /// report.
        /// </summary>
        public async Task<string> CheckAsync(KpiSubjectKind subjectKind, int subjectId, int currentUserId)
        {
            // Founder bỏ qua mọi giới hạn tổ chức.
            if (await _visibility.IsFounderAsync(currentUserId))
            {
                return null;
            }

            if (subjectKind == KpiSubjectKind.Employee)
            {
                // A missing subject and a subject with another manager both return the same
                // message, so the result does not reveal whether the employee exists.
                var subject = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == subjectId);
                var currentManagerId = await _visibility.GetDirectManagerIdAsync(subjectId);
                if (subject == null || currentManagerId != currentUserId)
                {
                    return OutOfScopeMessage(KpiSubjectKind.Employee);
                }

                return null;
            }

            var agency = await _agencyRepository.Query().FirstOrDefaultAsync(a => a.Id == subjectId);
            // A top-level agency, with `ParentId` of zero or less, has no parent manager, so only
            // a founder passes this check for it.
            if (agency == null || agency.ParentId <= 0)
            {
                return OutOfScopeMessage(KpiSubjectKind.Agency);
            }

            // Only the manager of the direct parent qualifies; someone who manages a grandparent
            // agency is rejected.
            var parent = await _agencyRepository.Query().FirstOrDefaultAsync(a => a.Id == agency.ParentId);
            if (parent == null || parent.ManagerId != currentUserId)
            {
                return OutOfScopeMessage(KpiSubjectKind.Agency);
            }

            return null;
        }

        public async Task<List<KpiSubjectOptionItem>> GetManageableSubjectsAsync(
            KpiSubjectKind subjectKind, int currentUserId, string keyword, int take)
        {
            // `take` ends up between 1 and 200: 0 or -3 becomes 50, and 500 becomes 200.
            if (take <= 0)
            {
                take = 50;
            }

            if (take > MaxSubjectOptions)
            {
                take = MaxSubjectOptions;
            }

            // A blank keyword means no filter; otherwise surrounding spaces are trimmed before
            // matching.
            var term = string.IsNullOrWhiteSpace(keyword) ? null : keyword.Trim();
            var founder = await _visibility.IsFounderAsync(currentUserId);

            if (subjectKind == KpiSubjectKind.Employee)
            {
                // Only `UserType.User` accounts are listed, even for a founder.
                var query = _userRepository.Query().Where(u => u.UserType == UserType.User);

                if (!founder)
                {
                    var subordinateIds = await _userPreferenceRepository.Query()
                        .Where(p => p.ManagerId == currentUserId)
                        .Select(p => p.UserId)
                        .ToListAsync();

                    // A user with no subordinates gets an empty list straight away, and the user
                    // query is never run.
                    if (subordinateIds.Count == 0)
                    {
                        return new List<KpiSubjectOptionItem>();
                    }

                    // EF Core translates `Contains` on an in-memory list into an SQL `IN` over the
                    // subordinate ids.
                    query = query.Where(u => subordinateIds.Contains(u.Id));
                }

                if (term != null)
                {
                    // A user matches if either the full name or the user name contains the term;
                    // EF Core turns this into a database `LIKE`, so case sensitivity depends on
                    // the column collation.
                    query = query.Where(u => (u.FullName != null && u.FullName.Contains(term)) ||
                                             (u.UserName != null && u.UserName.Contains(term)));
                }

                // Sorting comes before `Take`, so the limit keeps the first names alphabetically
                // rather than an arbitrary subset.
                return await query
                    .OrderBy(u => u.FullName)
                    .Take(take)
                    .Select(u => new KpiSubjectOptionItem
                    {
                        Id = u.Id,
                        Name = u.FullName,
                        SubjectKind = KpiSubjectKind.Employee,
                    })
                    .ToListAsync();
            }

            var agencyQuery = _agencyRepository.Query();

            if (!founder)
            {
                // This mirrors the parent rule in `CheckAsync`: a user who manages agency 5 sees
                // the children of 5, but not 5 itself.
                var managedAgencyIds = await _agencyRepository.Query()
                    .Where(a => a.ManagerId == currentUserId)
                    .Select(a => a.Id)
                    .ToListAsync();

                if (managedAgencyIds.Count == 0)
                {
                    return new List<KpiSubjectOptionItem>();
                }

                // Chỉ đơn vị con của một đơn vị do người dùng quản lý — không gồm chính đơn vị quản lý đó.
                agencyQuery = agencyQuery.Where(a => a.ParentId > 0 && managedAgencyIds.Contains(a.ParentId));
            }

            if (term != null)
            {
                agencyQuery = agencyQuery.Where(a => a.Name != null && a.Name.Contains(term));
            }

            return await agencyQuery
                .OrderBy(a => a.Name)
                .Take(take)
                .Select(a => new KpiSubjectOptionItem
                {
                    Id = a.Id,
                    Name = a.Name,
                    SubjectKind = KpiSubjectKind.Agency,
                })
                .ToListAsync();
        }

        /// <summary>
        /// The method is public so that callers outside this class can report the same wording that
        /// `CheckAsync` returns.
        /// </summary>
        public string OutOfScopeMessage(KpiSubjectKind subjectKind) => subjectKind == KpiSubjectKind.Employee
            ? "Không tìm thấy nhân viên trong phạm vi quản lý trực tiếp của bạn — chỉ quản lý trực tiếp hoặc Founder được thao tác chỉ tiêu"
            : "Không tìm thấy đơn vị trong phạm vi quản lý của bạn — chỉ quản lý đơn vị cha hoặc Founder được thao tác chỉ tiêu";
    }
}
