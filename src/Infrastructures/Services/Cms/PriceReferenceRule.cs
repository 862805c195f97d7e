namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// Price rows point at a goods category and at options of its price axis; neither may be removed
/// while such rows live.
/// </summary>
public static class PriceReferenceRule
{
    /// <summary>The message refusing to delete a config whose category still has price rows.</summary>
    public static string ValidateConfigDeletion(string? categoryName, int priceRowCount)
    {
        var name = string.IsNullOrWhiteSpace(categoryName) ? "này" : $"\"{categoryName}\"";
        return $"Không xoá được cấu hình: danh mục {name} còn {priceRowCount} dòng bảng giá. Xoá bảng giá của danh mục trước.";
    }

    /// <summary>
    /// Null when none of the options to remove is used by a price row, otherwise the message naming
    /// those that are.
    /// </summary>
    public static string? ValidateOptionDeletion(IEnumerable<OptionToDelete> options, IEnumerable<int> referencedOptionIds)
    {
        var referenced = (referencedOptionIds ?? []).ToHashSet();
        var blocked = (options ?? []).Where(o => referenced.Contains(o.OptionId)).ToList();
        if (blocked.Count == 0)
        {
            return null;
        }

        return "Không xoá được lựa chọn đang có trong bảng giá: "
            + string.Join(", ", blocked.Select(o => $"\"{o.Label}\""))
            + ". Xoá các dòng giá của lựa chọn này trước.";
    }
}
