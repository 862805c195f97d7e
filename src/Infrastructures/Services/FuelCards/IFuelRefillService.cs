using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

/// <summary>
/// Fuel refills entered by admins or by drivers, with driver submissions moving through approve,
/// reject, unapprove and resubmit.
/// </summary>
public interface IFuelRefillService
{
    Task<BaseResult> CreateOrUpdate(FuelRefillModel model, CurrentUser currentUser);

    [Obsolete("Sử dụng CreateOrUpdate thay thế")]
    Task<BaseResult> RefillFuelAsync(FuelRefillModel model, CurrentUser currentUser);

    Task<SmartTableResult<FuelRefillItem>> Search(SmartTableParam param);

    /// <summary>
    /// Lấy bản ghi nạp xăng theo ID
    /// </summary>
    Task<FuelRefillItem?> GetByIdAsync(int id);

    /// <summary>
    /// Lấy danh sách bản ghi nạp xăng của một xe
    /// </summary>
    Task<List<FuelRefillItem>> GetByTruckAsync(int truckId);

    /// <summary>
    /// Lấy danh sách bản ghi nạp xăng của một tài xế
    /// Tìm theo cả DriverId và DriverName (vì DriverName là string và có thể khác)
    /// </summary>
    Task<List<FuelRefillItem>> GetByDriverAsync(int driverId);

    /// <summary>
    /// Cập nhật bản ghi nạp xăng
    /// </summary>
    [Obsolete("Sử dụng CreateOrUpdate thay thế")]
    Task<BaseResult> UpdateRefillAsync(FuelRefillUpdateModel model, CurrentUser currentUser);

    /// <summary>
    /// Xóa bản ghi nạp xăng
    /// </summary>
    Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser);

    Task<BaseResult> DriverFuelRefill(DriverFuelRefillModel model, CurrentUser currentUser);
    Task<SmartTableResult<FuelRefillItem>> SearchByDriverAsync(int driverId, SmartTableParam param);
    /// <summary>
    /// transactionId may be null when no statement line is linked. The optional odometer values
    /// replace the recorded readings when given.
    /// </summary>
    Task<BaseResult> ApproveFuelRefill(int id, Guid? transactionId, CurrentUser currentUser, int? overridePreviousOdo = null, int? overrideCurrentOdo = null);
    Task<BaseResult> RejectFuelRefill(int id, string reason, CurrentUser currentUser);
    Task<BaseResult> UnapproveFuelRefill(int id, CurrentUser currentUser);
    /// <summary>
    /// Resubmits an existing refill, fuelRefillId, with new data from the driver.
    /// </summary>
    Task<BaseResult> ResubmitFuelRefill(DriverFuelRefillModel model, int fuelRefillId, CurrentUser currentUser);
    Task<BaseResult> DeleteFuelRefillByDriver(int id, CurrentUser currentUser);
}
