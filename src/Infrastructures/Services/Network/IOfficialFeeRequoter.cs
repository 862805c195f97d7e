namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Tính lại cước biểu chính thức cho đơn — chính thức do HO coi là dấu vết kiểm toán: dùng chung phép
    /// quy đổi thể tích ⇄ cân, không phụ thuộc bảng giá nội bộ, và được gọi từ MỌI nơi snapshot đơn thay đổi
    /// (tạo, sửa hàng hóa, áp khuyến mãi, hoàn/giảm cước). Không trả gì khác ngoài số tiền — quyền đó chỉ
    /// HO mới có.
    /// </summary>
    public interface IOfficialFeeRequoter
    {
        /// <summary>Cân thể tích (g) từ hàng trên frontend. Không đặt giá trị số dùng chung; dimDivisor=0
        /// nghĩa là không quy đổi thể tích (cân = 0).</summary>
        int VolumetricGram(FranchiseLedgerPackage package);

        /// <summary>
        /// Cước biểu chính thức đã bao gồm COD. Trả null khi không quote được — đơn vẫn lưu, HO sẽ thấy
        /// "không tính được" và tự cân đối.
        /// </summary>
        Task<decimal?> RequoteAsync(FranchiseLedgerOrderSnapshot snapshot, int chargeWeightGram);
    }
}
