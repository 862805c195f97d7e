/*
 * Three plain data holders: a route reference that pairs a route id with a goods-category id, a
 * file reference with its kind and download flag, and a read-only context holding a host profile
 * and a media domain.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public sealed class ProductBlockRouteRef
    {
        public int RouteId { get; set; }
        public int GoodsCategoryId { get; set; }
    }

    public sealed class ProductBlockFileRef
    {
        public int FileId { get; set; }
        public FranchisePortalFileKind Kind { get; set; }
        public bool AllowDownload { get; set; }
    }

    /// <summary>저장 시점 검증 컨텍스트.</summary>
    public sealed class BlockValidationContext
    {
        /// <summary>
        /// Stores both arguments without checks, and the get-only properties keep them fixed after
        /// construction.
        /// </summary>
        public BlockValidationContext(BlockHostProfile host, string mediaDomain)
        {
            Host = host;
            MediaDomain = mediaDomain;
        }

        public BlockHostProfile Host { get; }
        public string MediaDomain { get; }
    }
}
