using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// The price axis of a goods category: the price list has one column per option of the axis, so
/// only a single-choice attribute can be the axis, and a config has at most one.
/// </summary>
public static class PriceAxisRule
{
    /// <summary>Null when the axes are valid, otherwise the message for the admin.</summary>
    public static string? Validate(IEnumerable<PriceAxisCandidate> attributes)
    {
        var axes = (attributes ?? []).Where(a => a != null && a.IsPriceAxis).ToList();

        var notSingle = axes.FirstOrDefault(a => a.AttributeType != GoodsAttributeType.OptionSingle);
        if (notSingle != null)
        {
            return $"Thuộc tính \"{notSingle.Name}\" không làm trục bảng giá được — chỉ thuộc tính kiểu chọn một mới làm trục";
        }

        if (axes.Count > 1)
        {
            return "Mỗi cấu hình chỉ có một trục bảng giá, đang chọn "
                + string.Join(", ", axes.Select(a => $"\"{a.Name}\""));
        }

        return null;
    }
}
