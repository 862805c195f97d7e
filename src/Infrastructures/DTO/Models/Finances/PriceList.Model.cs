/*
 * Carries a customer's price list, optionally tied to a goods category, as a list of per-route
 * weight-band prices plus the route items they refer to, tagged with a PriceType.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class PriceListModel : BaseModel<int>
{
    /// <summary>
    /// Both lists start empty so callers can add entries without a null check.
    /// </summary>
    public PriceListModel()
    {
        this.PriceList = [];
        this.Routes = [];
    }

    public int CustomerId { get; set; }

    public int? GoodsCategoryId { get; set; }

    public List<PriceDetailModel> PriceList { get; set; }

    public List<RouteItem> Routes { get; set; }

    public PriceType PriceType { get; set; }
}

public class PriceDetailModel
{
    public int Id { get; set; }

    public int RouteId { get; set; }

    public string RouteName { get; set; } = "";

    public string RouteRange { get; set; } = "";

    public int MinWeight { get; set; }

    public int MaxWeight { get; set; }

    public decimal Value { get; set; }

    public int DisplayOrder { get; set; }
    public PriceType PriceType { get; set; }
}
