using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Kết quả xem thử kế hoạch kinh doanh.</summary>
public class FranchiseBusinessPlanPreviewResult : BaseResult
{
    public bool IsForbidden { get; set; }
    public List<string> Errors { get; set; } = [];
    public FranchiseBusinessPlanPreviewItem? Data { get; set; }
}

/// <summary>Một năm của kế hoạch kinh doanh.</summary>
public class FranchiseBusinessPlanYearItem
{
    public int Year { get; set; }
    public decimal Revenue { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
}

/// <summary>Một tháng của kế hoạch kinh doanh.</summary>
public class FranchiseBusinessPlanMonthItem
{
    public int Month { get; set; }
    public decimal OrdersPerDay { get; set; }
    public int Trucks { get; set; }
    public decimal Revenue { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
}

/// <summary>Lỗi của một dòng (hoặc cả sheet, Row 0) trong file bảng giá tải lên.</summary>
public class FranchisePriceRowError
{
    public string Sheet { get; set; } = string.Empty;
    public int Row { get; set; }
    public string? Column { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>Lỗi của một ô khi sửa một dòng bảng giá.</summary>
public class FranchisePriceFieldError
{
    public string Field { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>Một nhóm (theo tỉnh hoặc theo bậc) của bản xem thử bảng giá.</summary>
public class FranchisePricePreviewGroup
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Count { get; set; }
    public long TotalPrice { get; set; }
    public long TotalDeposit { get; set; }
}

/// <summary>Một phường/xã chọn được trong phạm vi bảng giá của mã truy cập.</summary>
public class FranchisePortalPriceWardOption
{
    public int WardId { get; set; }
    public string WardName { get; set; } = string.Empty;
    public string WardType { get; set; } = string.Empty;
    public long FranchisePrice { get; set; }
    public long VolumeDeposit { get; set; }
}

/// <summary>Một trang hội thoại của khách với trợ lý AI.</summary>
public class FranchisePortalChatTranscriptItem
{
    public List<FranchisePortalChatMessageItem> Items { get; set; } = new();
    public int TotalRecord { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public int QuestionCount { get; set; }
    public int QuestionsToday { get; set; }
    public int MaxQuestionsPerDay { get; set; }
}

/// <summary>Một tệp của cổng.</summary>
public class FranchisePortalFileItem
{
    public int Id { get; set; }
    public FranchisePortalFileKind Kind { get; set; }
    public string KindName { get; set; } = string.Empty;
    public int? SectionId { get; set; }
    public string? Title { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public bool HasExtractedText { get; set; }
    public int SortOrder { get; set; }
    public int UploadedBy { get; set; }
    public string? UploadedByUserName { get; set; }
    public DateTimeOffset? UploadedAt { get; set; }
}

/// <summary>Bưu cục chọn được cho bản giá nội bộ riêng.</summary>
public class InternalPriceAgencyOption
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Status { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>Tệp Excel của một bản giá nội bộ.</summary>
public class InternalPriceFileResult : BaseResult
{
    public bool IsForbidden { get; set; }
    public bool IsNotFound { get; set; }
    public byte[]? Content { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}

/// <summary>Kết quả lập phiếu quyết toán cho một kỳ.</summary>
public class FranchiseSettlementGenerateItem
{
    /// <summary>yyyyMM.</summary>
    public int Period { get; set; }
    public int Created { get; set; }
    public int Refreshed { get; set; }
    public int Skipped { get; set; }
    public List<string> Messages { get; set; } = new();
}

/// <summary>Tệp bảng kê của phiếu quyết toán.</summary>
public class FranchiseSettlementFileResult : BaseResult
{
    public bool IsForbidden { get; set; }
    public bool IsNotFound { get; set; }
    public byte[]? Content { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}

/// <summary>Bưu cục nhượng quyền có ví, để chọn khi lọc phiếu quyết toán.</summary>
public class FranchiseSettlementAgencyItem
{
    public int AgencyId { get; set; }
    public string AgencyCode { get; set; } = string.Empty;
    public string AgencyName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

/// <summary>Tệp CSV báo cáo trang bưu cục.</summary>
public class AgencyWebReportFile
{
    public string FileName { get; set; } = string.Empty;
    public byte[] Content { get; set; } = [];
    public string ContentType { get; set; } = "text/csv";
}
