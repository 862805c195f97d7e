namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Một biểu tượng chọn được cho mục cổng.</summary>
public class FranchisePortalIconOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? FaClass { get; set; }
    public string? Svg { get; set; }
}

/// <summary>Một phường/xã trong phạm vi bảng giá của mã truy cập.</summary>
public class FranchisePortalAccessPriceWardItem
{
    public int WardId { get; set; }
    public string WardName { get; set; } = string.Empty;
    public string? WardType { get; set; }
    public int ProvinceId { get; set; }
    public string? ProvinceName { get; set; }
}

/// <summary>Một nhà cung cấp AI chọn được cho trợ lý cổng.</summary>
public class FranchisePortalAssistantProviderItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ProviderType { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public bool HasKey { get; set; }
    public bool KeyIsEncrypted { get; set; }
    public string? BaseUrl { get; set; }
    public bool IsSupported { get; set; }
    public List<string> Models { get; set; } = new();
    public DateTimeOffset? UpdatedTime { get; set; }
    public string? UpdatedByUserName { get; set; }

    /// <summary>Fingerprint of the provider settings the assistant was saved with.</summary>
    public string? Pin { get; set; }
}
