using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// ساختار درختی نهادها — بدون I/O.
    /// نودها (Id, ParentId, AgencyType) را از هر منبعی می‌گیرد و ذخیره می‌کند.
    /// قوانین:
    ///   - ParentId &lt;= 0                → ریشه (سقف سلسله‌مراتب)
    ///   - ParentId == خود نود           → خود-ارجاع تلقی و معادل ریشه می‌شود
    ///   - چرخه در زنجیره والدین         → قطع به کمک مجموعه بازدید
    ///   - عمق > MaxDepth                → قطع زنجیره به عمق ایمن
    /// </summary>
    public sealed class AgencyTree
    {
        /// <summary>حداکثر عمق پیمایش سلسله‌مراتب.</summary>
        public const int MaxDepth = 10;

        /// <summary>
        /// Keyed by agency id; a duplicate id in the input keeps the last node seen, so each id has
        /// exactly one parent.
        /// </summary>
        private readonly Dictionary<int, (int ParentId, AgencyType Type)> _nodes;
        /// <summary>
        /// Roots and self-parented nodes are left out, so a self-reference never makes a node its
        /// own child and cannot loop the descendant walk.
        /// </summary>
        private readonly ILookup<int, int> _children; // parentId → childIds

        public AgencyTree(IEnumerable<(int Id, int ParentId, AgencyType Type)> liveAgencies)
        {
            _nodes = new Dictionary<int, (int ParentId, AgencyType Type)>();
            foreach (var (id, parentId, type) in liveAgencies)
            {
                // Indexer assignment rather than Add, so duplicate ids overwrite instead of
                // throwing.
                _nodes[id] = (parentId, type);
            }

            _children = _nodes
                .Where(n => n.Value.ParentId > 0 && n.Value.ParentId != n.Key)
                .ToLookup(n => n.Value.ParentId, n => n.Key);
        }

        /// <summary>سازنده راحت از موجودیت‌های نهاد؛ نهادهای حذف‌شده کنار گذاشته می‌شوند.</summary>
        public static AgencyTree From(IEnumerable<Agency> agencies)
            => new(agencies
                .Where(a => !a.IsDeleted)
                .Select(a => (a.Id, a.ParentId, a.AgencyType)));

        public bool Exists(int agencyId) => _nodes.ContainsKey(agencyId);

        public AgencyType? TypeOf(int agencyId)
            => _nodes.TryGetValue(agencyId, out var node) ? node.Type : null;

        /// <summary>
        /// تمام شناسه‌های نهاد ثبت‌شده.
        /// </summary>
        public IEnumerable<int> All => _nodes.Keys;

        /// <summary>
        /// زنجیره اجداد نهاد (داخل → خارج)، بدون خودِ نهاد.
        /// قطع در خود-ارجاع؛ بازدید تکراری (حلقه) و عمق ایمن.
        /// </summary>
        public IReadOnlyList<int> AncestorsOf(int agencyId)
        {
            var result = new List<int>();
            // The start id is seeded as visited, so a chain that loops back to it stops before
            // adding the agency itself.
            var visited = new HashSet<int> { agencyId };
            var current = agencyId;

            // Caps the chain at MaxDepth ancestors even without a loop; with MaxDepth 10, a
            // 15-level chain yields only the nearest 10.
            for (var depth = 0; depth < MaxDepth; depth++)
            {
                if (!_nodes.TryGetValue(current, out var node)) break;
                if (node.ParentId <= 0) break;
                // A parent missing from the tree, such as a deleted one, ends the chain there, so
                // ancestors beyond a gap are never reported.
                if (!_nodes.ContainsKey(node.ParentId)) break;
                if (!visited.Add(node.ParentId)) break; // حلقه → قطع

                result.Add(node.ParentId);
                current = node.ParentId;
            }

            return result;
        }

        /// <summary>
        /// ریشه‌های موجود به‌همراه تمام نوادگان آن‌ها (پیمایش سطح‌به‌سطح تا MaxDepth).
        /// </summary>
        public IReadOnlySet<int> WithDescendants(IEnumerable<int> roots)
        {
            var result = new HashSet<int>();
            // Unknown roots are dropped and duplicates removed, so an empty or all-unknown input
            // gives an empty set.
            var frontier = roots.Where(Exists).Distinct().ToList();
            foreach (var id in frontier) result.Add(id);

            // Each pass goes one level down; roots plus at most MaxDepth levels of children are
            // returned.
            for (var depth = 0; depth < MaxDepth && frontier.Count > 0; depth++)
            {
                var next = new List<int>();
                foreach (var childId in frontier.SelectMany(id => _children[id]))
                {
                    // Add fails for ids already collected, so a cycle among children cannot
                    // requeue a node and the loop ends.
                    if (result.Add(childId)) next.Add(childId);
                }
                frontier = next;
            }

            return result;
        }
    }
}
