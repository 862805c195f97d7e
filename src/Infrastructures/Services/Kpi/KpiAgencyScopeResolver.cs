using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Resolves the set of agency ids a unit-level target is computed over: the unit alone for an
    /// embassy, otherwise the unit plus every descendant.
    /// </summary>
    public class KpiAgencyScopeResolver : IKpiAgencyScopeResolver
    {
        private readonly IRepository<Agency> _agencyRepository;

        public KpiAgencyScopeResolver(IRepository<Agency> agencyRepository)
        {
            _agencyRepository = agencyRepository;
        }

        public async Task<IReadOnlyList<int>> ResolveScopeAsync(int agencyId)
        {
            // Không xác định được đơn vị => báo lỗi rõ ràng thay vì gộp toàn bộ cây một cách im lặng.
            if (agencyId <= 0)
            {
                throw new InvalidOperationException(
                    "Chỉ tiêu của đơn vị nhưng không xác định được đơn vị nào (mã đơn vị không hợp lệ).");
            }

            // Loads every agency's id, parent and type in one query and walks the tree in memory,
            // so cost grows with the whole table rather than with the branch size.
            var agencies = await _agencyRepository.Query()
                .Select(a => new { a.Id, a.ParentId, a.AgencyType })
                .ToListAsync();

            var root = agencies.FirstOrDefault(a => a.Id == agencyId);
            if (root is null)
            {
                throw new InvalidOperationException(
                    $"Không tìm thấy đơn vị có mã {agencyId} (có thể đã bị xoá) nên không tính được chỉ tiêu.");
            }

            // Lãnh sự (AgencyType = 4) KHÔNG được trải rộng theo cây con: chỉ tính trên chính nó.
            if (root.AgencyType == AgencyType.EMBASSY)
            {
                // An embassy's scope is only itself, even if other agencies list it as parent.
                return new[] { agencyId };
            }

            // BFS từ agencyId theo hướng CHA->CON, gồm chính đơn vị và mọi đơn vị con cháu.
            var visited = new List<int> { agencyId };
            var queue = new Queue<int>();
            queue.Enqueue(agencyId);

            // The visited set stops a cycle in ParentId data from looping forever and keeps each
            // id once.
            var visitedById = new HashSet<int> { agencyId };
            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                // Scans the full list for each dequeued node, so the walk is quadratic in the
                // number of agencies.
                foreach (var child in agencies.Where(a => a.ParentId == currentId))
                {
                    if (visitedById.Add(child.Id))
                    {
                        visited.Add(child.Id);
                        queue.Enqueue(child.Id);
                    }
                }
            }

            // The result is sorted ascending and always contains agencyId, since it was checked to
            // be positive above.
            return visited.Where(id => id > 0).OrderBy(id => id).ToList();
        }
    }
}
