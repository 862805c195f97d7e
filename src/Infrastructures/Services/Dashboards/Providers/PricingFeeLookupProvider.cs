using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Services.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Cung cấp danh sách khu vực (thành phố) cho widget tra cứu giá cước — lấy từ cây danh mục (Tỉnh/Thành) — để FE build dropdown
/// khi settings chưa có <c>CategoryId</c> (hoặc cần đổi khu vực). id là Int32; name hiển thị (vd "Bắc Ninh").
/// </summary>
public class PricingFeeLookupProvider(ICategoryService categoryService) : IWidgetDataProvider
{
	/// <summary>
	/// This code must match the widget's registered code for the provider to be picked.
	/// </summary>
	public string Code => "pricing.fee-lookup";

	public async Task<object?> GetDataAsync(WidgetDataContext context)
	{
		// A null tree yields an empty Items list, not null, so the front end can always bind the
		// dropdown.
		var tree = await categoryService.GetTree(string.Empty, ContentType.Location);
		return new
		{
			Items = (tree ?? [])
				.Select(item => new { Id = item.Id, Name = item.Name })
				.ToList()
		};
	}
}
