namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    using Lada.Framework.DTO;

    public class CustomerRevenuePermissionsResult : BaseResult
    {
        /// <summary>
        /// Có quyền chọn nhân viên kinh doanh
        /// </summary>
        public bool CanSelectSale { get; set; }

        /// <summary>
        /// Có quyền lọc nhiều khách cùng lúc
        /// </summary>
        public bool CanSelectMultipleCustomers { get; set; }
    }
}
