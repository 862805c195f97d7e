namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>
/// (Các) phương án kinh doanh nhượng quyền: frontend tự tính nghiệp vụ.
/// - backend chỉ nhận bảng phí cứng theo tier (mức) + tham số (phí, biên, chi phí cố định, cấp số khung nhìn năm) + văn bản free-text đã định dạng.
/// </summary>
public class FranchiseTierVolumeModel
{
    /// <summary>
    /// Zero creates a new tier row; any other value updates that id.
    /// </summary>
    public int Id { get; set; }             // 0 = tạo mới
    /// <summary>
    /// Tier level in the range 1..4, matching the Tier of the preview ward counts.
    /// </summary>
    public byte Tier { get; set; }          // 1..4
    public string? Label { get; set; }      // "Tier 1 — hoạt động nhẹ"...
    public decimal DeliveryPerDay { get; set; }
    public decimal PickupPerDay { get; set; }
    public decimal SalesPerDay { get; set; }
}

public class FranchiseBusinessPlanSettingModel
{
    public long DeliveryFee { get; set; }              // phí giao 1 đơn (giả định tạm thời)
    public long PickupFee { get; set; }                // phí gửi / nhận 1 đơn
    public long SalesMargin { get; set; }              // biên sales 1 đơn
    public int WorkingDays { get; set; }               // số ngày hoạt động trung bình / tháng
    public long DispatcherCost { get; set; }           // nhân sự cố định / tháng
    public long DriverCost { get; set; }               // chi phí tài xế / tháng
    public long TruckRentalCost { get; set; }          // chi phí thuê xe / tháng
    public long FuelCost { get; set; }                 // nhiên liệu tất cả đội xe / tháng (giả định tạm)
    public long PremisesCost { get; set; }             // mặt bằng & khác / tháng
    /// <summary>
    /// Capacity per truck per day; with 300 daily orders and 120 per truck the plan needs 3 trucks,
    /// assuming the frontend rounds up.
    /// </summary>
    public int OrdersPerTruck { get; set; }            // đơn headroom tối đa 1 plan xe / ngày
    public decimal GrowthYear1Percent { get; set; }    // tỷ lệ tháng sản lượng bình thường năm 1
    public decimal GrowthYear2Percent { get; set; }
    /// <summary>
    /// Percent of a normal month reached in the first month, e.g. 40 for 40%, stored as an int,
    /// unlike the decimal growth rates.
    /// </summary>
    public int RampMonth1Percent { get; set; }         // tháng mở kinh doanh thứ 1, tỷ lệ so với tháng bình thường
    public string? IntroText { get; set; }             // đoạn mở đầu bảng dữ liệu
    public string? AssumptionNote { get; set; }        // phần giải trình
    public string? Disclaimer { get; set; }            // tuyên bố miễn trừ cuối bản
    public bool CostScaleByOffice { get; set; }        // Quản lý/HC nội dung văn phòng scale số phòng
}

public class FranchiseBusinessPlanUpdateModel
{
    /// <summary>
    /// Null starts a new plan; otherwise it is the stamp of the version being edited, sent back for
    /// concurrency checking.
    /// </summary>
    public string? Stamp { get; set; } // Stamp cũ - khi chia sẻ từ báo cáo Sales. - Nếu null, phương án mới (hoặc Admin tạo mới đang ở PENDING/NEED_ACTION mà chưa gửi cho khách).
    public List<FranchiseTierVolumeModel>? Tiers { get; set; }
    public FranchiseBusinessPlanSettingModel? Setting { get; set; }
}

public class FranchiseBusinessPlanPreviewModel
{
    /// <summary>
    /// Number of wards at each tier, so a preview can be computed without saving the plan.
    /// </summary>
    public List<FranchiseBusinessPlanPreviewWardModel>? Wards { get; set; } // một ward per tier
    public List<FranchiseTierVolumeModel>? Tiers { get; set; }
    public FranchiseBusinessPlanSettingModel? Setting { get; set; }
}

public class FranchiseBusinessPlanPreviewWardModel
{
    public byte Tier { get; set; }
    public int Count { get; set; }
}
