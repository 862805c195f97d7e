using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

public partial class OrderRevenueDimensionReportService
{
   private const string TenNhomChuaCoQuanLy = "Chưa có quản lý";

   /// <summary>
   ///     Mọi bưu cục cho bộ lọc, kể cả bưu cục đã xóa (đánh dấu IsDeleted) vì số liệu cũ vẫn trỏ tới chúng;
   ///     bưu cục vùng (TM) được đánh dấu IsRegion vì lọc theo nó lấy cả cây con.
   /// </summary>
   private async Task<List<OrderRevenueAgencyOption>> GetAgencyOptionsAsync()
   {
      return await _agencyRepository.QueryAll()
         .OrderBy(a => a.IsDeleted)
         .ThenBy(a => a.Name)
         .Select(a => new OrderRevenueAgencyOption
         {
            Id = a.Id,
            Code = a.Code,
            Name = a.Name,
            IsDeleted = a.IsDeleted,
            IsRegion = a.AgencyType == AgencyType.TM
         })
         .ToListAsync();
   }

   /// <summary>
   ///     Các nhóm (quản lý) của những sale user được xem: id quản lý, 0 cho sale chưa có quản lý, và với user
   ///     không bị giới hạn thêm nhóm <see cref="OrderRevenueDimensionScope.NoSaleGroupId" /> cho đơn không có sale.
   /// </summary>
   private async Task<List<OrderRevenueManagerOption>> BuildTeamManagerOptionsAsync(int userId)
   {
      var (salesScope, bypass) = await ResolveSaleScopeAsync(userId);
      var managerIds = OrderRevenueDimensionScope.ManagersInScope(salesScope, await LoadManagerOfSaleAsync());

      var ids = managerIds.Where(id => id > 0).ToList();
      var names = await _userRepository.QueryAll()
         .Where(u => ids.Contains(u.Id))
         .Select(u => new { u.Id, Name = u.FullName ?? u.UserName })
         .ToDictionaryAsync(u => u.Id, u => u.Name);

      var options = managerIds
         .Select(id => new OrderRevenueManagerOption
         {
            Id = id,
            Name = id > 0
               ? names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name) ? name : $"#{id}"
               : TenNhomChuaCoQuanLy
         })
         .OrderBy(o => o.Id == 0)
         .ThenBy(o => o.Name)
         .ToList();

      if (bypass)
         options.Add(new OrderRevenueManagerOption
            { Id = OrderRevenueDimensionScope.NoSaleGroupId, Name = TenNhomKhongCoSale });

      return options;
   }
}
