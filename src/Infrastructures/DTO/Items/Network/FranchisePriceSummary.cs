namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Đóng tiền nhượng ủy quyền — tổng hợp theo số xã chọn.</summary>
public class FranchisePriceSummary
{
    /// <summary>Số xã nhà mạng đã tick trong địa bàn.</summary>
    public int SelectedWardCount { get; set; }

    /// <summary>Số xã tối thiểu — Cấu hình vận hành.</summary>
    public int MinWardCount { get; set; }

    /// <summary>true khi số xã đã chọn dưới mức tối thiểu.</summary>
    public bool BelowMinimumWards { get; set; }

    /// <summary>Tổng tiền nhượng, đã áp VAT.</summary>
    public long TotalFranchisePrice { get; set; }

    /// <summary>Giá nhượng chưa VAT.</summary>
    public long PriceBeforeVat { get; set; }

    /// <summary>Số tiền VAT.</summary>
    public long VatAmount { get; set; }

    /// <summary>Cọc hàng hóa.</summary>
    public long TotalVolumeDeposit { get; set; }

    /// <summary>Đảm bảo vùng — số xã × đơn giá.</summary>
    public long RegionGuarantee { get; set; }

    /// <summary>Số phương tiện mang vào.</summary>
    public int VehicleCount { get; set; }

    /// <summary>Thế chân phương tiện.</summary>
    public long VehicleGuarantee { get; set; }

    /// <summary>Bảo đảm kinh doanh — ngoài tiền nhượng.</summary>
    public long TotalGuarantee { get; set; }

    /// <summary>Phải thu tại thời điểm ký.</summary>
    public long TotalDueAtSigning { get; set; }
}
