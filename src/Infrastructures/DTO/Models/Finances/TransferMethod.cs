namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances
{
    /// <summary>
    /// Phương thức chi tiền (độc lập với Provider hệ thống)
    /// </summary>
    public enum TransferMethod
    {
        /// <summary>
        /// The Description text is what users see. The numbers are stored, so don't renumber.
        /// </summary>
        [System.ComponentModel.Description("Chuyển khoản ngân hàng")]
        BankTransfer = 1,
        [System.ComponentModel.Description("Tiền mặt")]
        Cash = 2,
        [System.ComponentModel.Description("Ví điện tử")]
        EWallet = 3,
        [System.ComponentModel.Description("Séc")]
        Check = 4,
        /// <summary>
        /// 99 leaves a gap so new methods can take 5 and up without moving Other.
        /// </summary>
        [System.ComponentModel.Description("Khác")]
        Other = 99
    }
}
