/*
 * Lists the service pages by joining URL records whose slug starts with "dich-vu/" to their
 * products, sorted by product type and then by id. Each page gets a kind label taken from the
 * product type enum. It also gets a from/to route guessed from the product name against province
 * names, which are loaded once per List call.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public class ContentServicePageService : IContentServicePageService
    {
        /// <summary>
        /// Only slugs with this prefix count as service pages. The stored slug has no leading
        /// slash.
        /// </summary>
        private const string ServiceSlugPrefix = "dich-vu/";

        private readonly IRepository<Product> _productRepo;
        private readonly IRepository<UrlRecord> _urlRecordRepo;
        private readonly IRepository<Location> _locationRepo;

        public ContentServicePageService(IRepository<Product> productRepo, IRepository<UrlRecord> urlRecordRepo, IRepository<Location> locationRepo)
        {
            _productRepo = productRepo;
            _urlRecordRepo = urlRecordRepo;
            _locationRepo = locationRepo;
        }

        public async Task<List<ContentServicePageItem>> List()
        {
            // The inner join drops URL records with no matching product. The ProductId null check
            // also excludes records that are not tied to a product.
            var products = await _urlRecordRepo.Query()
                .Join(_productRepo.Query(), url => url.ProductId, product => product.Id,
                    (url, product) => new { url, product })
                .Where(x => x.url.ProductId != null && x.url.Slug.StartsWith(ServiceSlugPrefix))
                .OrderBy(x => x.product.ProductType)
                .ThenBy(x => x.product.Id)
                .Select(x => new
                {
                    ProductId = x.product.Id,
                    Name = x.product.Name,
                    ProductType = (int)x.product.ProductType,
                    Slug = x.url.Slug
                })
                .ToListAsync();

            // The province list is loaded once and reused for every product in the loop below.
            var provinces = await LoadProvinceNames();
            return products.Select(p =>
            {
                // The route is guessed only from the product name and the province keys.
                var (from, to) = ServiceRouteGuesser.GuessRoute(p.Name, provinces);
                return new ContentServicePageItem
                {
                    ProductId = p.ProductId,
                    UrlPath = "/" + p.Slug,
                    Label = p.Name,
                    ProductType = p.ProductType,
                    Kind = KindOf(p.ProductType),
                    RouteFrom = from,
                    RouteTo = to
                };
            }).ToList();
        }

        /// <summary>
        /// Returns the enum description when the number is a defined ProductType with a non-blank
        /// description. Otherwise it returns the fallback "Chưa phân loại".
        /// </summary>
        private static string KindOf(int productType)
        {
            if (Enum.IsDefined(typeof(ProductType), productType))
            {
                var description = EnumHelper.GetDescription((ProductType)productType);
                if (!string.IsNullOrWhiteSpace(description))
                    return description;
            }
            return "Chưa phân loại";
        }

        /// <summary>
        /// Province names are fetched from the Location query and then turned into pairs that pair
        /// each name with its lowercase form.
        /// </summary>
        private async Task<List<(string Lower, string Name)>> LoadProvinceNames()
        {
            var names = await ServiceRouteGuesser.ProvinceNames(_locationRepo.Query()).ToListAsync();
            return ServiceRouteGuesser.BuildProvinceKeys(names);
        }
    }
}
