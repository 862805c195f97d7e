// Infrastructures — lõi tính giá nhượng quyền, gom theo cấp tỉnh.
// Công thức:
//   "Giá thuế chưa bao gồm VAT" ⇒ giá nhượng = tổng giá phường (đã gồm VAT) ⇒
//   giá chưa VAT = tổng ÷ (1 + thuế suất). Tuyệt đối KHÔNG cộng thuế thêm.
//   Bảo đảm khu vực: trong [Min; Max].   sellingFranchise = cơ bản + bảo đảm theo xe.
// Hàm thuần — không I/O. Kiểu tiền đồng nguyên ⇒ long; phép chia làm tròn HALF-UP.
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Điều khoản giá của một tỉnh tính tại một thời điểm HIỆU LỰC.
/// Tách khỏi EF Entity (Clean Architecture). <paramref name="VatRate"/> là tỷ lệ
/// thập phân (0.08). Là record ⇒ VẪN là DTO theo quy ước .NET trong project này.
/// </summary>
public sealed record FranchisePriceTerms(
    long MinGuarantee,
    long MaxGuarantee,
    long GuaranteePerVehicle,
    int MinWardCount,
    decimal VatRate);

/// <summary>Một phường đang chọn — đã gồm VAT.</summary>
public sealed record FranchisePriceSelection(long FranchisePrice, long VolumeDeposit);

/// <summary>
/// Pure calculation over ward prices that already include tax; all money is whole units in long.
/// </summary>
public static class FranchisePriceCalculator
{
    /// <summary>
    /// Tính tổng hợp nhượng quyền. Số xe thuê do bên gọi truyền vào cho phép
    /// tính tạm. Hàm thuần không I/O.
    /// </summary>
    public static FranchisePriceSummary Compute(
        IReadOnlyCollection<FranchisePriceSelection> selected,
        FranchisePriceTerms terms,
        int vehicleCount)
    {
        // An empty selection is allowed and yields zero totals, with the region guarantee raised
        // to MinGuarantee.
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(terms);
        // A negative count would shrink the guarantee, so it is rejected up front.
        if (vehicleCount < 0)
            throw new ArgumentOutOfRangeException(nameof(vehicleCount), "Số xe thuê không âm.");

        // 1) Tổng CÓ THUẾ → giá nhượng CHƯA thuế (ĐÚNG CÔNG THỨC, không cộng thêm).
        long totalWithVat = 0;
        long totalDeposit = 0;
        foreach (var p in selected)
        {
            // Checked sums throw OverflowException instead of wrapping when many large ward prices
            // are added.
            totalWithVat = checked(totalWithVat + p.FranchisePrice);
            totalDeposit = checked(totalDeposit + p.VolumeDeposit);
        }

        // Ward prices already include tax, so the sum is divided by (1 + rate), never multiplied.
        // Example: total 1,080,000 at rate 0.08 gives 1,000,000 before tax.
        var beforeVat = DivideRoundHalfUp(totalWithVat, 1m + terms.VatRate);

        // 2) Bảo đảm khu vực = kẹp vào [Min; Max].
        var regionGuarantee = Math.Min(terms.MaxGuarantee, Math.Max(terms.MinGuarantee, totalDeposit));

        // 3) Bảo đảm tăng thêm theo số xe thuê.
        var vehicleGuarantee = checked(terms.GuaranteePerVehicle * vehicleCount);

        // 4) Bảo đảm tổng, rồi tổng cần nộp NGAY khi ký.
        var totalGuarantee = checked(regionGuarantee + vehicleGuarantee);

        // Tax is the difference between totals, so PriceBeforeVat plus VatAmount always equals
        // TotalFranchisePrice exactly despite rounding.
        return new FranchisePriceSummary
        {
            SelectedWardCount = selected.Count,
            MinWardCount = terms.MinWardCount,
            BelowMinimumWards = selected.Count < terms.MinWardCount,

            TotalFranchisePrice = totalWithVat,
            PriceBeforeVat = beforeVat,
            // Phần thuế nằm BÊN TRONG tổng — lấy hiệu chứ KHÔNG cộng thêm.
            VatAmount = totalWithVat - beforeVat,
            TotalVolumeDeposit = totalDeposit,
            RegionGuarantee = regionGuarantee,

            VehicleCount = vehicleCount,
            VehicleGuarantee = vehicleGuarantee,
            TotalGuarantee = totalGuarantee,

            // Cần nộp NGAY khi ký = giá nhượng (có thuế) + bảo đảm.
            TotalDueAtSigning = checked(totalWithVat + totalGuarantee)
        };
    }

    /// <summary>Chia có làm tròn HALF-UP — mọi phép quy đổi tiền dùng hàm này, không chia trực tiếp.</summary>
    public static long DivideRoundHalfUp(long amount, decimal divisor)
    {
        // A zero or negative divisor is rejected; with 1 + VatRate this means a rate at or below
        // -1 throws.
        if (divisor <= 0m)
            throw new ArgumentOutOfRangeException(nameof(divisor), "Mẫu số phải dương.");
        // Midpoint values round away from zero, e.g. 2.5 becomes 3 and -2.5 becomes -3; the cast
        // to long overflows if the quotient exceeds long range.
        return (long)Math.Round((decimal)amount / divisor, 0, MidpointRounding.AwayFromZero);
    }
}
