using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// رِزُلوِر مرکزی دید اخبار داخلی.
    /// منبع حقیقت قوانین، همین عبارت‌های قابل‌ترجمه به SQL هستند:
    ///   RowRule    ← مطابقت یک ردیف مخاطب با بیننده
    ///   ScopeRule  ← دامنه انتشار خبر
    /// نسخه‌های کامپایل‌شده همین عبارت‌ها برای ارزیابی درون‌حافظه به‌کار می‌روند.
    /// </summary>
    public static class InternalNewsVisibilityResolver
    {
        /// <summary>پروجکشن بیننده به مقادیر تخت و قابل‌ترجمه؛
        /// مقادیر نامعلوم -1 می‌شوند تا با هیچ هدفی برابر نشوند.</summary>
        public sealed class ViewerKeys
        {
            public bool IsInternal { get; init; }
            public bool IsLada { get; init; }
            public int? UserId { get; init; }
            public int? PermissionId { get; init; }
            public int? AgencyId { get; init; }
            public int? AgencyType { get; init; }
            /// <summary>
            /// Nullable ints so Contains compares with the same type as TargetId inside the
            /// translated SQL.
            /// </summary>
            public List<int?> AgencyAncestorIds { get; init; } = new();

            /// <summary>
            /// Missing ids become -1 so a comparison never matches a real target; UserId is kept as
            /// given.
            /// </summary>
            public static ViewerKeys From(ViewerContext viewer) => new()
            {
                IsInternal = viewer.UserType is UserType.InternalUser or UserType.AgencyUser,
                IsLada = viewer.IsLada,
                UserId = viewer.UserId,
                PermissionId = viewer.PermissionId ?? -1,
                AgencyId = viewer.AgencyId ?? -1,
                AgencyType = viewer.AgencyType is { } t ? (int)t : -1,
                AgencyAncestorIds = viewer.AgencyId is { } a ? viewer.AgencyAncestorIds.Select(id => (int?)id).ToList() : new(),
            };
        }

        /// <summary>
        /// قانون مطابقت مخاطب: فقط کاربران داخلی؛
        /// همه، مجوز، نهاد (و در صورت IncludeChildren زیرنهادها)، نوع نهاد یا کاربر مشخص.
        /// </summary>
        private static readonly Expression<Func<InternalNewsAudience, ViewerKeys, bool>> RowRule =
            (a, v) => v.IsInternal &&
                (
                    (a.Kind == InternalNewsAudienceKind.Everyone) ||
                    (a.Kind == InternalNewsAudienceKind.Permission && a.TargetId == v.PermissionId) ||
                    (a.Kind == InternalNewsAudienceKind.Agency &&
                        (a.TargetId == v.AgencyId ||
                         (a.IncludeChildren && v.AgencyAncestorIds.Contains(a.TargetId)))) ||
                    (a.Kind == InternalNewsAudienceKind.AgencyType && a.TargetId == v.AgencyType) ||
                    (a.Kind == InternalNewsAudienceKind.User && a.TargetId == v.UserId)
                );

        /// <summary>قانون دامنه انتشار: Everyone ⇒ همه؛ در غیر این صورت فقط بینندگان لادا.</summary>
        private static readonly Expression<Func<InternalNewsAudienceScope, ViewerKeys, bool>> ScopeRule =
            (s, v) => s == InternalNewsAudienceScope.Everyone || v.IsLada;

        private static readonly Func<InternalNewsAudience, ViewerKeys, bool> CompiledRowRule = RowRule.Compile();
        private static readonly Func<InternalNewsAudienceScope, ViewerKeys, bool> CompiledScopeRule = ScopeRule.Compile();

        /// <summary>
        /// آیا نوع نهاد از نوع‌های لادا است؛ نوع نامعلوم نیز پذیرفته می‌شود.
        /// </summary>
        public static bool IsLadaAgency(AgencyType? type)
        {
            // A null type counts as a Lada type.
            if (type is not { } t) return true;
            return t == AgencyType.LadaCompany
                || t is >= AgencyType.LadaHistoricalNational and <= AgencyType.LadaHistoricalProvincial;
        }

        /// <summary>
        /// فیلتر IQueryable: ۱) دامنه انتشار؛ ۲) وجود حداقل یک ردیف مخاطب مطابق با بیننده.
        /// بنیان‌گذار همه‌چیز را می‌بیند.
        /// </summary>
        public static IQueryable<InternalNewsPost> WhereVisible(
            IQueryable<InternalNewsPost> posts,
            IQueryable<InternalNewsAudience> audiences,
            ViewerContext viewer)
        {
            // Founders skip both the scope and audience checks, matching CanView.
            if (viewer.IsFounder) return posts; // همه‌چیز، بدون نیاز به زیرکوئری مخاطب

            // Viewer values are inlined as a constant, so the provider sees plain values instead
            // of a second lambda parameter it cannot translate.
            var keysConst = Expression.Constant(ViewerKeys.From(viewer));
            // The viewer parameter is swapped for the constant, leaving a one-parameter lambda
            // over the audience row.
            var rowExpr = new ReplaceParameter(RowRule.Parameters[1], keysConst).Visit(RowRule.Body);
            var rowLambda = Expression.Lambda<Func<InternalNewsAudience, bool>>(rowExpr, RowRule.Parameters[0]);

            var jParam = Expression.Parameter(typeof(InternalNewsPost), "p");
            var scopeAccess = Expression.Property(jParam, nameof(InternalNewsPost.AudienceScope));
            // Two passes: first the scope parameter becomes p.AudienceScope, then the viewer
            // parameter becomes the constant, giving a filter on the post itself.
            var scopeExpr = new ReplaceParameter(ScopeRule.Parameters[1], keysConst)
                .Visit(new ReplaceParameter(ScopeRule.Parameters[0], scopeAccess).Visit(ScopeRule.Body));
            var scopeLambda = Expression.Lambda<Func<InternalNewsPost, bool>>(scopeExpr, jParam);

            // Kept as an IQueryable, so Contains below becomes a subquery and not a list loaded
            // into memory.
            var visibleIds = audiences.Where(rowLambda).Select(a => a.PostId);
            // A post needs both a matching scope and at least one matching audience row; a post
            // with no audience rows is hidden from everyone except founders.
            return posts.Where(scopeLambda).Where(p => visibleIds.Contains(p.Id));
        }

        /// <summary>ارزیابی درون‌حافظه با همان عبارت‌های کامپایل‌شده.</summary>
        public static bool MatchesAny(
            InternalNewsAudienceScope scope,
            IEnumerable<InternalNewsAudience> audiences,
            ViewerContext viewer)
        {
            var keys = ViewerKeys.From(viewer);
            // Uses the compiled forms of the same expressions, so in-memory checks follow the same
            // rules as the query. An empty audience list gives false.
            return CompiledScopeRule(scope, keys) && audiences.Any(a => CompiledRowRule(a, keys));
        }

        /// <summary>
        /// مسیر فردی: بنیان‌گذار همیشه مجاز؛ در غیر این صورت دامنه + قوانین مخاطب.
        /// </summary>
        public static bool CanView(
            InternalNewsAudienceScope scope,
            IEnumerable<InternalNewsAudience> audiences,
            ViewerContext viewer)
            => viewer.IsFounder || MatchesAny(scope, audiences, viewer);

        /// <summary>
        /// ساخت بیننده؛ نهادی که در درخت نباشد نادیده گرفته می‌شود و
        /// نوع و زنجیره اجداد نهاد از درخت خوانده می‌شود.
        /// </summary>
        public static ViewerContext CreateViewer(int userId, bool isFounder, UserType userType,
            int? permissionId, int? agencyId, AgencyTree tree)
        {
            // An agency id absent from the tree is treated as no agency, so type and ancestors
            // both stay empty.
            var agency = agencyId is { } a && tree.Exists(a) ? (int?)a : null;
            return new ViewerContext(
                userId,
                isFounder,
                userType,
                permissionId,
                agency,
                agency is { } ag ? tree.TypeOf(ag) : null,
                agency is { } ag2 ? tree.AncestorsOf(ag2) : Array.Empty<int>());
        }

        private sealed class ReplaceParameter : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly Expression _to;

            public ReplaceParameter(ParameterExpression from, Expression to)
            {
                _from = from;
                _to = to;
            }

            /// <summary>
            /// Reference equality on the node: only that exact parameter instance is replaced, and
            /// any other parameter with the same name is kept.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node)
                => node == _from ? _to : base.VisitParameter(node);
        }
    }
}
