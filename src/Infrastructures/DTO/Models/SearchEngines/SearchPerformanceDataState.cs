namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines
{
    /// <summary>
    /// ChuaKeoVe is 0, so an unset or default value reads as "never fetched" rather than as stale.
    /// </summary>
    public enum SearchPerformanceDataState
    {
        /// <summary>Chưa có dòng sync_run nào thành công — chưa từng có lần lấy nào được ghi nhận.</summary>
        ChuaKeoVe = 0,

        /// <summary>Ngoài khoảng hiển thị đang chọn, hoặc lần lấy gần nhất thành công nhưng không trả dòng cho trang này.</summary>
        DaKeo = 1,

        /// <summary>Lần lấy thành công gần nhất vẫn trong ngưỡng, nhưng trong khoảng hiển thị hiện tại chưa có bản ghi.</summary>
        KhoangNayChuaCoSo = 2,

        /// <summary>Lần lấy gần nhất đã thành công nhưng quá 3 ngày chưa có lần lấy mới thành công.</summary>
        CuHonKyVong = 3,

        // Names the performance service reads the same states by.
        BinhThuong = DaKeo,
        CoTheCu = CuHonKyVong
    }
}
